/*
 * Sets up the example terminal and wraps each kiosk operation in a typed call, so the tests can
 * stay short. Every helper runs a kiosk operation by name through terminal.Kiosk, with Call
 * converting the reply into the expected response type. The remaining helpers read state back: the
 * front order, its gift items, and the external data the plugin stores on it. CheckGuest has to
 * come before Select and HoldPayment, because those calls act on the guest stored on the order.
 * Parallel test runs are switched off because tests change shared static state such as
 * Settings.Default and the dependency container.
 */
using System;
using System.IO;
using System.Linq;
using Get.Component.ExternalOperations.Exeptions;
using Get.Component.KioskExternalOperations.Enums;
using Get.Component.KioskExternalOperations.Models.Common.Requests;
using Get.Component.KioskExternalOperations.Models.Common.Responses;
using Get.Component.KioskExternalOperations.Models.Loyalty.DTOs;
using Get.Component.KioskExternalOperations.Models.Loyalty.Requests;
using Get.Component.KioskExternalOperations.Models.Loyalty.Responses;
using Newtonsoft.Json;
using ObriRel.DranoLia.DTOs.ExternalData;
using ObriRel.DranoLia.Example;
using Resto.Front.Api.Data.Orders;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriRel.DranoLia.Tests
{
    /// <summary>The ids of example/data, and a kiosk's calls through the example's terminal.</summary>
    internal static class Kiosk
    {
        /// <summary>
        /// Order1 to Order3 must exist in the example data, since the helpers fetch them with
        /// GetOrderById.
        /// </summary>
        public static readonly Guid Order1 = new("80000000-0000-0000-0000-000000000001");
        public static readonly Guid Order2 = new("80000000-0000-0000-0000-000000000002");
        public static readonly Guid Order3 = new("80000000-0000-0000-0000-000000000003");
        public static readonly Guid IceCream = new("30000000-0000-0000-0000-000000000004");
        public static readonly Guid Coffee = new("30000000-0000-0000-0000-000000000009");
        public static readonly Guid CardPayment = new("50000000-0000-0000-0000-000000000002");
        public static readonly Guid CashPayment = new("50000000-0000-0000-0000-000000000003");
        /// <summary>
        /// Money, Dessert and CoffeeGift are the bonus accounts of guest 1001. They serve both as
        /// offer group ids in requests and as keys for Loyalty.Balance.
        /// </summary>
        public const string Money = "acc-1001-money";
        public const string Dessert = "acc-1001-dessert";
        public const string CoffeeGift = "acc-1001-coffee";

        /// <summary>
        /// Writing to TextWriter.Null keeps the terminal's output out of the test log.
        /// </summary>
        public static Terminal Start() => Terminal.Start(TextWriter.Null);

        public static T Call<T>(this Terminal terminal, string operation, object request) =>
            terminal.Kiosk(operation, request).ToObject<T>();

        /// <summary>
        /// Refused returns the error code of the ExternalOperationException, and fails the test if
        /// the call does not throw one.
        /// </summary>
        public static int Refused(Action call) => Assert.Throws<ExternalOperationException>(call).Code;

        /// <summary>
        /// The kiosk version defaults to 2.5.0 and the minimum is fixed at 2.0, so passing "1.9"
        /// gives a kiosk older than supported.
        /// </summary>
        public static InitializeExternalPluginResponse Initialize(this Terminal terminal, Guid paymentType, string version = "2.5.0") =>
            terminal.Call<InitializeExternalPluginResponse>("InitializeExternalPlugin", new InitializeExternalPluginRequest
            {
                KioskPluginVersion = Version.Parse(version),
                MinimalSupportedKioskPluginVersion = new Version(2, 0),
                KioskPaymentTypeId = paymentType
            });

        public static void CheckGuest(this Terminal terminal, Guid orderId, string identifier = "DL1001") =>
            terminal.Kiosk("CheckGuest", new LoyaltyCheckGuestRequest
            {
                OrderId = orderId, Identifier = identifier, IdentifierType = IdentifierType.Qr
            });

        /// <summary>
        /// Each tuple becomes one selected group. An empty product array sends the group with no
        /// offers, which deselects it.
        /// </summary>
        public static SelectOffersResponse Select(this Terminal terminal, Guid orderId, params (string Group, Guid[] Products)[] groups) =>
            terminal.Call<SelectOffersResponse>("SelectOffers", new SelectOffersRequest
            {
                OrderId = orderId,
                SelectedOffersGroupsGroups = groups.Select(g => new SelectedOffersGroup
                {
                    OfferGroupId = g.Group, Offers = g.Products.Select(p => p.ToString()).ToList()
                }).ToList()
            });

        /// <summary>
        /// The sum is in kiosk units, where 20000 becomes a 200 payment on the front.
        /// </summary>
        public static LoyaltyHoldPaymentResponse HoldPayment(this Terminal terminal, Guid orderId, long sum) =>
            terminal.Call<LoyaltyHoldPaymentResponse>("HoldPayment", new LoyaltyHoldPaymentRequest { OrderId = orderId, PaymentSum = sum });

        public static IOrder Order(this Terminal terminal, Guid orderId) => terminal.Front.GetOrderById(orderId);

        /// <summary>
        /// Gift items are recognised only by the comment prefix the plugin writes, so product items
        /// with other comments are left out.
        /// </summary>
        public static IOrderProductItem[] Gifts(this IOrder order) =>
            order.Items.OfType<IOrderProductItem>().Where(i => i.Comment?.StartsWith("-=BONUS=-") == true).ToArray();

        public static string Data(this Terminal terminal, Guid orderId, string key) =>
            terminal.Front.TryGetOrderExternalDataByKey(terminal.Order(orderId), key);

        /// <summary>
        /// The stored hold info is JSON and is deserialized as is. A test that calls Holds relies
        /// on the plugin having written that key for the order.
        /// </summary>
        public static ExternalDataHoldInfo Holds(this Terminal terminal, Guid orderId, string key = DranoLiaPlugin.ExternalDataKeyGiftHoldInfo) =>
            JsonConvert.DeserializeObject<ExternalDataHoldInfo>(terminal.Data(orderId, key));
    }
}
