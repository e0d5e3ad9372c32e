// Stand-in for the POS front: one in-memory terminal behind PluginContext. It hosts one plug-in, keeps the
// catalogue and orders of its JSON file, applies edit sessions, delivers notifications on its own thread,
// and passes external operations between plug-ins as JSON. It checks no licence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public sealed class InMemoryFront : IOperationService, INotificationService, ILog, IPluginIntegrationService, IDisposable
    {
        private readonly object _sync = new();
        private readonly Catalogue _data;
        private readonly string _dataStorageDirectory;
        private readonly User _cashier = new() { Name = "Cashier" };
        private readonly Dictionary<(int, string, string), Func<string, string>> _externalOperations = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Subject<(IOrder Order, IUser User, IViewManager ViewManager)> _beforeDeleteOrder = new();
        private readonly BlockingCollection<Action> _notifications = new();
        private readonly object _pendingSync = new();
        private int _pending;
        private int _lastItemNumber;
        private int _moduleId;
        private IFrontPlugin _plugin;

        private InMemoryFront(Catalogue data, string dataStorageDirectory)
        {
            _data = data;
            _dataStorageDirectory = dataStorageDirectory;
            new Thread(DeliverNotifications) { IsBackground = true, Name = "Front notifications" }.Start();
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownRequested = reason =>
            {
                ShutdownReason = reason;
                Output.WriteLine($"[shutdown] {reason}");
            };
        }

        /// <summary>Where messages and shutdown requests are printed; log lines go to Log.</summary>
        public TextWriter Output { get; set; } = Console.Out;
        public TextWriter LogOutput { get; set; } = Console.Error;
        /// <summary>The messages shown to the cashier, oldest first.</summary>
        public List<string> Messages { get; } = new();
        /// <summary>Set when the plug-in asked the front to shut it down.</summary>
        public string ShutdownReason { get; private set; }

        public static InMemoryFront Load(string catalogueFile, string dataStorageDirectory)
        {
            var data = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(catalogueFile));
            data.Link();
            Directory.CreateDirectory(dataStorageDirectory);
            return new InMemoryFront(data, dataStorageDirectory);
        }

        /// <summary>Creates the plug-in as the front does; its operations are registered under its licence module id.</summary>
        public T StartPlugin<T>() where T : IFrontPlugin, new()
        {
            _moduleId = typeof(T).GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId ?? 0;
            var plugin = new T();
            _plugin = plugin;
            return plugin;
        }

        public void StopPlugin()
        {
            _plugin?.Dispose();
            _plugin = null;
        }

        /// <summary>Blocks until every notification raised so far, and those its handlers raised, is handled.</summary>
        public void WaitForNotifications()
        {
            lock (_pendingSync)
                while (_pending > 0)
                    Monitor.Wait(_pendingSync);
        }

        /// <summary>The cashier deletes an order: BeforeDeleteOrder is handled first, then the order goes.</summary>
        public void DeleteOrder(Guid orderId)
        {
            var order = GetOrderById(orderId);
            using var handled = new ManualResetEventSlim();
            Post(() =>
            {
                try { _beforeDeleteOrder.OnNext((order, _cashier, null)); }
                finally { handled.Set(); }
            });
            handled.Wait();
            Order snapshot;
            lock (_sync)
            {
                var live = LiveOrder(orderId);
                live.Status = OrderStatus.Deleted;
                _data.Orders.Remove(live);
                snapshot = live.Snapshot();
            }
            Post(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(snapshot, EntityEventType.Removed)));
        }

        private void Post(Action notification)
        {
            lock (_pendingSync) _pending++;
            _notifications.Add(notification);
        }

        private void DeliverNotifications()
        {
            foreach (var notification in _notifications.GetConsumingEnumerable())
            {
                try { notification(); }
                catch (Exception ex) { Error("Notification handler failed", ex); }
                lock (_pendingSync)
                {
                    _pending--;
                    Monitor.PulseAll(_pendingSync);
                }
            }
        }

        public void Dispose()
        {
            StopPlugin();
            _notifications.CompleteAdding();
        }

        // ILog, IPluginIntegrationService, INotificationService

        public void Info(string message) => WriteLog("INFO", message);
        public void Warn(string message) => WriteLog("WARN", message);
        public void Error(string message) => WriteLog("ERROR", message);
        public void Error(string message, Exception exception) => WriteLog("ERROR", $"{message} {exception}");

        private void WriteLog(string level, string message)
        {
            lock (LogOutput) LogOutput.WriteLine($"[log {level}] {message}");
        }

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<(IOrder Order, IUser User, IViewManager ViewManager)> BeforeDeleteOrder => _beforeDeleteOrder;

        // IOperationService: messages and catalogue

        public void AddErrorMessage(string message, string source) => ShowMessage("error", message, source);
        public void AddNotificationMessage(string message, string source) => ShowMessage("notification", message, source);

        private void ShowMessage(string kind, string message, string source)
        {
            lock (Messages)
            {
                Messages.Add(message);
                Output.WriteLine($"[{kind}] {source}: {message}");
            }
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _data.PaymentTypes;
        public IPaymentType TryGetPaymentTypeById(Guid id) => _data.PaymentTypes.FirstOrDefault(p => p.Id == id);
        public IPaymentType GetPaymentTypeById(Guid id) =>
            TryGetPaymentTypeById(id) ?? throw new ArgumentException($"Payment type {id} not found");
        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey;
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _data.DiscountTypes;
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => _data.RemovalTypes;
        public IClient TryGetClientById(Guid id) => _data.Clients.FirstOrDefault(c => c.Id == id);
        public IReadOnlyList<IProduct> GetAllProducts() => _data.Products;
        public IReadOnlyList<IProduct> GetActiveProducts() => _data.Products.Where(p => p.IsActive).ToList();
        public IProduct TryGetProductById(Guid id) => _data.Products.FirstOrDefault(p => p.Id == id);
        public IProductSize TryGetProductSizeById(Guid id) =>
            _data.Products.Select(p => p.Scale?.DefaultSize).FirstOrDefault(s => s?.Id == id);
        public bool IsStopListProductSellingRestricted(IProduct product, IProductSize size) => _data.StopList.Contains(product.Id);
        public ITerminalsGroup GetHostTerminalsGroup() => _data.TerminalsGroups.First(g => g.Id == _data.HostTerminalsGroup);
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => _data.Sections;
        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            _data.Sections.Where(s => s.Products.Contains(product.Id)).ToList();

        // IOperationService: orders

        public IOrder TryGetOrderById(Guid id)
        {
            lock (_sync) return _data.Orders.FirstOrDefault(o => o.Id == id)?.Snapshot();
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new ArgumentException($"Order {id} not found");

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_sync)
                return _data.Orders.FirstOrDefault(o => o.Id == order.Id)?.ExternalData.GetValueOrDefault(key);
        }

        /// <summary>New items are numbered in order, so that a run can name them: ff000000-0000-0000-0000-000000000001, ...</summary>
        private Guid NewItemId() => new($"ff000000-0000-0000-0000-{Interlocked.Increment(ref _lastItemNumber):D12}");

        private Order LiveOrder(Guid id) =>
            _data.Orders.FirstOrDefault(o => o.Id == id) ?? throw new EntityModifiedException($"Order {id} no longer exists");

        public ICredentials GetDefaultCredentials() => _cashier;
        public IEditSession CreateEditSession() => new EditSession(this);

        /// <summary>Applies the session's changes in order, then raises OrderChanged for each order they touched.</summary>
        public IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var edits = (EditSession)session;
            var changed = new List<Order>();
            lock (_sync)
            {
                foreach (var (orderId, change) in edits.Changes)
                    change(LiveOrder(orderId));
                foreach (var orderId in edits.Changes.Select(c => c.OrderId).Distinct())
                    changed.Add(LiveOrder(orderId).Snapshot());
            }
            foreach (var order in changed)
                Post(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated)));
            return edits;
        }

        // IOperationService: external operations

        public IReadOnlyList<(int, string, string)> GetExternalOperations()
        {
            lock (_externalOperations) return _externalOperations.Keys.ToList();
        }

        public void RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<TRequest, TResponse> handler)
        {
            var key = (_moduleId, serviceName, operationName);
            lock (_externalOperations)
                _externalOperations[key] = json => JsonConvert.SerializeObject(handler(JsonConvert.DeserializeObject<TRequest>(json)));
            Info($"External operation {serviceName}.{operationName} registered for module {_moduleId}");
        }

        /// <summary>Hands the request over as JSON, as between two plug-ins; exceptions of the operation pass through.</summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request)
        {
            Func<string, string> operation;
            lock (_externalOperations)
                if (!_externalOperations.TryGetValue((moduleId, serviceName, operationName), out operation))
                    throw new InvalidOperationException(
                        $"No external operation {serviceName}.{operationName} is registered for module {moduleId}");
            return JsonConvert.DeserializeObject<TResponse>(operation(JsonConvert.SerializeObject(request)));
        }

        private sealed class NewItemStub : INewOrderProductItemStub
        {
            public OrderProductItem Created { get; set; }
        }

        private sealed class EditSession : IEditSession, IEditSessionResult
        {
            private readonly InMemoryFront _front;
            public EditSession(InMemoryFront front) => _front = front;
            public List<(Guid OrderId, Action<Order> Change)> Changes { get; } = new();

            private void Add(IOrder order, Action<Order> change) => Changes.Add((order.Id, change));

            private static Guid ItemId(IOrderProductItemStub item) =>
                item is NewItemStub stub ? stub.Created.Id : ((IOrderProductItem)item).Id;

            private static OrderProductItem Item(Order order, IOrderProductItemStub item) =>
                order.Items.FirstOrDefault(i => i.Id == ItemId(item)) ?? throw new EntityModifiedException($"Item {ItemId(item)} is not in order {order.Number}");

            private static void RemoveItem(Order order, OrderProductItem item)
            {
                order.Items.Remove(item);
                foreach (var discount in order.Discounts) discount.SelectedItems.Remove(item.Id);
            }

            public IOrderProductItem Get(INewOrderProductItemStub stub) => ((NewItemStub)stub).Created;

            public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order,
                IOrderGuestItem guest, IProductSize size, int course)
            {
                var stub = new NewItemStub();
                Add(order, o =>
                {
                    stub.Created = new OrderProductItem
                    {
                        Id = _front.NewItemId(), ProductId = product.Id, Product = product, Amount = amount,
                        Price = product.Price, Status = OrderItemStatus.Added
                    };
                    o.Items.Add(stub.Created);
                });
                return stub;
            }

            public void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item) =>
                Add(order, o => Item(o, item).Comment = comment);

            public void DeleteOrderItem(IOrder order, IOrderProductItemStub item) => Add(order, o =>
            {
                var live = Item(o, item);
                if (live.Status != OrderItemStatus.Added)
                    throw new ConstraintViolationException($"Item {live.Id} is printed: delete it with a removal type");
                RemoveItem(o, live);
            });

            public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, params IOrderProductItemStub[] items) =>
                Add(order, o =>
                {
                    foreach (var live in items.Select(i => Item(o, i)).ToList())
                    {
                        RemoveItem(o, live);
                        _front.Info($"Printed item {live.Product.Name} removed from order {o.Number}: {comment} ({options.RemovalType.Name})");
                    }
                });

            public void AddDiscount(IDiscountType discountType, IOrder order) =>
                Add(order, o => o.Discounts.Add(new DiscountItem { Id = Guid.NewGuid(), DiscountType = discountType }));

            public void DeleteDiscount(IDiscountItem discount, IOrder order) =>
                Add(order, o => o.Discounts.RemoveAll(d => d.Id == discount.Id));

            public void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType,
                IEnumerable<IOrderProductItemStub> addedItems, IEnumerable<IOrderProductItemStub> removedItems, string comment) =>
                Add(order, o =>
                {
                    var discount = o.Discounts.FirstOrDefault(d => d.DiscountType.Id == discountType.Id)
                                   ?? throw new ConstraintViolationException($"Discount {discountType.Name} is not in order {o.Number}");
                    foreach (var item in addedItems ?? []) discount.SelectedItems.Add(Item(o, item).Id);
                    foreach (var item in removedItems ?? []) discount.SelectedItems.Remove(ItemId(item));
                });

            public void AddClientToOrder(IOrder order, IClient client) => Add(order, o => o.Client = client);

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) =>
                Add(order, o => o.ExternalData[key] = value);

            public void DeleteOrderExternalData(string key, IOrder order) => Add(order, o => o.ExternalData.Remove(key));

            public void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
                string comment, IPaymentType paymentType, IOrder order) =>
                Add(order, o => o.Payments.Add(new PaymentItem
                {
                    Type = paymentType, Sum = sum, IsProcessed = isProcessed,
                    AdditionalData = additionalData?.CustomData, Comment = comment
                }));
        }
    }
}
