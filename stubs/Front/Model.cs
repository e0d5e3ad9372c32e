// Stand-in for the POS front: the catalogue and order data of InMemoryFront, loaded from its JSON file.
// Orders do their own bookkeeping: sums, discounts by item, payments and external data.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.InMemory
{
    public sealed class Catalogue
    {
        public Guid HostTerminalsGroup { get; set; }
        public List<TerminalsGroup> TerminalsGroups { get; set; } = new();
        public List<RestaurantSection> Sections { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<Guid> StopList { get; set; } = new();
        public List<DiscountType> DiscountTypes { get; set; } = new();
        public List<PaymentType> PaymentTypes { get; set; } = new();
        public List<RemovalType> RemovalTypes { get; set; } = new();
        public List<Client> Clients { get; set; } = new();
        public List<Order> Orders { get; set; } = new();

        /// <summary>Turns the ids the file gives into the objects they name.</summary>
        internal void Link()
        {
            foreach (var section in Sections)
                section.TerminalsGroup = TerminalsGroups.First(g => g.Id == section.TerminalsGroupId);
            foreach (var item in Orders.SelectMany(o => o.Items))
                item.Product = Products.First(p => p.Id == item.ProductId);
        }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        [JsonProperty("terminalsGroup")] public Guid TerminalsGroupId { get; set; }
        /// <summary>The products in this section's menu.</summary>
        public List<Guid> Products { get; set; } = new();
        [JsonIgnore] public ITerminalsGroup TerminalsGroup { get; set; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        [JsonProperty("active")] public bool IsActive { get; set; } = true;
        public ProductScale Scale { get; set; }
        IProductScale IProduct.Scale => Scale;
    }

    public sealed class ProductScale : IProductScale
    {
        public ProductSize DefaultSize { get; set; }
        IProductSize IProductScale.DefaultSize => DefaultSize;
    }

    public sealed class ProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Percent { get; set; }
        [JsonProperty("active")] public bool IsActive { get; set; } = true;
        public bool Deleted { get; set; }
        [JsonProperty("selective")] public bool CanApplySelectively { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        [JsonProperty("combinable")] public bool IsCombinable { get; set; }
        public bool PrintCheque { get; set; }
        public bool FiscalizeAsDiscount { get; set; }
        public bool ProcessAsDiscount { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public sealed class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class User : IUser, ICredentials
    {
        public string Name { get; set; }
    }

    public sealed class OrderGuest : IOrderGuestItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        [JsonProperty("product")] public Guid ProductId { get; set; }
        [JsonIgnore] public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public OrderItemStatus Status { get; set; }
        public string Comment { get; set; }
        public decimal Sum => Price * Amount;

        internal OrderProductItem Copy() => (OrderProductItem)MemberwiseClone();
    }

    public sealed class DiscountItem : IDiscountItem
    {
        public Guid Id { get; set; }
        public IDiscountType DiscountType { get; set; }
        /// <summary>The items a selective discount covers; a discount that is not selective covers all.</summary>
        public HashSet<Guid> SelectedItems { get; set; } = new();

        internal DiscountItem Copy() => new() { Id = Id, DiscountType = DiscountType, SelectedItems = new(SelectedItems) };
    }

    public sealed class AppliedDiscount : IAppliedDiscountItem
    {
        public IDiscountItem Discount { get; set; }
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public string AdditionalData { get; set; }
        public string Comment { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<OrderGuest> Guests { get; set; } = new();
        public List<OrderProductItem> Items { get; set; } = new();
        [JsonIgnore] public List<DiscountItem> Discounts { get; set; } = new();
        [JsonIgnore] public List<PaymentItem> Payments { get; set; } = new();
        [JsonIgnore] public IClient Client { get; set; }
        /// <summary>Kept on the live order only; snapshots read it through the front.</summary>
        [JsonIgnore] public Dictionary<string, string> ExternalData { get; set; } = new();

        IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

        public decimal FullSum => Items.Sum(i => i.Sum);

        /// <summary>Each discount takes its percent of the items it covers.</summary>
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Discounts.Select(d =>
        {
            var byItem = Items
                .Where(i => !d.DiscountType.CanApplySelectively || d.SelectedItems.Contains(i.Id))
                .ToDictionary(i => i.Id, i => Math.Round(i.Sum * d.DiscountType.Percent / 100m, 2));
            return (IAppliedDiscountItem)new AppliedDiscount
            {
                Discount = d,
                DiscountSum = byItem.Values.Sum(),
                DiscountSumByOrderItemId = byItem
            };
        }).ToList();

        public decimal ResultSum => Math.Max(0, FullSum - AppliedDiscounts.Sum(d => d.DiscountSum));

        /// <summary>A copy that later changes of this order do not reach.</summary>
        internal Order Snapshot() => new()
        {
            Id = Id,
            Number = Number,
            Status = Status,
            Guests = new(Guests),
            Items = Items.Select(i => i.Copy()).ToList(),
            Discounts = Discounts.Select(d => d.Copy()).ToList(),
            Payments = new(Payments),
            Client = Client
        };
    }
}
