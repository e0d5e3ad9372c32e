using System;
using Get.Component.KioskExternalOperations.Models.Loyalty;
using ObriRel.DranoLia.Handlers;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Processors;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api;

namespace ObriRel.DranoLia.Services;

/// <summary>
/// A static dependency injection container for managing service registrations and their lifecycles.
/// </summary>
public static class DependencyInjectionContainer
{
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// Registers all required services and initializes the dependency injection container.
    /// </summary>
    public static void Initialize()
    {
        // All services are singletons, so one FileJsonDataStorage and its cached menu are shared
        // for the container's whole lifetime.
        var services = new ServiceCollection();
        // Register Singletons
        services.AddSingleton<IPluginLogger>(_ => new LogService(PluginContext.Log));
        services.AddSingleton<IExternalOperationKioskHelper, ExternalOperationKioskHelper>();
        services.AddSingleton<IOrderHandler, OrderHandler>();
        services.AddSingleton<IExternalOperationProcessor, ExternalOperationProcessor>();
        services.AddSingleton<IJsonDataStorage, FileJsonDataStorage>();
        services.AddSingleton<ExternalOperationKioskProcessor>();
        // Forwards the loyalty interface to the same ExternalOperationKioskProcessor instance
        // instead of creating a second one.
        services.AddSingleton<ILoyaltyExternalOperationsProcessor>(x =>
            x.GetRequiredService<ExternalOperationKioskProcessor>()
        );

        _serviceProvider = services.BuildServiceProvider();
    }

    /// <summary>
    /// Resolves a service of the specified type from the dependency injection container.
    /// </summary>
    /// <typeparam name="T">The type of service to resolve.</typeparam>
    /// <returns>The resolved service instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the container has not been initialized.</exception>
    public static T GetService<T>()
    {
        // This overload returns null for an unregistered type, while the Type overload below
        // throws.
        if (_serviceProvider != null)
        {
            return _serviceProvider.GetService<T>();
        }

        throw new InvalidOperationException(
            "DI container has not been initialized. Call DependencyInjectionContainer.Initialize before using it.");
    }

    /// <summary>
    /// Resolves a service of the specified type from the dependency injection container.
    /// </summary>
    /// <param name="serviceType">The type of service to resolve.</param>
    /// <returns>The resolved service instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the container has not been initialized.</exception>
    public static object GetService(Type serviceType)
    {
        if (_serviceProvider != null)
        {
            return _serviceProvider.GetRequiredService(serviceType);
        }

        throw new InvalidOperationException(
            "DI container has not been initialized.");
    }

    /// <summary>
    /// Disposes the DI container and its resources if it implements <see cref="IDisposable"/>.
    /// </summary>
    public static void Dispose()
    {
        // Disposing the provider also disposes the singletons it created; _serviceProvider is not
        // cleared, so GetService still reaches the disposed provider afterwards.
        if (_serviceProvider is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
