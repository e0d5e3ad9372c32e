/*
 * Checks SelectOffers, the kiosk call that turns a guest's chosen gift offers into held bonuses
 * and gift items on the order. Each test identifies guest DL1001 with CheckGuest and then sends
 * one or more selections. The outcome is read three ways: from the gift items marked by their
 * comment, from the discounts and gifted products in the reply, and from the balances of the
 * Dessert and CoffeeGift accounts. Those balances start at 1 and 2.
 */
using System;
using System.Linq;
using Get.Component.ExternalOperations.Exeptions;
using Xunit;

namespace ObriRel.DranoLia.Tests
{
    public class OfferTests
    {
        [Fact]
        public void SelectOffersHoldsTheChosenGiftsAndDiscountsThemAlone()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);

            var reply = terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));

            var order = terminal.Order(Kiosk.Order1);
            var gift = order.Gifts().Single();
            Assert.Equal(Kiosk.IceCream, gift.Product.Id);
            Assert.Equal("-=BONUS=-GIFT-DESSERT", gift.Comment);
            // The gift is added and then discounted by 100, so only its own price is cancelled out
            // and the order total comes to 650.
            Assert.Equal(650, order.ResultSum);
            Assert.Equal(0, terminal.Loyalty.Balance(Kiosk.Dessert));
            Assert.Equal(gift.Id, reply.GiftedProducts.Single().ItemId);
            var discount = reply.Discounts.Single();
            Assert.Equal(100, discount.DiscountSum);
            // The discount names only the gift's item, and so leaves the rest of the order
            // untouched.
            Assert.Equal(gift.Id, discount.DiscountSumByOrderItemId.Single().Key);
        }

        [Fact]
        public void ChangingTheChoiceRemovesTheDeselectedGiftAndAddsTheNewOne()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));
            var iceCream = terminal.Order(Kiosk.Order1).Gifts().Single();

            var reply = terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new Guid[0]), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));

            var coffee = terminal.Order(Kiosk.Order1).Gifts().Single();
            Assert.Equal(Kiosk.Coffee, coffee.Product.Id);
            Assert.Equal("-=BONUS=-GIFT-COFFEE", coffee.Comment);
            // The removed ice cream is reported back as deleted and already sent to the kiosk, so
            // the kiosk can drop it.
            Assert.Contains(reply.GiftedProducts, g => g.ItemId == iceCream.Id && g.IsDeleted && g.IsSentToKiosk);
            Assert.Contains(reply.GiftedProducts, g => g.ItemId == coffee.Id && !g.IsDeleted);
            // Only the coffee gift is discounted now, by its price of 140.
            Assert.Equal(140, reply.Discounts.Single().DiscountSum);
            Assert.Equal(1, terminal.Loyalty.Balance(Kiosk.Dessert));
            Assert.Equal(1, terminal.Loyalty.Balance(Kiosk.CoffeeGift));
        }

        [Fact]
        public void GroupsLeftAsTheyWereStayHeldWhenAnotherChanges()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));

            // Deselecting dessert releases its bonus (back to 1). The unchanged coffee choice
            // keeps its hold (1).
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new Guid[0]), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));
            Assert.Equal((1, 1), (terminal.Loyalty.Balance(Kiosk.Dessert), terminal.Loyalty.Balance(Kiosk.CoffeeGift)));

            // The dessert group is absent from this request, so it stays as it was, still
            // released. Emptying coffee releases that bonus too, back to 2.
            terminal.Select(Kiosk.Order1, (Kiosk.CoffeeGift, new Guid[0]));
            Assert.Equal((1, 2), (terminal.Loyalty.Balance(Kiosk.Dessert), terminal.Loyalty.Balance(Kiosk.CoffeeGift)));
        }

        [Fact]
        public void ARefusedHoldAddsNoGift()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);

            var refusal = Assert.Throws<ExternalOperationException>(() =>
                terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream, Kiosk.Coffee })));

            Assert.Equal(2041, refusal.Code);
            Assert.Contains("Недостаточно бонусов", refusal.Message);

            Assert.Empty(terminal.Order(Kiosk.Order1).Gifts());
            // After a refusal the stored record says not held, no gift is added, and the balance
            // is untouched.
            Assert.False(terminal.Holds(Kiosk.Order1).IsHold);
            Assert.Equal(1, terminal.Loyalty.Balance(Kiosk.Dessert));
        }
    }
}
