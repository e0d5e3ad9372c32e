/*
 * Runs the kiosk loyalty operations on the point-of-sale front. A guest is looked up on the
 * loyalty service, and the result is stored on the order as external data. Later calls use that
 * customer info to place holds on the money bonus, which is then paid as an external payment item,
 * and on ware bonuses, which are offered as gift products. Per-order state lives in order external
 * data under three keys: customer info, the money hold and the offer hold. Two static payment
 * types hold shared state: InitializeExternalPluginOperation sets the kiosk type, which
 * HoldPaymentOperation checks against, and HoldPaymentOperation sets the bonus type, which
 * OrderChangedOperation needs. CheckGuestOperation writes the customer info that the other
 * operations fetch through the helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Get.Component.ExternalOperations.Exeptions;
using Get.Component.KioskExternalOperations.Attributes;
using Get.Component.KioskExternalOperations.Enums;
using Get.Component.KioskExternalOperations.Models.Common;
using Get.Component.KioskExternalOperations.Models.Common.DTOs;
using Get.Component.KioskExternalOperations.Models.Common.Requests;
using Get.Component.KioskExternalOperations.Models.Common.Responses;
using Get.Component.KioskExternalOperations.Models.Loyalty;
using Get.Component.KioskExternalOperations.Models.Loyalty.DTOs;
using Get.Component.KioskExternalOperations.Models.Loyalty.Media;
using Get.Component.KioskExternalOperations.Models.Loyalty.Requests;
using Get.Component.KioskExternalOperations.Models.Loyalty.Responses;
using ObriRel.DranoLia.DTOs.ExternalData;
using ObriRel.DranoLia.Enums;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Services;
using GetKiosk.Shared.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using BonusType = GetKiosk.Shared.Models.BonusType;
using IAppliedDiscountItem = Resto.Front.Api.Data.Orders.IAppliedDiscountItem;

namespace ObriRel.DranoLia.Processors
{
    /// <summary>
    /// Holds no per-order state in fields; each operation re-reads the order and its external data,
    /// so calls for different orders don't interfere except through the two static payment types.
    /// </summary>
    public class ExternalOperationKioskProcessor : ILoyaltyExternalOperationsProcessor
    {
        /// <summary>
        /// External-data key for the money-bonus hold record. HoldPaymentOperation reads it first
        /// and writes it back after every outcome, so the stored record follows the hold on the
        /// service.
        /// </summary>
        private const string PaymentItemDataKey = "DranoLiaBonusInfo";
        /// <summary>
        /// Gift-offer holds use their own key, so ware holds and money holds are stored and
        /// cancelled independently; the BonusType passed to CancelHold differs between them as
        /// well.
        /// </summary>
        private const string OffersDataKey = "DranoLiaOffersInfo";
        /// <summary>
        /// Key for the JSON customer record written by CheckGuestOperation; OrderChangedOperation
        /// requires it on the old order and deletes it after moving the payment.
        /// </summary>
        private const string CustomerInfoKey = "DranoLiafeCustomerInfo";

        private readonly IPluginLogger _logger;
        private readonly IExternalOperationProcessor _externalProcessor;
        private readonly IExternalOperationKioskHelper _externalOperationKioskHelper;
        private readonly IOrderHandler _orderHandler;
        /// <summary>
        /// Default credentials are fetched once, when the instance is created, and reused for every
        /// order edit, payment and external-data write in this class.
        /// </summary>
        private readonly ICredentials _credentials = PluginContext.Operations.GetDefaultCredentials();

        /// <summary>
        /// Static and shared by all instances. It is assigned in InitializeExternalPluginOperation
        /// and stays null until that call, in which case the payment type check in
        /// HoldPaymentOperation receives null.
        /// </summary>
        public static IPaymentType PaymentTypeKiosk { get; private set; }
        /// <summary>
        /// Assigned on each successful hold in HoldPaymentOperation and read by
        /// OrderChangedOperation, which refuses to run while it is still null.
        /// </summary>
        public static IPaymentType PaymentTypeNM { get; private set; }

        public ExternalOperationKioskProcessor(
            IPluginLogger logger,
            IExternalOperationProcessor externalProcessor,
            IExternalOperationKioskHelper externalOperationKioskHelper,
            IOrderHandler orderHandler)
        {
            _logger = logger;
            _externalProcessor = externalProcessor;
            _externalOperationKioskHelper = externalOperationKioskHelper;
            _orderHandler = orderHandler;
        }

        /// <summary>
        ///     Метод добавления промокода к заказу
        /// </summary>
        [MethodNotImplemented]
        public LoyaltyAddCouponResponse AddCouponOperation(LoyaltyAddCouponRequest loyaltyAddCouponRequest)
        {
            return new LoyaltyAddCouponResponse();
        }

        [MethodNotImplemented]
        public LoyaltyApplyDiscountsAndGiftedProductsResponse ApplyDiscountsAndGiftedProductsOperation(
            LoyaltyApplyDiscountsAndGiftedProductsRequest loyaltyApplyDiscountsAndGiftedProductsRequest)
        {
            return new LoyaltyApplyDiscountsAndGiftedProductsResponse();
        }

        /// <summary>
        ///     Метод отмены оплаты
        /// </summary>
        public LoyaltyCancelPaymentResponse CancelPaymentOperation(
            LoyaltyCancelPaymentRequest loyaltyCancelPaymentRequest)
        {
            // Makes no call to the loyalty service and touches no hold; it always reports OK and
            // echoes the request's HoldPaymentResponse back as the transaction id.
            return new LoyaltyCancelPaymentResponse
            {
                Status = "OK",
                Messages = new List<Message>(),
                TransactionId = loyaltyCancelPaymentRequest.HoldPaymentResponse
            };
        }

        /// <summary>
        ///     Метод логина-регистрации гостя
        /// </summary>
        public LoyaltyCheckGuestResponse CheckGuestOperation(
            LoyaltyCheckGuestRequest loyaltyCheckGuestRequest)
        {
            // The raw identifier doubles as the customer code sent to the loyalty service.
            var code = loyaltyCheckGuestRequest.Identifier;

            // Only QR identifiers get the helper's prefix check, and it runs before any service
            // call; other identifier types go straight to the lookup.
            if (loyaltyCheckGuestRequest.IdentifierType == IdentifierType.Qr &&
                !_externalOperationKioskHelper.HasValidQrPrefix(code))
                throw new ExternalOperationException(2012, "Invalid QR code");

            var customerInfo = _externalProcessor.GetCustomer(loyaltyCheckGuestRequest.OrderId, code);

            // Any unsuccessful lookup becomes error 2012, so the server's own message is not
            // passed to the kiosk.
            if (!customerInfo.Success)
                throw new ExternalOperationException(2012, "Error in server response");

            // A successful response with error code "-1" is still refused with 2251. The message
            // tells the guest they will be linked offline, so points and gifts cannot be spent.
            if (customerInfo.Success && customerInfo.ErrorCode == "-1")
                throw new ExternalOperationException(2251,
                    "Клиент будет привязан офлайн. Списание баллов и подарков не возможно!");

            // The whole service response, not just the code, is serialized as JSON onto the order,
            // so later operations get bonuses, actions and contact fields without another lookup.
            var order = PluginContext.Operations.GetOrderById(loyaltyCheckGuestRequest.OrderId);
            PluginContext.Operations.AddOrderExternalData(CustomerInfoKey,
                JsonConvert.SerializeObject(customerInfo), false, order, _credentials);

            // Verification is always switched off, so the kiosk does not go on to the code request
            // or verification operations.
            return new LoyaltyCheckGuestResponse
            {
                AuthRequiresVerification = false
            };
        }

        /// <summary>
        ///     Метод сбрасывающий данные о логине-регистрации гостя
        /// </summary>
        public LoyaltyCheckOutResponse CheckoutGuestOperation(
            LoyaltyCheckOutRequest loyaltyCheckOutRequest)
        {
            // A missing order fails with 2041 before any hold is touched.
            var order = PluginContext.Operations.GetOrderById(loyaltyCheckOutRequest.OrderId)
                        ?? throw new ExternalOperationException(2041,
                            $"Cannot get order by id: {loyaltyCheckOutRequest.OrderId}");

            // A fully paid order keeps its holds and data. For example, with ResultSum 500 and
            // payments of 300 and 200, the method returns at once; with only 300 paid, the helper
            // releases the holds and clears the external data.
            if (order.ResultSum <= order.Payments.Sum(i => i.Sum))
                return new LoyaltyCheckOutResponse();

            _externalOperationKioskHelper.CancelHoldAndDeleteOrderExternalData(loyaltyCheckOutRequest.OrderId);

            return new LoyaltyCheckOutResponse();
        }

        /// <summary>
        ///     Метод авторизации холда при запросе на оплату
        /// </summary>
        public LoyaltyHoldAuthResponse HoldAuthOperation(
            LoyaltyHoldAuthRequest loyaltyHoldAuthRequest)
        {
            var orderId = loyaltyHoldAuthRequest.OrderId;

            // TryGetOrderById plus the null-coalescing throw turns a missing order into error 2041
            // instead of a null dereference further on.
            var order = PluginContext.Operations.TryGetOrderById(orderId)
                        ?? throw new ExternalOperationException(2041, $"Cannot get order by id: {orderId}");

            var customerInfo = _externalOperationKioskHelper.GetCustomerInfoFromExternalData(orderId);

            var typeBonusMoney = _externalOperationKioskHelper.GetTypeBonusMoney(customerInfo);

            // PercentLimit acts as a fraction of the order total. When the guest has no money
            // bonus account, the limit falls back to 1, which allows the whole sum.
            var percentAllowed = typeBonusMoney?.PercentLimit ?? 1;

            // Sums go to the kiosk in hundredths. With PercentLimit 0.5 and ResultSum 840.50,
            // MaxSum = 0.5*840.50*100 = 42025. The int cast in Points applies before the *100, so
            // a balance of 123.7 becomes 12300. The payment type is left empty here because
            // HoldPaymentOperation picks it.
            return new LoyaltyHoldAuthResponse
            {
                PaymentTypeId = Guid.Empty,
                ExtPaymentValidate = "",
                MaxSum = (int)(percentAllowed * order.ResultSum * 100),
                Points = (int)(typeBonusMoney?.Value ?? 0) * 100,
                PointsEquiv = 0,
                Messages = new List<Message>(),
                PaymentSystemKey = ""
            };
        }

        /// <summary>
        ///     Метод отправки холда при запросе на оплату
        /// </summary>
        public LoyaltyHoldPaymentResponse HoldPaymentOperation(
            LoyaltyHoldPaymentRequest loyaltyHoldPaymentRequest)
        {
            var orderId = loyaltyHoldPaymentRequest.OrderId;

            var order = PluginContext.Operations.TryGetOrderById(orderId)
                        ?? throw new ExternalOperationException(2041, $"Cannot get order by id: {orderId}");

            // The hold record is read before the try block so both catch paths and the failure
            // path can write it back.
            var bonusHold = _externalOperationKioskHelper.GetHoldInfoFromExternalData(order, PaymentItemDataKey);

            try
            {
                var customerInfo = _externalOperationKioskHelper.GetCustomerInfoFromExternalData(orderId);

                // PaymentSum arrives in hundredths and is truncated to whole units: 12345 becomes
                // 123.45 and then 123, so fractions of a unit are never held.
                var paymentAmount = (int)(loyaltyHoldPaymentRequest.PaymentSum / 100m);

                // A guest with no bonus account of type "Money" has nothing to pay with.
                var groupId = _externalOperationKioskHelper.GetTypeBonusMoney(customerInfo)?.Oid
                              ?? throw new ExternalOperationException(2041, "The guest has no bonus account of type Money");

                // One request line asks for paymentAmount from the guest's money account,
                // identified by its Oid.
                var items = new List<HoldBonusItemRequest>
                {
                    new()
                    {
                        AccountRef = groupId,
                        Amount = paymentAmount
                    }
                };

                // Any earlier money hold for this order is released first, so repeated payment
                // attempts replace the reservation instead of stacking on top of it.
                _externalOperationKioskHelper.CancelHold(orderId, bonusHold, customerInfo.Code, BonusType.Money);

                var holdResponse = _externalProcessor.Hold(orderId, customerInfo.Code, BonusType.Money, DateTime.Now, items);

                if (holdResponse?.Success == true)
                {
                    // The service's Ref for this hold is taken from the response item whose
                    // AccountRef equals the money account Oid. The stored HoldItem keeps the
                    // amount the kiosk asked for.
                    bonusHold.HoldItems.Add(new HoldItem
                    {
                        Amount = paymentAmount,
                        Ref = holdResponse.Items.FirstOrDefault(i => i.AccountRef == groupId).Ref,
                        OfferGroupId = groupId
                    });
                    bonusHold.IsHold = true;
                    bonusHold.CustomerCode = customerInfo.Code;

                    // The live hold is saved before the payment type checks, so a later cancel
                    // through the helper sees it even if a step below throws.
                    _externalOperationKioskHelper.AddHoldInfoExternalData(loyaltyHoldPaymentRequest.OrderId, bonusHold,
                        PaymentItemDataKey);

                    // The service may approve a different amount than requested. The first
                    // response item that carries an amount wins: the kiosk asks for 123, the
                    // service returns 100, and the payment item and ApprovedSum then use 100.
                    if (holdResponse.Items?.FirstOrDefault(i => i.Amount.HasValue)?.Amount != paymentAmount)
                    {
                        _logger.Warn(
                            $"The amount {holdResponse.Items.FirstOrDefault().Amount} received from the loyalty plugin does not match the amount {paymentAmount} from kiosk");

                        paymentAmount = holdResponse.Items?.FirstOrDefault(i => i.Amount.HasValue)?.Amount is not null
                            ? (int)holdResponse.Items.First(i => i.Amount.HasValue).Amount.Value
                            : paymentAmount;
                    }

                    // A payment type id in settings takes priority when it is set and resolves.
                    // Otherwise the type whose Id matches the PaymentTypeId in the hold response
                    // is used. The result becomes the static type that OrderChangedOperation
                    // relies on.
                    if (Properties.Settings.Default.PymentTypeId != Guid.Empty &&
                        PluginContext.Operations.TryGetPaymentTypeById(Properties.Settings.Default.PymentTypeId) !=
                        null)
                        PaymentTypeNM =
                            PluginContext.Operations.TryGetPaymentTypeById(Properties.Settings.Default.PymentTypeId);
                    else
                        PaymentTypeNM = PluginContext.Operations.GetPaymentTypes()
                            .FirstOrDefault(p => p.Id == holdResponse.PaymentTypeId);

                    _logger.Info("Payment type from settings: " + PaymentTypeNM?.Name);

                    // Without a usable bonus payment type, or when the helper rejects it against
                    // the kiosk type, the fresh hold is cancelled and the record saved, so nothing
                    // stays reserved before error 2041 is thrown.
                    if (PaymentTypeNM == null ||
                        !_externalOperationKioskHelper.ValidateKioskPaymentType(PaymentTypeNM, PaymentTypeKiosk))
                    {
                        _externalOperationKioskHelper.CancelHold(orderId, bonusHold, customerInfo.Code, BonusType.Money);
                        _externalOperationKioskHelper.AddHoldInfoExternalData(loyaltyHoldPaymentRequest.OrderId,
                            bonusHold, PaymentItemDataKey);

                        throw new ExternalOperationException(2041,
                            "Incorrect payment type settings: PaymentTypeNM[" + PaymentTypeNM?.Name + "] or " +
                            PaymentTypeKiosk?.Name);
                    }

                    var key = PluginContext.Operations.GetPaymentSystemKey(PaymentTypeNM);

                    // The payment's custom data is KioskPaymentAdditionalData with SilentPay set,
                    // written as XML by Serialize.
                    var paymentItemAdditionalData = new ExternalPaymentItemAdditionalData
                    {
                        CustomData = Serialize(new KioskPaymentAdditionalData
                        {
                            SilentPay = true
                        })
                    };

                    _logger.Info("Additional data " + JsonConvert.SerializeObject(paymentItemAdditionalData));

                    // The order is read again because external-data writes have happened since it
                    // was first read, and the payment item is added against that current order.
                    order = PluginContext.Operations.TryGetOrderById(orderId);

                    // The payment item is added in whole units, which is the possibly corrected
                    // paymentAmount, not the kiosk's hundredths.
                    var addedOrderPaymentItem = PluginContext.Operations.AddExternalPaymentItem(
                        paymentAmount,
                        false,
                        paymentItemAdditionalData,
                        null,
                        PaymentTypeNM,
                        order,
                        _credentials);

                    _logger.Info(
                        "Added payment item " + JsonConvert.SerializeObject(addedOrderPaymentItem, new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        }));

                    // ApprovedSum goes back to hundredths: an approved 100 is reported as 10000.
                    return new LoyaltyHoldPaymentResponse
                    {
                        PaymentSystemKey = key,
                        ApprovedSum = paymentAmount * 100,
                        Receipt = null,
                        AdditionalInfo =
                            new AdditionalInfo
                            {
                                OrderId = order.Id
                            },
                        Messages = new List<Message>()
                    };
                }

                // This path is reached only when the hold failed or the call gave no response; the
                // hold info is saved after the CancelHold above so the stored state matches the service.
                _externalOperationKioskHelper.AddHoldInfoExternalData(loyaltyHoldPaymentRequest.OrderId, bonusHold,
                    PaymentItemDataKey);

                // A null UserMessage is passed through unchanged when the service gave no
                // response.
                throw new ExternalOperationException(2041, holdResponse?.UserMessage);
            }
            catch (ConstraintViolationException e)
            {
                // ConstraintViolationException from the front API arrives after the hold may
                // already be placed, so the current record is saved before rethrowing, keeping the
                // stored state in line with the service.
                _logger.Error($"{e}");

                _externalOperationKioskHelper.AddHoldInfoExternalData(loyaltyHoldPaymentRequest.OrderId, bonusHold,
                    PaymentItemDataKey);
                throw;
            }
            catch (Exception e)
            {
                // ExternalOperationExceptions raised inside the try block (no money account, bad
                // payment type, failed hold) also end up here; they are only logged and rethrown
                // unchanged.
                _logger.Error($"{e}");
                throw;
            }
        }

        /// <summary>
        ///     Метод логин-регистрации гостя на кассе
        /// </summary>
        public LoyaltyIdentifyGuestResponse IdentifyGuestOperation(
            LoyaltyIdentifyGuestRequest loyaltyIdentifyGuestRequest)
        {
            var order = PluginContext.Operations.GetOrderById(loyaltyIdentifyGuestRequest.OrderId);

            var customerInfo = _externalOperationKioskHelper.GetCustomerInfoFromExternalData(loyaltyIdentifyGuestRequest.OrderId);

            // The Ref of the highest-priority action is treated as a front client id. When it
            // parses as a Guid and the client exists, the client is attached to the order;
            // otherwise the order is left without a client.
            var priorityAction = _externalOperationKioskHelper.GetHighestPriorityAction(customerInfo.Actions);

            if (priorityAction != null && Guid.TryParse(priorityAction.Ref, out var clientId))
            {
                var client = PluginContext.Operations.TryGetClientById(clientId);

                if (client != null) PluginContext.Operations.AddClientToOrder(order, client, _credentials);
            }

            SpecialOffers specialOffers = null;

            // The query is deferred, so it runs again on each later enumeration. After the SKU
            // mapping below, those runs see the rewritten Wares lists.
            var availableBonus = customerInfo.Bonuses
                .Where(b => b.BonusClass.Type == AccountType.Ware.ToString() &&
                            b.BonusClass?.Wares != null && b.BonusClass.Wares.Any() && b.Value > 0
                );

            var skippedProductIds = new List<string>();

            // The menu storage comes from the DI container and loads the current menu, so SKUs can
            // be turned into product ids.
            var menu = DependencyInjectionContainer.GetService<IJsonDataStorage>();

            menu.LoadCurrentMenu();

            foreach (var bonus in availableBonus)
            {
                // A snapshot of Wares is iterated because the list is changed in the loop. Each
                // SKU is replaced by its product Guid string or dropped. With Wares ["A1","B2"]
                // where only A1 maps to g, Wares becomes [g] and B2 is logged.
                foreach (var ware in bonus.BonusClass.Wares.ToArray())
                {
                    bonus.BonusClass.Wares.Remove(ware);

                    var wareId = menu.GetProductIdBySku(ware);

                    if (wareId == Guid.Empty)
                        skippedProductIds.Add(ware);
                    else
                        bonus.BonusClass.Wares.Add(wareId.ToString());
                }
            }

            if (skippedProductIds.Count > 0)
                _logger.Info("The following items are not available for sale: " + string.Join(", ", skippedProductIds));

            // Bonuses whose SKUs all failed to map are dropped, so every offer built below has a
            // Guid id that Guid.Parse can read.
            availableBonus = availableBonus.Where(b => b.BonusClass.Wares.Any());

            if (availableBonus.Any())
            {
                // The guest may pick at most one item per bonus group, so MaximumAmount equals the
                // number of groups: three eligible bonuses allow three picks.
                specialOffers = new SpecialOffers
                {
                    Name = "Специальное предложение, только для вас",
                    MinimumAmount = 0,
                    MaximumAmount = availableBonus.Count(),
                    NameTranslations = new Dictionary<string, string>()
                };

                var offerGroups = new List<OfferGroup>();

                // One counter numbers groups and offers together. Order is assigned before Offers
                // is built, so group 1 gets 1, its two offers 2 and 3, and the next group 4.
                var index = 0;

                // The group Id is the bonus Oid. SelectOffersOperation receives it back as
                // OfferGroupId and uses it both as the hold AccountRef and to find the bonus for
                // the gift comment.
                foreach (var customerBonus in availableBonus)
                    offerGroups.Add(new OfferGroup
                    {
                        Id = customerBonus.Oid,
                        Name = customerBonus.BonusClass.Code,
                        MinimumAmount = 0,
                        MaximumAmount = 1,
                        NameTranslations = new Dictionary<string, string>(),
                        Description = "",
                        DescriptionTranslations = new Dictionary<string, string>(),
                        Media = new Media(),
                        Order = ++index,
                        Offers = customerBonus.BonusClass.Wares.Select(x => new Offer
                        {
                            Id = x,
                            ProductId = Guid.Parse(x),
                            Type = OfferType.Product,
                            Order = ++index,
                            Price = decimal.Zero,
                            Media = new Media()
                        }).ToList()
                    });

                specialOffers.OfferGroups = offerGroups;
            }

            // A new random wallet Id is made on every call. Balance truncates the money bonus
            // value, and PointsEnabled is false when there is no money account, because a null
            // Value compared with 0 gives false.
            return new LoyaltyIdentifyGuestResponse
            {
                CustomerId = priorityAction?.Ref,
                CustomerName = customerInfo.FirstName,
                CustomerPhone = customerInfo.Phone,
                CustomerEmail = customerInfo.Email,
                WalletToReturn = new WalletToReturn
                {
                    Balance = (int)(_externalOperationKioskHelper.GetTypeBonusMoney(customerInfo)?.Value ?? 0),
                    Id = Guid.NewGuid(),
                    Name = customerInfo.FirstName,
                    Type = "BONUS"
                },
                PointsEnabled = _externalOperationKioskHelper.GetTypeBonusMoney(customerInfo)?.Value > 0,
                LockCode = "",
                Verified = true,
                Messages = new List<Message>(),
                SpecialOffers = specialOffers
            };
        }

        /// <summary>
        ///     Метод инициализации при установке соединения с внешним плагином
        /// </summary>
        public InitializeExternalPluginResponse InitializeExternalPluginOperation(
            InitializeExternalPluginRequest initializeExternalPluginRequest)
        {
            var pluginAssembly = Assembly.GetAssembly(typeof(DranoLiaPlugin)).GetName();
            // Compatibility depends only on the two versions sent in the request; the plugin's own
            // assembly version is just reported back.
            var compatible =
                initializeExternalPluginRequest.KioskPluginVersion >=
                initializeExternalPluginRequest.MinimalSupportedKioskPluginVersion;

            if (!compatible)
                PluginContext.Shutdown(
                    $"Unsupported kiosk plugin version. Current version: {initializeExternalPluginRequest.KioskPluginVersion}, min version: {initializeExternalPluginRequest.MinimalSupportedKioskPluginVersion}");

            // The kiosk payment type is kept in the static property that HoldPaymentOperation
            // passes to the payment type check.
            PaymentTypeKiosk =
                PluginContext.Operations.GetPaymentTypeById(initializeExternalPluginRequest.KioskPaymentTypeId);

            return new InitializeExternalPluginResponse
            {
                Compatible = compatible,
                ExternalPluginVersion = $"{pluginAssembly.Version}"
            };
        }

        /// <summary>
        ///     Метод отправки идентификатора заказа на кассе
        /// </summary>
        public LoyaltyOrderChangedResponse OrderChangedOperation(
            LoyaltyOrderChangedRequest loyaltyOrderChangedRequest)
        {
            // Moves the bonus payment from a temporary order to the new order and clears the
            // customer info from the temporary one.
            var orderId = loyaltyOrderChangedRequest.OrderId;
            var newOrderId = loyaltyOrderChangedRequest.NewOrderId;
            var paymentSystemKey = loyaltyOrderChangedRequest.PaymentSystemKey;

            var orderData = PluginContext.Operations.TryGetOrderById(orderId)
                            ?? throw new ExternalOperationException(2041, "Incorrect param \"orderId\".");

            var newOrder = PluginContext.Operations.TryGetOrderById(newOrderId)
                           ?? throw new ExternalOperationException(2041, "Incorrect param \"newOrderId\".");

            // The old order must carry the customer info from CheckGuestOperation; otherwise it
            // fails with 3101.
            if (string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(orderData, CustomerInfoKey)))
            {
                throw new ExternalOperationException(3101, "Cannot get purchase id from order data.");
            }

            // The bonus payment type exists only after a successful HoldPaymentOperation in this
            // process, because it is static and not persisted.
            if (PaymentTypeNM == null)
            {
                throw new ExternalOperationException(2041, "Payment type is not initialized.");
            }

            // All payments of the bonus type on the old order are summed; a total below 1, such as
            // 0 or 0.5, is refused.
            var amount = orderData.Payments.Where(x => x.Type.Id == PaymentTypeNM?.Id).Sum(x => x.Sum);

            if (amount < 1) throw new ExternalOperationException(2041, $"Incorrect payments sum [{amount}] for '{PaymentTypeNM?.Name}'");

            // The payment is added to the new order without the SilentPay data that
            // HoldPaymentOperation attaches, and against a fresh read of the new order.
            PluginContext.Operations.AddExternalPaymentItem(
                amount,
                false,
                null,
                null,
                PaymentTypeNM,
                PluginContext.Operations.GetOrderById(newOrder.Id),
                _credentials);

            // The old order is read again before its customer info is deleted. The hold records
            // under the other two keys stay on it.
            orderData = PluginContext.Operations.TryGetOrderById(orderId);

            PluginContext.Operations.DeleteOrderExternalData(CustomerInfoKey, orderData, _credentials);

            _logger.Info($"Moved external data from temporary order #{orderData.Number} to new order #{newOrder.Number}");

            // The approved sum is truncated to hundredths (150.755 gives 15075). AdditionalInfo
            // carries the old order id, not the new one.
            return new LoyaltyOrderChangedResponse
            {
                PaymentSystemKey = paymentSystemKey,
                ApprovedSum = (int)(amount * 100),
                Receipt = null,
                AdditionalInfo =
                    new AdditionalInfo
                    {
                        OrderId = orderData.Id
                    }
            };
        }

        /// <summary>
        ///     Метод регистрации гостя
        /// </summary>
        [MethodNotImplemented]
        public LoyaltyRegisterGuestResponse RegisterGuestOperation(
            LoyaltyRegisterGuestRequest loyaltyRegisterGuestRequest)
        {
            return new LoyaltyRegisterGuestResponse();
        }

        /// <summary>
        ///     Метод текста смс с проверочным кодом
        /// </summary>
        [MethodNotImplemented]
        public LoyaltyRequestCodeResponse RequestCodeOperation(
            LoyaltyRequestCodeRequest loyaltyRequestCodeRequest)
        {
            return new LoyaltyRequestCodeResponse();
        }

        /// <summary>
        ///     Метод подтверждения проверочного кода
        /// </summary>
        [MethodNotImplemented]
        public LoyaltyVerifyCodeResponse VerifyCodeOperation(
            LoyaltyVerifyCodeRequest loyaltyVerifyCodeRequest)
        {
            return new LoyaltyVerifyCodeResponse();
        }

        /// <summary>
        ///     Метод возвращающий картинку
        /// </summary>
        [MethodNotImplemented]
        public GetImageResponse GetImageOperation(
            GetImageRequest getImageRequest)
        {
            return new GetImageResponse();
        }

        /// <summary>
        ///     Метод авторасчета для выбранных групп спецпредложений
        /// </summary>
        public SelectOffersResponse SelectOffersOperation(
            SelectOffersRequest selectOffersRequest)
        {
            _logger.Info("Start [SelectOffersOperation]");

            // Both lists start empty, so an early return still gives the kiosk valid, empty
            // collections.
            var response = new SelectOffersResponse
            {
                Discounts = [],
                GiftedProducts = []
            };

            var orderId = selectOffersRequest.OrderId;
            var order = PluginContext.Operations.TryGetOrderById(orderId)
                        ?? throw new ExternalOperationException(2041, $"Cannot get order by id: {orderId}");

            var allSelectedOffersGroups = selectOffersRequest.SelectedOffersGroupsGroups;
            // The offers hold is separate from the money hold and is read under its own key.
            var bonusHold = _externalOperationKioskHelper.GetHoldInfoFromExternalData(order, OffersDataKey);

            var customerInfo = _externalOperationKioskHelper.GetCustomerInfoFromExternalData(orderId);
            var code = customerInfo.Code;

            var holdItems = new List<HoldBonusItemRequest>();

            // Every offer item already stored is flagged as sent to the kiosk before any change,
            // and the gifted products returned at the end carry that flag.
            foreach (var offer in bonusHold.HoldItems
                         .SelectMany(h => h.OfferItemsByProductId.Values)
                         .SelectMany(v => v))
                offer.IsSentToKiosk = true;

            // A group counts as changed when it has no stored hold, a different product count, or
            // a stored product that is no longer selected. Stored [p1,p2] with selection [p1,p3]
            // has the same count but drops p2, so it changes.
            foreach (var offerGroup in allSelectedOffersGroups)
            {
                var existingBonusHold = bonusHold.HoldItems
                    .FirstOrDefault(i => i.OfferGroupId == offerGroup.OfferGroupId);

                var bonusHoldIds = existingBonusHold?.OfferItemsByProductId?.Keys?.ToList() ?? new List<string>();

                if (existingBonusHold == null ||
                    bonusHoldIds.Count != offerGroup.Offers.Count ||
                    bonusHoldIds.Except(offerGroup.Offers).Any())
                {
                    // A changed group's HoldItem gets the selected count as Amount, and the same
                    // count goes into the hold request for that group.
                    if (existingBonusHold == null)
                        bonusHold.HoldItems.Add(new HoldItem
                        {
                            OfferGroupId = offerGroup.OfferGroupId,
                            Amount = offerGroup.Offers.Count,
                            OfferItemsByProductId = new Dictionary<string, List<OfferItem>>()
                        });
                    else
                        existingBonusHold.Amount = offerGroup.Offers.Count;

                    holdItems.Add(new HoldBonusItemRequest
                    {
                        AccountRef = offerGroup.OfferGroupId,
                        Amount = offerGroup.Offers.Count
                    });

                    _logger.Info("Offers changed — updating items");
                }
            }

            // When no group changed, the service is not called and the response has no gifts or
            // discounts.
            if (!holdItems.Any()) return response;

            // All current gift holds for the order are released before the new request, so the
            // groups that did not change are held again with their stored amounts.
            holdItems.AddRange(bonusHold.HoldItems
                .Where(h => holdItems.All(i => i.AccountRef != h.OfferGroupId))
                .Select(h => new HoldBonusItemRequest { AccountRef = h.OfferGroupId, Amount = h.Amount })
                .ToList());

            _logger.Info("[SelectOffersOperation] Final Hold Request: " + JsonConvert.SerializeObject(holdItems));

            // The previous ware hold is cancelled right before the new request, so there is a
            // window where nothing is held.
            _externalOperationKioskHelper.CancelHold(selectOffersRequest.OrderId, bonusHold, code, BonusType.Ware);

            if (!holdItems.Any()) return response;

            var holdResponse = _externalProcessor.Hold(selectOffersRequest.OrderId, code, BonusType.Ware, DateTime.Now, holdItems);

            // On failure (a refusal, or no response when the call fails) the hold is marked as not
            // held and saved, since the cancel above already released the previous reservation.
            if (holdResponse == null || !holdResponse.Success)
            {
                bonusHold.IsHold = false;
                _externalOperationKioskHelper.AddHoldInfoExternalData(orderId, bonusHold, OffersDataKey);
                throw new ExternalOperationException(2041, holdResponse?.UserMessage ?? "Ошибка при отправке запроса.");
            }

            bonusHold.IsHold = true;
            bonusHold.CustomerCode = code;

            // Every stored group was held again above, so each takes its new Ref.
            foreach (var hold in bonusHold.HoldItems)
                hold.Ref = holdResponse.Items.FirstOrDefault(i => i.AccountRef == hold.OfferGroupId)?.Ref ?? hold.Ref;

            var giftsToAdd = new List<(string key, string comment)>();
            var giftsToRemove = new List<string>();

            foreach (var offerGroup in allSelectedOffersGroups)
            {
                // Every selected group has a HoldItem here, because changed groups were added or
                // updated above and unchanged groups were already stored.
                var existingBonusHold = bonusHold.HoldItems
                    .FirstOrDefault(i => i.OfferGroupId == offerGroup.OfferGroupId);

                var existingBonusHoldIds = existingBonusHold.OfferItemsByProductId.Keys?.ToList()
                                           ?? new List<string>();

                var offerGroupIds = offerGroup.Offers;

                // The gift comment is a marker plus the ClassId of the bonus whose Oid is this
                // group; when no bonus matches, only the marker is written.
                var comment = "-=BONUS=-" + customerInfo.Bonuses
                    .FirstOrDefault(i => i.Oid == existingBonusHold.OfferGroupId)?.BonusClass?.ClassId;

                // Newly selected products are added and deselected ones removed. For stored
                // [p1,p2] and selected [p1,p3], p3 is added with the comment and p2 is removed.
                giftsToAdd.AddRange(offerGroupIds
                    .Except(existingBonusHoldIds)
                    .Select(id => (id, comment))
                    .ToList());

                giftsToRemove.AddRange(existingBonusHoldIds
                    .Except(offerGroupIds)
                    .ToList());

                // Each newly selected product gets an empty item list, so every selected product
                // has an entry in the map.
                existingBonusHold.OfferItemsByProductId ??= new Dictionary<string, List<OfferItem>>();

                foreach (var productId in offerGroup.Offers
                             .Where(i => !existingBonusHold.OfferItemsByProductId.ContainsKey(i))
                             .ToList())
                    existingBonusHold.OfferItemsByProductId[productId] = [];
            }

            if (giftsToAdd.Any())
            {
                _logger.Info("[SelectOffersOperation] Added gifts: " + JsonConvert.SerializeObject(giftsToAdd));
                // The handler gets the same HoldItems list that is saved below, so item changes it
                // makes are stored with the hold.
                _orderHandler.ApplyGiftOffers(giftsToAdd, PluginContext.Operations, order, bonusHold.HoldItems);
            }

            if (giftsToRemove.Any())
            {
                _logger.Info("[SelectOffersOperation] Removed gifts: " + JsonConvert.SerializeObject(giftsToRemove));
                _orderHandler.RemoveGiftItems(giftsToRemove, PluginContext.Operations, order, bonusHold.HoldItems);
            }

            _logger.Info("[SelectOffersOperation] Final Hold: " + JsonConvert.SerializeObject(bonusHold));
            // The hold is saved only after gifts are added and removed, so the stored offer items
            // match the order.
            _externalOperationKioskHelper.AddHoldInfoExternalData(orderId, bonusHold, OffersDataKey);
            _logger.Info("END [SelectOffersOperation]");

            // Every stored offer item is reported, including ones flagged as deleted; items whose
            // ids are not Guids are logged and skipped.
            foreach (var hold in bonusHold.HoldItems)
            {
                foreach (var kvp in hold.OfferItemsByProductId)
                {
                    foreach (var item in kvp.Value)
                    {
                        if (TryCreateGiftedProduct(kvp.Key, item, out var giftedProduct))
                            response.GiftedProducts.Add(giftedProduct);
                    }
                }
            }

            // обновляем для считывания скидок бонусов
            order = PluginContext.Operations.GetOrderById(order.Id);

            // Only the first applied discount of the type configured as GiftItemDiscountId is
            // reported, with its per-item sums copied into a new dictionary.
            var bonusDiscount = order.AppliedDiscounts.FirstOrDefault(d =>
                d.Discount.DiscountType.Id == Properties.Settings.Default.GiftItemDiscountId);

            if (bonusDiscount != null)
                response.Discounts.Add(new Discount
                {
                    DiscountTypeId = bonusDiscount.Discount.DiscountType.Id,
                    DiscountTypeName = bonusDiscount.Discount.DiscountType.Name,
                    DiscountSum = bonusDiscount.DiscountSum,
                    DiscountSumByOrderItemId = bonusDiscount.DiscountSumByOrderItemId
                        ?.ToDictionary(x => x.Key, x => x.Value)
                });

            return response;
        }

        /// <summary>
        /// Builds a GiftedProduct only when both the product key and the item id parse as Guids;
        /// otherwise it logs the bad id, returns false and sets the output to null.
        /// </summary>
        private bool TryCreateGiftedProduct(string productKey, OfferItem item, out GiftedProduct giftedProduct)
        {
            giftedProduct = null;

            if (!Guid.TryParse(productKey, out var productId))
            {
                _logger.Error("Invalid product id: " + productKey);
                return false;
            }

            if (!Guid.TryParse(item.ItemId, out var itemId))
            {
                _logger.Error("Invalid item id: " + item.ItemId + ", product id: " + productKey);
                return false;
            }

            giftedProduct = new GiftedProduct
            {
                ProductId = productId,
                ItemId = itemId,
                IsSentToKiosk = item.IsSentToKiosk,
                IsDeleted = item.IsDeleted
            };

            return true;
        }

        /// <summary>
        /// Serializes the object as XML using its compile-time type T and returns the text written
        /// to the StringWriter; HoldPaymentOperation uses it for the payment's custom data.
        /// </summary>
        private string Serialize<T>(T data) where T : class
        {
            using (StringWriter stringWriter = new StringWriter())
            using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter))
            {
                new XmlSerializer(typeof(T)).Serialize(xmlWriter, data);
                return stringWriter.ToString();
            }
        }
    }
}
