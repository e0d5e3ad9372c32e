/*
 * Runs the plug-in from outside, one scripted step at a time. Each input line goes to Execute,
 * which either performs a cashier action (print an order, delete an item, delete an order) or
 * sends the line to the plug-in's kiosk service as an external operation with a JSON request.
 * Every action ends by waiting on Front.WaitForNotifications, so that whatever the plug-in's
 * notification handlers print appears before the next line runs. A failing line prints its error
 * and does not stop the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Get.Component.ExternalOperations.Exeptions;
using Loyalty.InMemory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObriRel.DranoLia.Properties;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;

namespace ObriRel.DranoLia.Example
{
    /// <summary>
    /// The front's part: builds the in-memory front from data/, lays out the plug-in's folder beside the
    /// kiosk plug-in's and both data folders the way the plug-in looks for them, registers the loyalty
    /// service, starts the plug-in, then carries out a kiosk's requests and a cashier's actions.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        public const string KioskPluginFolder = "ObriRel.Front.Kiosk";

        private readonly TextWriter _output;
        /// <summary>
        /// Read from the plug-in's own attribute, the same one InMemoryFront.StartPlugin registers
        /// operations under, so Kiosk calls find them; if the attribute is missing,
        /// GetCustomAttribute gives null and construction fails.
        /// </summary>
        private readonly int _moduleId = typeof(DranoLiaPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;

        private Terminal(TextWriter output)
        {
            _output = output;
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            var pluginFolder = Path.GetDirectoryName(typeof(DranoLiaPlugin).Assembly.Location);
            // For an assembly at P/F/x.dll, pluginFolder is P/F and pluginsFolder is P, so the
            // kiosk folder and PluginsData are created beside F.
            var pluginsFolder = Path.GetDirectoryName(pluginFolder);
            Directory.CreateDirectory(Path.Combine(pluginsFolder, KioskPluginFolder));
            var dataFolder = Path.Combine(pluginsFolder, "PluginsData");
            var kioskData = Directory.CreateDirectory(Path.Combine(dataFolder, KioskPluginFolder)).FullName;
            // Overwrite is on so that a rerun replaces the copy left by the previous run instead
            // of throwing.
            File.Copy(Path.Combine(data, "currentMenu.json"), Path.Combine(kioskData, "currentMenu.json"), true);

            // The plug-in's storage directory is PluginsData/<PluginName>; Load creates it if
            // absent.
            Front = InMemoryFront.Load(Path.Combine(data, "front.json"), Path.Combine(dataFolder, DranoLiaPlugin.PluginName));
            Front.Output = output;
            Loyalty = InMemoryLoyaltyService.Load(Path.Combine(data, "loyalty.json"));
            Loyalty.Output = output;
            // Must follow Front.Load, whose constructor fills PluginContext, because the plug-in
            // reads its services from there.
            Plugin = Front.StartPlugin<DranoLiaPlugin>();
            // The plug-in can ask for shutdown while it is being constructed; the loyalty service
            // is registered only if that did not happen.
            if (Running) Loyalty.Register(Front, Settings.Default.ServiceNameDranoLia);
            // Lets anything queued during start-up be handled before the first input line.
            Front.WaitForNotifications();
        }

        public InMemoryFront Front { get; }
        public InMemoryLoyaltyService Loyalty { get; }
        public DranoLiaPlugin Plugin { get; }
        /// <summary>False once the plug-in asked the front to shut it down.</summary>
        public bool Running => Front.ShutdownReason == null;

        public static Terminal Start(TextWriter output) => new Terminal(output);

        /// <summary>Sends a kiosk request to the plug-in's service and waits for the notifications it caused.</summary>
        public JToken Kiosk(string operation, object request)
        {
            try
            {
                // The request is passed as JSON; an unregistered operation throws
                // InvalidOperationException, and exceptions of the operation itself pass through
                // to Execute.
                return Front.CallExternalOperation<object, JToken>(_moduleId,
                    Settings.Default.ExternalOperationsServiceNameForKiosk, operation, request);
            }
            finally
            {
                // In finally, because an operation may have submitted changes before it threw.
                Front.WaitForNotifications();
            }
        }

        /// <summary>The cashier deletes one item of an order.</summary>
        public void DeleteItem(Guid orderId, Guid itemId)
        {
            var order = Front.GetOrderById(orderId);
            // Only product items are searched; an unknown id makes First throw.
            var item = order.Items.OfType<IOrderProductItem>().First(i => i.Id == itemId);
            var session = Front.CreateEditSession();
            // Items still in Added status are deleted plainly; printed ones need a removal type,
            // since the front rejects DeleteOrderItem for them. The first removal type without a
            // write-off is used, and First throws if there is none.
            if (item.Status == OrderItemStatus.Added)
                session.DeleteOrderItem(order, item);
            else
                session.DeletePrintedOrderItems("Удалено кассиром", WriteoffOptions.WithoutWriteoff(Front.GetActiveRemovalTypes()
                    .First(r => r.WriteoffType == WriteoffType.None)), order, item);
            // Nothing in the session takes effect until this submit, which then queues an
            // OrderChanged notification.
            Front.SubmitChanges(session, Front.GetDefaultCredentials());
            Front.WaitForNotifications();
        }

        public void DeleteOrder(Guid orderId)
        {
            // The front already waits for the BeforeDeleteOrder handlers; this wait covers the
            // Removed notification that follows.
            Front.DeleteOrder(orderId);
            Front.WaitForNotifications();
        }

        /// <summary>One input line: "order ID", "delete-item ORDER ITEM", "delete-order ID" or "Operation {json}".</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) return;
            _output.WriteLine($"> {line}");
            // At most two parts, so a JSON request keeps its spaces: "delete-item A B" gives
            // ["delete-item", "A B"].
            var parts = line.Split(' ', 2);
            var args = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "order":
                        PrintOrder(Guid.Parse(args));
                        break;
                    case "delete-item":
                        // Extra spaces between the ids are dropped; with fewer than two ids the
                        // indexer throws and the error is printed.
                        var ids = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        DeleteItem(Guid.Parse(ids[0]), Guid.Parse(ids[1]));
                        break;
                    case "delete-order":
                        DeleteOrder(Guid.Parse(args));
                        break;
                    default:
                        // A command without arguments sends an empty object; arguments that are
                        // not a JSON object make JObject.Parse throw.
                        var reply = Kiosk(parts[0], JObject.Parse(args.Length > 0 ? args : "{}"));
                        // A null reply is printed as the word null.
                        _output.WriteLine(reply?.ToString(Formatting.Indented) ?? "null");
                        break;
                }
            }
            catch (ExternalOperationException ex)
            {
                // Handled ahead of the general case so that the operation's error code is printed
                // as well.
                _output.WriteLine($"error {ex.Code}: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other failure prints only its message; the loop continues with the next
                // line.
                _output.WriteLine($"error: {ex.Message}");
            }
        }

        private void PrintOrder(Guid orderId)
        {
            // A snapshot taken now; it does not change if the order does.
            var order = Front.GetOrderById(orderId);
            _output.WriteLine($"order #{order.Number} {order.Status}: sum {order.FullSum}, to pay {order.ResultSum}");
            foreach (var item in order.Items.OfType<IOrderProductItem>())
                _output.WriteLine($"  item {item.Id} {item.Product.Name} [{item.Product.Number}] {item.Amount} x {item.Price} {item.Status}" +
                                  (string.IsNullOrEmpty(item.Comment) ? "" : $" \"{item.Comment}\""));
            foreach (var discount in order.AppliedDiscounts)
                _output.WriteLine($"  discount {discount.Discount.DiscountType.Name}: {discount.DiscountSum} " +
                                  $"({string.Join(", ", discount.DiscountSumByOrderItemId.Select(d => $"{d.Key}: {d.Value}"))})");
            foreach (var payment in order.Payments)
                _output.WriteLine($"  payment {payment.Type.Name}: {payment.Sum}");
            if (order.Client != null)
                _output.WriteLine($"  client {order.Client.Name}");
            // Only these three keys of the plug-in's order data are printed; keys that are absent
            // are skipped.
            foreach (var key in new[] { DranoLiaPlugin.ExternalDataKeyCustomerInfo, DranoLiaPlugin.ExternalDataKeyGiftHoldInfo, DranoLiaPlugin.ExternalDataKeyBonusHoldInfo })
            {
                var value = Front.TryGetOrderExternalDataByKey(order, key);
                if (value != null) _output.WriteLine($"  data {key}: {value}");
            }
        }

        /// <summary>Stops the plug-in as the front does.</summary>
        public void Dispose() => Front.Dispose();
    }
}
