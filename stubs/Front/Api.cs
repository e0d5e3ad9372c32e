// Stand-in for the POS front's plug-in API (Resto.Front.Api.*): only the types and members that
// the plug-in and the other stand-ins call, written from those callers. InMemoryFront implements it.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>The front's services as a running plug-in sees them; InMemoryFront fills them in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
        internal static Action<string> ShutdownRequested { get; set; }

        public static void Shutdown() => Shutdown("requested by the plug-in");
        public static void Shutdown(string reason) => ShutdownRequested?.Invoke(reason);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder Order, IUser User, IViewManager ViewManager)> BeforeDeleteOrder { get; }
    }

    public interface IOperationService
    {
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid id);
        IPaymentType TryGetPaymentTypeById(Guid id);
        string GetPaymentSystemKey(IPaymentType paymentType);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IClient TryGetClientById(Guid id);

        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IProduct> GetActiveProducts();
        IProduct TryGetProductById(Guid id);
        IProductSize TryGetProductSizeById(Guid id);
        bool IsStopListProductSellingRestricted(IProduct product, IProductSize size);
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);

        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);

        ICredentials GetDefaultCredentials();
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials);

        /// <summary>Every registered operation as (module id, service name, operation name).</summary>
        IReadOnlyList<(int, string, string)> GetExternalOperations();
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request);
        void RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<TRequest, TResponse> handler);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated,
        Removed
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        decimal Percent { get; }
        bool IsActive { get; }
        bool Deleted { get; }
        bool CanApplySelectively { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        bool IsActive { get; }
        IProductScale Scale { get; }
    }

    public interface IProductScale
    {
        IProductSize DefaultSize { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminalsGroup
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        ITerminalsGroup TerminalsGroup { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsCombinable { get; }
        bool PrintCheque { get; }
        bool FiscalizeAsDiscount { get; }
        bool ProcessAsDiscount { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    /// <summary>Anything after Added means the item has been printed for the kitchen.</summary>
    public enum OrderItemStatus
    {
        Added,
        Printed
    }

    public static class OrderItemCourse
    {
        public const int NotBound = 0;
    }

    public enum WriteoffType
    {
        None,
        Cafe
    }

    public interface IRemovalType
    {
        string Name { get; }
        WriteoffType WriteoffType { get; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType) => RemovalType = removalType;
        public IRemovalType RemovalType { get; }
        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
    }

    public interface IClient
    {
        string Name { get; }
    }

    /// <summary>An order as one snapshot: it does not change when the order does; read it again.</summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IClient Client { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderGuestItem
    {
    }

    public interface IOrderItem
    {
        Guid Id { get; }
    }

    /// <summary>An order item, or one that an edit session has yet to add.</summary>
    public interface IOrderProductItemStub
    {
    }

    public interface IOrderProductItem : IOrderItem, IOrderProductItemStub
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        OrderItemStatus Status { get; }
        string Comment { get; }
    }

    public interface IDiscountItem
    {
        Guid Id { get; }
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface INewOrderProductItemStub : IOrderProductItemStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    /// <summary>Queues changes; nothing happens until IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order,
            IOrderGuestItem guest, IProductSize size, int course);
        void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item);
        void DeleteOrderItem(IOrder order, IOrderProductItemStub item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, params IOrderProductItemStub[] items);
        void AddDiscount(IDiscountType discountType, IOrder order);
        void DeleteDiscount(IDiscountItem discount, IOrder order);
        void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType,
            IEnumerable<IOrderProductItemStub> addedItems, IEnumerable<IOrderProductItemStub> removedItems,
            string comment);
        void AddClientToOrder(IOrder order, IClient client);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
            string comment, IPaymentType paymentType, IOrder order);
    }

    public interface IEditSessionResult
    {
        /// <summary>The order item that submitting made of a stub.</summary>
        IOrderProductItem Get(INewOrderProductItemStub stub);
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>The order is being edited elsewhere.</summary>
    public class EntityUsingException : Exception
    {
        public EntityUsingException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : EntityUsingException
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The order changed since the snapshot an edit was made against.</summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    /// <summary>An edit breaks a rule of the front, such as a payment of a type the order cannot take.</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    using Resto.Front.Api.Editors;

    /// <summary>One edit session with one change, submitted at once.</summary>
    public static class EditSessionShortcuts
    {
        private static void Submit(IOperationService os, ICredentials credentials, Action<IEditSession> change)
        {
            var session = os.CreateEditSession();
            change(session);
            os.SubmitChanges(session, credentials);
        }

        public static void AddOrderExternalData(this IOperationService os, string key, string value, bool isPublic,
            IOrder order, ICredentials credentials) =>
            Submit(os, credentials, s => s.AddOrderExternalData(key, value, isPublic, order));

        public static void DeleteOrderExternalData(this IOperationService os, string key, IOrder order, ICredentials credentials) =>
            Submit(os, credentials, s => s.DeleteOrderExternalData(key, order));

        public static void AddClientToOrder(this IOperationService os, IOrder order, IClient client, ICredentials credentials) =>
            Submit(os, credentials, s => s.AddClientToOrder(order, client));

        public static void DeleteOrderItem(this IOperationService os, IOrder order, IOrderProductItemStub item, ICredentials credentials) =>
            Submit(os, credentials, s => s.DeleteOrderItem(order, item));

        public static void DeletePrintedOrderItems(this IOperationService os, string comment, WriteoffOptions options,
            IOrder order, IEnumerable<IOrderProductItemStub> items, ICredentials credentials) =>
            Submit(os, credentials, s => s.DeletePrintedOrderItems(comment, options, order, items.ToArray()));

        /// <summary>Returns the payment item as the order holds it after the submit.</summary>
        public static IPaymentItem AddExternalPaymentItem(this IOperationService os, decimal sum, bool isProcessed,
            ExternalPaymentItemAdditionalData additionalData, string comment, IPaymentType paymentType, IOrder order,
            ICredentials credentials)
        {
            Submit(os, credentials, s => s.AddExternalPaymentItem(sum, isProcessed, additionalData, comment, paymentType, order));
            var payments = os.GetOrderById(order.Id).Payments;
            return payments[payments.Count - 1];
        }
    }
}
