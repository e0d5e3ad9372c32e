/*
 * Sends hold, hold-cancel and customer-lookup requests to the loyalty service through the front's
 * external operation call, using the service name from settings. Each public method builds its
 * request and passes it to CallExternalOperation with its own method name as the operation name.
 * CallExternalOperation checks that the operation is registered, logs the request and response as
 * JSON, and returns the response. Every failure is logged and returned as the response type's
 * default value, so callers check for null.
 */
using ObriRel.DranoLia.Interfaces;
using GetKiosk.Shared.Models;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ObriRel.DranoLia.Exceptions;

namespace ObriRel.DranoLia.Processors
{
    public class ExternalOperationProcessor : IExternalOperationProcessor
    {
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Read from settings once per instance; it must match the service name under which the
        /// operations are registered.
        /// </summary>
        private readonly string _serviceName = Properties.Settings.Default.ServiceNameDranoLia;

        public ExternalOperationProcessor(IPluginLogger logger)
        {
            _logger = logger;
        }

        public HoldResponse Hold(Guid orderId, string code, BonusType bonusType, DateTime time, List<HoldBonusItemRequest> items)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            var request = new HoldRequest(orderId, code, bonusType, time)
            {
                Items = items
            };

            // The operation name comes from the method name, so it must equal the registered
            // operation name.
            return CallExternalOperation<HoldRequest, HoldResponse>(request, nameof(Hold));
        }


        public CancelHoldResponse CancelHold(Guid orderId, string code, BonusType bonusType, DateTime time, List<CancelHoldBonusItemRequest> items)
        {
            var request = new CancelHoldRequest(orderId, code, bonusType, time)
            {
                Items = items
            };

            return CallExternalOperation<CancelHoldRequest, CancelHoldResponse>(request, nameof(CancelHold));
        }

        public CustomerResponse GetCustomer(Guid orderId, string identifier)
        {
            var request = new CustomerRequest(orderId, identifier);
            return CallExternalOperation<CustomerRequest, CustomerResponse>(request, nameof(GetCustomer));
        }

        /// <summary>
        /// The lookup compares Item2 with the service name and Item3 with the operation name; when
        /// nothing matches, FirstOrDefault returns the default tuple, which the Equals check
        /// detects. The resulting throw is caught by this method's own catch, so a missing
        /// registration also ends in a default return.
        /// </summary>
        private TResponse CallExternalOperation<TRequest, TResponse>(TRequest request, string operation)
        {
            PluginContext.Log.Info("Start CallExternalOperation method");
            try
            {
                var opType = PluginContext.Operations.GetExternalOperations()
                .FirstOrDefault(i => i.Item2 == _serviceName && i.Item3 == operation);

                if (opType.Equals(default((int, string, string))))
                {
                    var error = $"Could`t call external operation {operation} by service name {_serviceName}";
                    _logger.Error(error);
                    throw new Exception(error);
                }
                string jsonRequest = JsonConvert.SerializeObject(request);
                _logger.Info($"Calling {_serviceName}.{operation} with request: {jsonRequest}");

                var response = PluginContext.Operations.CallExternalOperation<TRequest, TResponse>(
                       21016318,
                       _serviceName,
                       operation,
                       request
                     );

                string jsonResponse = JsonConvert.SerializeObject(response);
                _logger.Info($"Response from {_serviceName}.{operation}: {jsonResponse}");

                return response;
            }
            catch (Exception ex)
            {
                _logger.Error($"ExternalOperationException in {nameof(CallExternalOperation)} {ex}");
                return default;
            }

        }

        private bool ShouldRetry(HoldResponse response)
        {
            bool is400 = response.DetailInfo?.Contains("StatusCode=400") == true;
            bool is429 = response.DetailInfo?.Contains("StatusCode=429") == true;
            bool is5xx = response.DetailInfo?.Contains("StatusCode=5") == true;
            bool is203 = response.DetailInfo?.Contains("StatusCode=203") == true;
            bool noPreviousHold = response.DetailInfo?.Contains("бонусы не были предварительно захолдированы") == false;

            return (is400 || is429 || is5xx || is203) && noPreviousHold;
        }

    }
}
