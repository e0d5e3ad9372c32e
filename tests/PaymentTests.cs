/*
 * Tests the bonus-payment side of the kiosk flow. HoldAuth reports how much may be paid with
 * bonuses, HoldPayment holds the bonuses and adds a payment, and CancelPayment and CheckoutGuest
 * undo or close the flow. OrderChanged moves a payment to a new order. The file also checks the
 * helper that decides whether the kiosk's payment type can be combined with the bonus payment
 * type. HoldPayment needs Initialize first, because Initialize supplies the kiosk payment type
 * that is then checked. Kiosk sums are in hundredths of front sums: a HoldPayment of 20000 adds a
 * 200 payment and lowers the Money balance from 500 to 300.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Component.KioskExternalOperations.Models.Loyalty.Requests;
using Get.Component.KioskExternalOperations.Models.Loyalty.Responses;
using GetKiosk.Shared.Models;
using ObriRel.DranoLia.DTOs.ExternalData;
using ObriRel.DranoLia.Services;
using Resto.Front.Api.InMemory;
using Xunit;

namespace ObriRel.DranoLia.Tests
{
    public class PaymentTests
    {
        [Fact]
        public void HoldAuthLimitsTheSumAndShowsThePoints()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);

            var auth = terminal.Call<LoyaltyHoldAuthResponse>("HoldAuth", new LoyaltyHoldAuthRequest { OrderId = Kiosk.Order1 });

            // HoldAuth reports the guest's 500 money bonuses as 50000 points in kiosk units. It
            // caps the payable sum at 32500, below the points available.
            Assert.Equal(32500, auth.MaxSum);
            Assert.Equal(50000, auth.Points);
        }

        [Fact]
        public void HoldPaymentHoldsTheBonusesAndPaysWithThem()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            terminal.CheckGuest(Kiosk.Order1);

            var payment = terminal.HoldPayment(Kiosk.Order1, 20000);

            Assert.Equal(20000, payment.ApprovedSum);
            Assert.Equal("DranoLiaBonus", payment.PaymentSystemKey);
            var paid = terminal.Order(Kiosk.Order1).Payments.Single();
            // The payment is added under the bonus payment type, named "Бонусы", for 200 on the
            // front.
            Assert.Equal(("Бонусы", 200m), (paid.Type.Name, paid.Sum));
            Assert.Equal(300, terminal.Loyalty.Balance(Kiosk.Money));
        }

        [Fact]
        public void ARefusedHoldOrAnUnsuitablePaymentTypeLeavesNothingHeld()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);

            terminal.Initialize(Kiosk.CardPayment);
            // 60000 asks for 600, more than the 500 held on Money, so the hold is refused.
            Assert.Equal(2041, Kiosk.Refused(() => terminal.HoldPayment(Kiosk.Order1, 60000)));
            terminal.Initialize(Kiosk.CashPayment);
            // Cash as the kiosk payment type is refused even though the sum is affordable.
            Assert.Equal(2041, Kiosk.Refused(() => terminal.HoldPayment(Kiosk.Order1, 20000)));

            // Neither refusal may leave money held or a payment on the order.
            Assert.Equal(500, terminal.Loyalty.Balance(Kiosk.Money));
            Assert.Empty(terminal.Order(Kiosk.Order1).Payments);
        }

        [Fact]
        public void ThePaymentTypesMustCombineAndAgreeOnTheCheque()
        {
            using var terminal = Kiosk.Start();
            var helper = new ExternalOperationKioskHelper();
            // The first argument is the kiosk's payment type and the second the bonus payment
            // type. A null second type always passes.
            PaymentType Type(bool combinable, bool cheque, bool asDiscount = false) =>
                new() { IsCombinable = combinable, PrintCheque = cheque, FiscalizeAsDiscount = asDiscount };

            Assert.True(helper.ValidateKioskPaymentType(Type(true, true), null));
            Assert.True(helper.ValidateKioskPaymentType(Type(true, true), Type(true, true)));
            // Both types must be combinable.
            Assert.False(helper.ValidateKioskPaymentType(Type(true, true), Type(false, true)));
            // If the PrintCheque flags differ, the check fails.
            Assert.False(helper.ValidateKioskPaymentType(Type(true, false), Type(true, true)));
            // A type fiscalized as a discount, on either side, lets the PrintCheque flags differ.
            Assert.True(helper.ValidateKioskPaymentType(Type(true, false, asDiscount: true), Type(true, true)));
            Assert.True(helper.ValidateKioskPaymentType(Type(true, false), Type(true, true, asDiscount: true)));
            // ProcessAsDiscount excuses the cheque mismatch too, since PrintCheque is left false
            // here.
            Assert.True(helper.ValidateKioskPaymentType(new PaymentType { IsCombinable = true, ProcessAsDiscount = true }, Type(true, true)));
        }

        [Fact]
        public void AGuestWithoutMoneyBonusesHasNoPointsAndCannotPayWithThem()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            // Removing the Money bonus before CheckGuest means the guest is identified without a
            // wallet.
            terminal.Loyalty.Guests[0].Customer.Bonuses.RemoveAll(b => b.Oid == Kiosk.Money);
            terminal.CheckGuest(Kiosk.Order1);

            var guest = terminal.Call<LoyaltyIdentifyGuestResponse>("IdentifyGuest", new LoyaltyIdentifyGuestRequest { OrderId = Kiosk.Order1 });
            var auth = terminal.Call<LoyaltyHoldAuthResponse>("HoldAuth", new LoyaltyHoldAuthRequest { OrderId = Kiosk.Order1 });

            // Without a Money bonus the wallet balance is 0 and points are disabled, so
            // HoldPayment is refused too.
            Assert.Equal((0, false), (guest.WalletToReturn.Balance, guest.PointsEnabled));
            Assert.Equal(0, auth.Points);
            Assert.Equal(2041, Kiosk.Refused(() => terminal.HoldPayment(Kiosk.Order1, 10000)));
            Assert.Empty(terminal.Order(Kiosk.Order1).Payments);
        }

        [Fact]
        public void AHoldCallThatGetsNoResponseIsRefused()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            terminal.CheckGuest(Kiosk.Order1);
            // A timed-out Hold call gets the same refusal code as a refused hold, for gifts and
            // for payments alike.
            terminal.Front.RegisterExternalOperation<HoldRequest, HoldResponse>("DranoLiaLoyalty", "Hold", _ => throw new TimeoutException());

            Assert.Equal(2041, Kiosk.Refused(() => terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }))));
            Assert.False(terminal.Holds(Kiosk.Order1).IsHold);
            Assert.Equal(2041, Kiosk.Refused(() => terminal.HoldPayment(Kiosk.Order1, 10000)));
            Assert.Empty(terminal.Order(Kiosk.Order1).Payments);
        }

        [Fact]
        public void CancelPaymentAnswersWithTheTransaction()
        {
            using var terminal = Kiosk.Start();

            var reply = terminal.Call<LoyaltyCancelPaymentResponse>("CancelPayment",
                new LoyaltyCancelPaymentRequest { OrderId = Kiosk.Order1, HoldPaymentResponse = "tx-7" });

            // CancelPayment returns the transaction id from HoldPaymentResponse unchanged, with
            // status "OK".
            Assert.Equal(("OK", "tx-7"), (reply.Status, reply.TransactionId));
        }

        [Fact]
        public void CheckoutOfAnUnpaidOrderReleasesTheGiftsAndForgetsTheGuest()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));

            // Checkout of an unpaid order undoes the whole selection. Gifts and discounts are
            // removed, the dessert bonus goes back to 1, and both stored data keys are deleted.
            terminal.Kiosk("CheckoutGuest", new LoyaltyCheckOutRequest { OrderId = Kiosk.Order1 });

            var order = terminal.Order(Kiosk.Order1);
            Assert.Empty(order.Gifts());
            Assert.Empty(order.Discounts);
            Assert.Equal(1, terminal.Loyalty.Balance(Kiosk.Dessert));
            Assert.Null(terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyCustomerInfo));
            Assert.Null(terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyGiftHoldInfo));
        }

        [Fact]
        public void CheckoutOfAPaidOrderLeavesItAsItIs()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            terminal.CheckGuest(Kiosk.Order3);
            // 12000 pays 120, leaving 380 on Money.
            terminal.HoldPayment(Kiosk.Order3, 12000);

            terminal.Kiosk("CheckoutGuest", new LoyaltyCheckOutRequest { OrderId = Kiosk.Order3 });

            // Once the order is paid, checkout keeps the bonus payment (balance stays 380) and
            // keeps the guest on the order.
            Assert.Equal(380, terminal.Loyalty.Balance(Kiosk.Money));
            Assert.NotNull(terminal.Data(Kiosk.Order3, DranoLiaPlugin.ExternalDataKeyCustomerInfo));
        }

        [Fact]
        public void OrderChangedMovesTheBonusPaymentToTheNewOrder()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            terminal.CheckGuest(Kiosk.Order1);
            terminal.HoldPayment(Kiosk.Order1, 20000);
            var request = new LoyaltyOrderChangedRequest { OrderId = Kiosk.Order1, NewOrderId = Kiosk.Order2, PaymentSystemKey = "DranoLiaBonus" };

            // The approved sum stays 20000. The 200 payment moves to Order2, and Order1 loses its
            // stored guest.
            var reply = terminal.Call<LoyaltyOrderChangedResponse>("OrderChanged", request);

            Assert.Equal(20000, reply.ApprovedSum);
            Assert.Equal(200, terminal.Order(Kiosk.Order2).Payments.Single().Sum);
            Assert.Null(terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyCustomerInfo));
            // Sending the same request again fails, because Order1 no longer carries the guest.
            Assert.Equal(3101, Kiosk.Refused(() => terminal.Kiosk("OrderChanged", request)));
            request.NewOrderId = Guid.NewGuid();
            // With a new order id that does not exist, the request gets a different refusal code.
            Assert.Equal(2041, Kiosk.Refused(() => terminal.Kiosk("OrderChanged", request)));
        }

        [Fact]
        public void OperationsMarkedNotImplementedAreNotOffered()
        {
            using var terminal = Kiosk.Start();
            // Only operations registered under the DranoLiaKiosk group are counted.
            var offered = terminal.Front.GetExternalOperations().Where(o => o.Item2 == "DranoLiaKiosk").Select(o => o.Item3).ToList();

            // Nine operations are registered, and none of the six listed below is among them.
            Assert.Equal(9, offered.Count);
            foreach (var operation in new[] { "AddCoupon", "ApplyDiscountsAndGiftedProducts", "RegisterGuest", "RequestCode", "VerifyCode", "GetImage" })
                Assert.DoesNotContain(operation, offered);
            // The front throws InvalidOperationException, not a plugin refusal, because no
            // operation named AddCoupon is registered.
            Assert.Throws<InvalidOperationException>(() => terminal.Kiosk("AddCoupon", new LoyaltyAddCouponRequest { OrderId = Kiosk.Order1 }));
        }

        [Fact]
        public void ACancelSucceedsWhenTheServiceHeldNothingAndFailsOnAnyOtherError()
        {
            using var terminal = Kiosk.Start();
            var helper = new ExternalOperationKioskHelper();
            // Only the hold item's Ref matters to the cancel. The group is set to Money to match
            // the bonus type passed in.
            var hold = new ExternalDataHoldInfo { IsHold = true, HoldItems = new List<HoldItem> { new() { OfferGroupId = Kiosk.Money, Ref = "H404" } } };
            bool CancelAnswered(CancelHoldResponse answer)
            {
                // Each registration replaces the CancelHold answer before the helper cancels the
                // same hold.
                terminal.Front.RegisterExternalOperation<CancelHoldRequest, CancelHoldResponse>("DranoLiaLoyalty", "CancelHold", _ => answer);
                return helper.CancelHold(Kiosk.Order1, hold, "1001", BonusType.Money);
            }

            // Before any registration, the example's default CancelHold service answers, and the
            // cancel counts as successful.
            Assert.True(helper.CancelHold(Kiosk.Order1, hold, "1001", BonusType.Money));
            Assert.True(CancelAnswered(new CancelHoldResponse { Success = true }));
            Assert.False(CancelAnswered(new CancelHoldResponse { Success = false }));
            // An error description makes the cancel fail even when Success is true.
            Assert.False(CancelAnswered(new CancelHoldResponse { Success = true, ErrorDescription = "timeout" }));
        }
    }
}
