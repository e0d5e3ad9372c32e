/*
 * Covers the plugin lifecycle in the example terminal. Startup must register the kiosk operations
 * and create the data files. A missing setting must stop startup. A stopped plugin must no longer
 * react to order changes. Initialize must reject an unsupported kiosk version. Tests read the
 * front's messages, its Running flag and its registered operations, and one test changes the
 * shared Settings.Default and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using ObriRel.DranoLia.Properties;
using Xunit;

namespace ObriRel.DranoLia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheKioskOperationsAndCreatesTheDataFiles()
        {
            using var terminal = Kiosk.Start();

            Assert.Contains("Плагин успешно запущен", terminal.Front.Messages);
            Assert.True(terminal.Running);
            // CheckGuest is registered under the DranoLiaKiosk group with this id, which the front
            // lists alongside it.
            Assert.Contains((21016318, "DranoLiaKiosk", "CheckGuest"), terminal.Front.GetExternalOperations());
            foreach (var file in new[] { "GetCustomer.json", "Hold.json", "CancelHold.json", "QrCode.txt" })
                Assert.True(File.Exists(Path.Combine(terminal.Front.GetDataStorageDirectoryPath(), file)), file);
        }

        [Fact]
        public void AMissingSettingIsNamedAndThePluginShutsDown()
        {
            var configured = Settings.Default.ServiceNameDranoLia;
            // Settings.Default is shared, so the blank value is restored in finally. Otherwise
            // later tests would start without the setting.
            Settings.Default["ServiceNameDranoLia"] = "";
            try
            {
                using var terminal = Kiosk.Start();

                // The startup message names the missing setting. No kiosk operation is registered,
                // and the plugin ends up not running.
                Assert.Contains(terminal.Front.Messages, m => m.Contains("ServiceNameDranoLia"));
                Assert.DoesNotContain("Плагин успешно запущен", terminal.Front.Messages);
                Assert.False(terminal.Running);
                Assert.DoesNotContain(terminal.Front.GetExternalOperations(), o => o.Item2 == "DranoLiaKiosk");
            }
            finally
            {
                Settings.Default["ServiceNameDranoLia"] = configured;
            }
        }

        [Fact]
        public void AStoppedPluginNoLongerFollowsTheOrders()
        {
            using var terminal = Kiosk.Start();
            terminal.CheckGuest(Kiosk.Order1);
            terminal.Select(Kiosk.Order1, (Kiosk.Dessert, new[] { Kiosk.IceCream }));
            var gift = terminal.Order(Kiosk.Order1).Gifts().Single();

            // After StopPlugin, deleting the gift must not trigger the cancel and re-hold.
            terminal.Front.StopPlugin();
            terminal.DeleteItem(Kiosk.Order1, gift.Id);

            Assert.Equal(0, terminal.Loyalty.Balance(Kiosk.Dessert));
            // The dessert bonus stays spent, and the stored hold still refers to the deleted gift
            // item.
            Assert.Equal(gift.Id.ToString(), terminal.Holds(Kiosk.Order1).HoldItems.Single().OfferItemsByProductId.Values.Single().Single().ItemId);
        }

        [Fact]
        public void InitializeAnswersCompatibleOnlyForASupportedKiosk()
        {
            using var terminal = Kiosk.Start();

            var current = terminal.Initialize(Kiosk.CardPayment);
            Assert.True(current.Compatible);
            // The version reported back is the plugin assembly's version.
            Assert.Equal(typeof(DranoLiaPlugin).Assembly.GetName().Version.ToString(), current.ExternalPluginVersion);
            Assert.True(terminal.Running);

            // Version 1.9 is below the minimum of 2.0 that Initialize sends, so the kiosk is
            // reported incompatible and the plugin is shut down with this reason.
            Assert.False(terminal.Initialize(Kiosk.CardPayment, "1.9").Compatible);
            Assert.Contains("Unsupported kiosk plugin version", terminal.Front.ShutdownReason);
        }
    }
}
