/*
 * Covers the identification steps of a kiosk loyalty flow: CheckGuest storing the guest on the
 * order, the QR prefix rule, IdentifyGuest listing the gift offers, and the choice of the
 * top-priority customer action. It also covers the menu lookups that decide which products can be
 * offered. Most tests go through the example terminal from Kiosk.Start. Others call
 * ExternalOperationKioskHelper or the IJsonDataStorage service directly, though they still start a
 * terminal first so its dependency container and menu data exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Component.KioskExternalOperations.Enums;
using Get.Component.KioskExternalOperations.Models.Loyalty.Requests;
using Get.Component.KioskExternalOperations.Models.Loyalty.Responses;
using GetKiosk.Shared.Models;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Properties;
using ObriRel.DranoLia.Services;
using Xunit;

namespace ObriRel.DranoLia.Tests
{
    public class GuestTests
    {
        [Fact]
        public void CheckGuestStoresTheGuestOnTheOrder()
        {
            using var terminal = Kiosk.Start();

            terminal.CheckGuest(Kiosk.Order1);

            // The customer info is stored as JSON, so the guest code appears as a quoted "Code"
            // field.
            Assert.Contains("\"Code\":\"1001\"", terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyCustomerInfo));
        }

        [Fact]
        public void CheckGuestRefusesABadQrCodeAnUnknownGuestAndAnOfflineGuest()
        {
            using var terminal = Kiosk.Start();

            // The XX prefix is not among the valid QR prefixes, so the call is refused before any
            // guest lookup happens.
            Assert.Equal(2012, Kiosk.Refused(() => terminal.CheckGuest(Kiosk.Order1, "XX1001")));
            Assert.Equal(2012, Kiosk.Refused(() => terminal.CheckGuest(Kiosk.Order1, "DL9999")));
            // DL2002 is a known guest but gets a different refusal code than an unknown one. No
            // customer info may be stored after any of the three refusals.
            Assert.Equal(2251, Kiosk.Refused(() => terminal.CheckGuest(Kiosk.Order1, "DL2002")));
            Assert.Null(terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyCustomerInfo));

            // The prefix rule holds for QR codes only.
            terminal.Kiosk("CheckGuest", new LoyaltyCheckGuestRequest
            {
                OrderId = Kiosk.Order1, Identifier = "79001112233", IdentifierType = IdentifierType.Phone
            });
            Assert.NotNull(terminal.Data(Kiosk.Order1, DranoLiaPlugin.ExternalDataKeyCustomerInfo));
        }

        [Fact]
        public void QrPrefixesAreTrimmedAndMatchedWithoutCase()
        {
            using var terminal = Kiosk.Start();
            var helper = new ExternalOperationKioskHelper();
            // The setting lists prefixes separated by semicolons. The cases below depend on
            // exactly these two.
            Assert.Equal("DL; QR-", Settings.Default.ValidQrPrefix);

            // The lower-case "qr-" matches the "QR-" prefix, because matching ignores case.
            Assert.True(helper.HasValidQrPrefix("qr-77"));
            Assert.True(helper.HasValidQrPrefix("DL1001"));
            // Without the hyphen, "QR77" fails to match the "QR-" prefix.
            Assert.False(helper.HasValidQrPrefix("QR77"));
            // A blank identifier has no valid prefix.
            Assert.False(helper.HasValidQrPrefix(" "));
        }

        [Fact]
        public void IdentifyGuestOffersTheGiftsOnSaleAndAttachesTheTopPriorityClient()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);

            // IdentifyGuest uses the guest that CheckGuest stored on the order, so it must follow
            // CheckGuest.
            var guest = terminal.Call<LoyaltyIdentifyGuestResponse>("IdentifyGuest", new LoyaltyIdentifyGuestRequest { OrderId = Kiosk.Order1 });

            Assert.Equal("70000000-0000-0000-0000-000000000001", guest.CustomerId);
            Assert.Equal("Анна Смирнова", terminal.Order(Kiosk.Order1).Client.Name);
            // The wallet balance is 500, the Money balance of the guest.
            Assert.Equal(500, guest.WalletToReturn.Balance);
            Assert.True(guest.PointsEnabled);
            var groups = guest.SpecialOffers.OfferGroups.ToDictionary(g => g.Id, g => g.Offers.Select(o => o.ProductId).ToList());
            // Only the gift groups on sale are offered, in this order. The Money account is a
            // wallet, not an offer group.
            Assert.Equal(new[] { Kiosk.Dessert, Kiosk.CoffeeGift }, groups.Keys);
            Assert.Equal(new[] { Kiosk.IceCream }, groups[Kiosk.Dessert]);
            Assert.Equal(new[] { Kiosk.Coffee }, groups[Kiosk.CoffeeGift]);
        }

        [Fact]
        public void TheActionWithTheLowestPriorityValueWins()
        {
            using var terminal = Kiosk.Start();
            var helper = new ExternalOperationKioskHelper();
            var actions = new List<CustomerAction>
            {
                new() { Ref = "second", Priority = 2 }, new() { Ref = "first", Priority = 1 }, new() { Ref = "tie", Priority = 1 }
            };

            // Priority 1 beats 2. Between the two actions with priority 1, "first" wins because it
            // comes first in the list.
            Assert.Equal("first", helper.GetHighestPriorityAction(actions).Ref);
            // An empty list yields null rather than throwing.
            Assert.Null(helper.GetHighestPriorityAction(new List<CustomerAction>()));
        }

        [Fact]
        public void MenuLookupsDropUnknownStopListedAndUnlistedProducts()
        {
            using var terminal = Kiosk.Start();
            var menu = DependencyInjectionContainer.GetService<IJsonDataStorage>();
            // The menu must be loaded before lookups, since GetProductIdBySku and IsProductInMenu
            // read the current menu.
            menu.LoadCurrentMenu();

            Assert.Equal(Kiosk.IceCream, menu.GetProductIdBySku("2001"));
            // SKUs 2002 and 2003 are visible on the front but resolve to Guid.Empty here, so they
            // cannot be given as gifts.
            Assert.Equal(Guid.Empty, menu.GetProductIdBySku("2002"));
            Assert.Equal(Guid.Empty, menu.GetProductIdBySku("2003"));
            Assert.True(menu.IsProductInMenu(Kiosk.Coffee.ToString()));
            Assert.False(menu.IsProductInMenu("30000000-0000-0000-0000-000000000006"));
        }
    }
}
