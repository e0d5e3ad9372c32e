/*
 * Startup entry point for the front plugin. The constructor first validates three required
 * settings, then initializes the dependency injection container, resolves the loyalty processor
 * and the JSON storage without keeping either result, and registers a kiosk external operations
 * client under the configured service name. It reports success or failure both in the front UI and
 * in the log. Any exception during startup is caught, logged along with the discount list, and
 * followed by a context shutdown. The public constants are the order external-data keys and the
 * plugin name used by the rest of the plugin. Dispose releases the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Component.ExternalOperations.Exeptions;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Newtonsoft.Json;
using ObriRel.DranoLia.Services;

using Get.Component.KioskExternalOperations.Handlers;
using Get.Component.KioskExternalOperations;
using Get.Component.KioskExternalOperations.Enums;
using ObriRel.DranoLia.Interfaces;
using Get.Component.KioskExternalOperations.Models.Loyalty;
using ObriRel.DranoLia.DTOs.ExternalData;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace ObriRel.DranoLia
{
    [PluginLicenseModuleId(21016318)]
    public class DranoLiaPlugin : IFrontPlugin
    {
        public const string ExternalDataKeyCustomerInfo = "DranoLiafeCustomerInfo";
        public const string ExternalDataKeyGiftHoldInfo = "DranoLiaOffersInfo";
        public const string ExternalDataKeyBonusHoldInfo = "DranoLiaBonusInfo";
        public const string PluginName = "DranoLia";
        /// <summary>
        /// Static and mutable, so every caller in the process shares one list.
        /// </summary>
        public static List<Guid> ClosedOrders { get; set; } = new List<Guid>();

        public static IDiscountType DiscountType { get; private set; }

        public DranoLiaPlugin()
        {
            try
            {
                // Runs before the container is created, so a missing setting throws straight into
                // the catch below and the plugin shuts down without starting any services.
                ValidateConfig();
                DependencyInjectionContainer.Initialize();
                DependencyInjectionContainer.GetService<ILoyaltyExternalOperationsProcessor>();

                if (!string.IsNullOrEmpty(Properties.Settings.Default.ExternalOperationsServiceNameForKiosk))
                {
                    // Assigned before the client is constructed, so instances the factory creates
                    // from then on are resolved from the container.
                    ExternalOperationInstanceFactory.CreateInstance = DependencyInjectionContainer.GetService;
                    // The client is created for its side effects and is not stored; it is bound to
                    // the kiosk service name as a Loyalty plugin type.
                    new ExternalOperationsClient(Properties.Settings.Default.ExternalOperationsServiceNameForKiosk, ExternalServicePluginType.Loyalty);
                }
                else
                {
                    PluginContext.Log.Error($"Error registering external operations, please configure the configuration file");
                    PluginContext.Operations.AddErrorMessage(Properties.Resources.ExternalOpsRegistrationError, PluginName);
                }

                DependencyInjectionContainer.GetService<IJsonDataStorage>();
                PluginContext.Operations.AddNotificationMessage(Properties.Resources.PluginStartedSuccess, PluginName);

                FillDiscountsInLog();
                FillPaymentTypesInLog();
            }
            catch (Exception ex)
            {
                // Only discounts are logged on failure, not payment types, which keeps the
                // discount ids available for diagnosing configuration.
                FillDiscountsInLog();
                PluginContext.Log.Error(ex.Message, ex);
                PluginContext.Operations.AddErrorMessage(string.Format(Properties.Resources.PluginStartFailed, PluginName), PluginName);
                // Shutdown comes last, after the error is logged and shown to the user.
                PluginContext.Shutdown();
            }
        }

        private void FillPaymentTypesInLog() {
            PluginContext.Log.Info($"All payment types:" + JsonConvert.SerializeObject(PluginContext.Operations.GetPaymentTypes()));
        }

        private void ValidateConfig()
        {
            var errors = new List<string>();

            // The local helpers collect the names of all empty settings instead of stopping at the
            // first one. For example, with both names missing the message lists
            // "ExternalOperationsServiceNameForKiosk, ServiceNameDranoLia".
            void Check(string value, string name) { if (string.IsNullOrEmpty(value)) errors.Add(name); }
            void CheckGuid(Guid value, string name) { if (value == Guid.Empty) errors.Add(name); }
            Check(Properties.Settings.Default.ExternalOperationsServiceNameForKiosk, "ExternalOperationsServiceNameForKiosk");
            Check(Properties.Settings.Default.ServiceNameDranoLia, "ServiceNameDranoLia");
            CheckGuid(Properties.Settings.Default.GiftItemDiscountId, "GiftItemDiscountId");

            if (errors.Any())
            {
                string missingParams = string.Join(", ", errors);
                string errorMessage = string.Format(Properties.Resources.InvalidConfigParams, missingParams);
                PluginContext.Operations.AddErrorMessage(errorMessage, PluginName);
                // The message is shown in the UI before throwing, and the constructor's catch then
                // adds its own start-failure message.
                throw new Exception($"Incorrect configuration file settings: {errorMessage}");
            }
        }

        private void FillDiscountsInLog()
        {
            PluginContext.Log.Info($"All discounts:" + JsonConvert.SerializeObject(PluginContext.Operations.GetDiscountTypes()));
            PluginContext.Log.Info($"Active non deleted active selective discounts:");
            // The discount types are fetched a second time, and only those that can be applied
            // selectively, are not deleted and are active are listed by name and id.
            var discountTypes = PluginContext.Operations.GetDiscountTypes().Where(d => d.CanApplySelectively && !d.Deleted && d.IsActive);
            foreach (var discountType in discountTypes)
            {
                PluginContext.Log.Info($"Discount type: {discountType.Name} [{discountType.Id}]");
            }
        }

        public void Dispose()
        {
            DependencyInjectionContainer.Dispose();
        }
    }
}
