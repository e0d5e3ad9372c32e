// Stand-in for the kiosk's library (Get.Component.*): the loyalty operations a kiosk calls, and the client
// that offers a plug-in's processor of them to the kiosk through the front's external operations.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Get.Component.KioskExternalOperations.Attributes;
using Get.Component.KioskExternalOperations.Enums;
using Get.Component.KioskExternalOperations.Handlers;
using Get.Component.KioskExternalOperations.Models.Common.Requests;
using Get.Component.KioskExternalOperations.Models.Common.Responses;
using Get.Component.KioskExternalOperations.Models.Loyalty;
using Get.Component.KioskExternalOperations.Models.Loyalty.Requests;
using Get.Component.KioskExternalOperations.Models.Loyalty.Responses;
using Resto.Front.Api;

namespace Get.Component.KioskExternalOperations.Models.Loyalty
{
    /// <summary>Each method XxxOperation is the kiosk's operation Xxx.</summary>
    public interface ILoyaltyExternalOperationsProcessor
    {
        InitializeExternalPluginResponse InitializeExternalPluginOperation(InitializeExternalPluginRequest request);
        LoyaltyCheckGuestResponse CheckGuestOperation(LoyaltyCheckGuestRequest request);
        LoyaltyIdentifyGuestResponse IdentifyGuestOperation(LoyaltyIdentifyGuestRequest request);
        SelectOffersResponse SelectOffersOperation(SelectOffersRequest request);
        LoyaltyHoldAuthResponse HoldAuthOperation(LoyaltyHoldAuthRequest request);
        LoyaltyHoldPaymentResponse HoldPaymentOperation(LoyaltyHoldPaymentRequest request);
        LoyaltyCancelPaymentResponse CancelPaymentOperation(LoyaltyCancelPaymentRequest request);
        LoyaltyCheckOutResponse CheckoutGuestOperation(LoyaltyCheckOutRequest request);
        LoyaltyOrderChangedResponse OrderChangedOperation(LoyaltyOrderChangedRequest request);
        LoyaltyAddCouponResponse AddCouponOperation(LoyaltyAddCouponRequest request);
        LoyaltyApplyDiscountsAndGiftedProductsResponse ApplyDiscountsAndGiftedProductsOperation(LoyaltyApplyDiscountsAndGiftedProductsRequest request);
        LoyaltyRegisterGuestResponse RegisterGuestOperation(LoyaltyRegisterGuestRequest request);
        LoyaltyRequestCodeResponse RequestCodeOperation(LoyaltyRequestCodeRequest request);
        LoyaltyVerifyCodeResponse VerifyCodeOperation(LoyaltyVerifyCodeRequest request);
        GetImageResponse GetImageOperation(GetImageRequest request);
    }
}

namespace Get.Component.KioskExternalOperations.Handlers
{
    public static class ExternalOperationInstanceFactory
    {
        /// <summary>Gives the processor that runs an operation, by the operation interface's type.</summary>
        public static Func<Type, object> CreateInstance { get; set; }
    }
}

namespace Get.Component.KioskExternalOperations
{
    /// <summary>
    /// Registers with the front, under the service name, every operation that the processor implements
    /// (those not marked [MethodNotImplemented]); each call gets the processor from the factory.
    /// </summary>
    public class ExternalOperationsClient
    {
        private const string Suffix = "Operation";
        private readonly string _serviceName;

        public ExternalOperationsClient(string serviceName, ExternalServicePluginType pluginType)
        {
            _serviceName = serviceName;
            var contract = typeof(ILoyaltyExternalOperationsProcessor);
            var implementation = ExternalOperationInstanceFactory.CreateInstance(contract).GetType();
            var map = implementation.GetInterfaceMap(contract);
            var register = typeof(ExternalOperationsClient).GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Instance);
            for (var i = 0; i < map.InterfaceMethods.Length; i++)
            {
                if (map.TargetMethods[i].GetCustomAttribute<MethodNotImplementedAttribute>() != null)
                    continue;
                var method = map.InterfaceMethods[i];
                register.MakeGenericMethod(method.GetParameters().Single().ParameterType, method.ReturnType)
                    .Invoke(this, new object[] { method });
            }
        }

        private void Register<TRequest, TResponse>(MethodInfo method)
        {
            var operationName = method.Name.Substring(0, method.Name.Length - Suffix.Length);
            PluginContext.Operations.RegisterExternalOperation<TRequest, TResponse>(_serviceName, operationName, request =>
            {
                var processor = ExternalOperationInstanceFactory.CreateInstance(method.DeclaringType);
                try
                {
                    return (TResponse)method.Invoke(processor, new object[] { request });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            });
        }
    }
}
