/*
 * Exercises the cashier-side paths that run outside kiosk calls: deleting a gift item or a whole
 * order on the front, editing an order directly, menu visibility, and refreshing stored holds.
 * Each test starts its own terminal from Kiosk.Start and takes the guest DL1001 through CheckGuest
 * and SelectOffers before acting on the order. It then reads the results back in two places: the
 * hold record stored as order external data under ExternalDataKeyGiftHoldInfo, and the loyalty
 * balances. The starting balances are 1 on Dessert and 2 on CoffeeGift, and each held gift takes
 * one.
 */
using System;
using System.Linq;
using GetKiosk.Shared.Models;
using ObriRel.DranoLia.Example;
using ObriRel.DranoLia.Extensions;
using ObriRel.DranoLia.Handlers;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Services;
using Xunit;

namespace ObriRel.DranoLia.Tests
{
    public class CashierTests
    {
        [Fact]
        public void RemovingAGiftItemHoldsTheRestAgain()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));
            // The Ref of the dessert hold is kept so the test can show below that a new hold
            // replaced it, not that the old one survived.
            var before = terminal.Holds(Kiosk.Order1).HoldItems.Single(h => h.OfferGroupId == Kiosk.Dessert).Ref;

            // Deleting the coffee gift on the front makes the plugin cancel all holds and hold the
            // remaining items again. The dessert stays spent (0) and coffee returns to 2.
            terminal.DeleteItem(Kiosk.Order1, terminal.Order(Kiosk.Order1).Gifts().Single(g => g.Product.Id == Kiosk.Coffee).Id);

            var hold = terminal.Holds(Kiosk.Order1);
            Assert.True(hold.IsHold);
            Assert.Equal(Kiosk.Dessert, hold.HoldItems.Single().OfferGroupId);
            // A different Ref proves the dessert was held again after the cancel.
            Assert.NotEqual(before, hold.HoldItems.Single().Ref);
            Assert.Equal(0, terminal.Loyalty.Balance(Kiosk.Dessert));
            Assert.Equal(2, terminal.Loyalty.Balance(Kiosk.CoffeeGift));
        }

        [Fact]
        public void AHoldThatFailsAfterTheCancelIsStoredAsNotHeld()
        {
            // Each action breaks the second hold in its own way. The first sets the guest's
            // dessert bonus to 0, so the service refuses it. The second makes the Hold operation
            // throw a timeout. A fresh terminal is started for each case so the first one cannot
            // affect the second.
            foreach (var breakService in new Action<Terminal>[]
                     {
                         t => t.Loyalty.Guests[0].Customer.Bonuses.Single(b => b.Oid == Kiosk.Dessert).Value = 0,
                         t => t.Front.RegisterExternalOperation<HoldRequest, HoldResponse>("DranoLiaLoyalty", "Hold", _ => throw new TimeoutException())
                     })
            {
                using var terminal = Kiosk.Start();
                terminal.CheckGuest(Kiosk.Order1);
                terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));
                // The break happens after the first Select, so the gifts were held normally and
                // only the re-hold that follows the cancel fails.
                breakService(terminal);

                terminal.DeleteItem(Kiosk.Order1, terminal.Order(Kiosk.Order1).Gifts().Single(g => g.Product.Id == Kiosk.Coffee).Id);

                // After the cancel, a failed re-hold must be stored as IsHold false rather than
                // leaving the old record as if it were still held.
                Assert.False(terminal.Holds(Kiosk.Order1).IsHold);
            }
        }

        [Fact]
        public void HoldsFollowTheOrderAsItIsAfterThePause()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));

            var order = terminal.Order(Kiosk.Order1);
            // The gift is removed through a raw edit session, not a kiosk call, so the plugin only
            // sees the order change.
            var session = terminal.Front.CreateEditSession();
            session.DeleteOrderItem(order, order.Gifts().Single());
            terminal.Front.SubmitChanges(session, terminal.Front.GetDefaultCredentials());
            // The dessert group is sent again with the same choice as before. Because its gift was
            // deleted, only the coffee hold is expected, with balances of 1 each.
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));

            Assert.Equal(Kiosk.CoffeeGift, terminal.Holds(Kiosk.Order1).HoldItems.Single().OfferGroupId);
            Assert.Equal((1, 1), (terminal.Loyalty.Balance(Kiosk.Dessert), terminal.Loyalty.Balance(Kiosk.CoffeeGift)));
        }

        [Fact]
        public void DeletingAnOrderReleasesItsGiftsAndBonuses()
        {
            using var terminal = Kiosk.Start();
            terminal.Initialize(Kiosk.CardPayment);
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));
            // 10000 in kiosk units is a payment of 100, which takes the Money balance from 500 to
            // 400 before the delete.
            terminal.HoldPayment(Kiosk.Order1, 10000);

            // Deleting the order must release both the gift hold and the bonus payment, so Dessert
            // returns to 1 and Money to 500.
            terminal.DeleteOrder(Kiosk.Order1);

            Assert.Null(terminal.Front.TryGetOrderById(Kiosk.Order1));
            Assert.Equal(1, terminal.Loyalty.Balance(Kiosk.Dessert));
            Assert.Equal(500, terminal.Loyalty.Balance(Kiosk.Money));
        }

        [Fact]
        public void OnlyProductsInThisTerminalGroupsMenuAreVisible()
        {
            using var terminal = Kiosk.Start();
            var lemonade = terminal.Front.TryGetProductById(new Guid("30000000-0000-0000-0000-000000000007"));

            var visible = terminal.Front.GetVisibleProducts().Select(p => p.Number).ToList();

            // Only the items of this terminal group's menu are visible, listed in this order.
            // Product 1004 and the lemonade exist but are not visible.
            Assert.Equal(new[] { "1001", "1002", "1003", "2001", "2002", "2003", "2004" }, visible);
            Assert.False(terminal.Front.CheckProductVisibility(lemonade));
            Assert.True(terminal.Front.CheckProductVisibility(terminal.Front.TryGetProductById(Kiosk.Coffee)));
            Assert.Equal("Бургер", terminal.Front.GetVisibleProductBySku("1001").Name);
            Assert.Null(terminal.Front.GetVisibleProductBySku("1004"));
        }

        [Fact]
        public void UpdatingHoldsKeepsGiftsFlaggedDeletedAndSendsNothingWhenNothingChanged()
        {
            using var terminal = Kiosk.Start();
            var handler = (OrderHandler)DependencyInjectionContainer.GetService<IOrderHandler>();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));
            // An empty product array deselects the dessert group while the coffee group is chosen.
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new Guid[0]), (Kiosk.CoffeeGift, new[] { Kiosk.Coffee }));
            // The stored record is captured so it can be compared after a refresh that has nothing
            // to change.
            var stored = terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyGiftHoldInfo);

            handler.UpdateHoldItemsByCurrentOrder(terminal.Order(Kiosk.Order1));
            // Waiting lets any notifications raised by the refresh finish before the stored data
            // is compared.
            terminal.Front.WaitForNotifications();

            Assert.Equal(stored, terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyGiftHoldInfo));
            var iceCream = terminal.Holds(Kiosk.Order1).HoldItems.Single(h => h.OfferGroupId == Kiosk.Dessert)
                .OfferItemsByProductId[Kiosk.IceCream.ToString()].Single();
            // The deselected ice cream is still in the dessert hold entry, flagged as deleted
            // rather than removed.
            Assert.True(iceCream.IsDeleted);
        }
    }
}
