/*
 * Contract for order handling: reacting to an order's deletion, given the order, user and view
 * manager, and adding or removing gift items on an order against its hold items.
 */
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using ObriRel.DranoLia.DTOs.ExternalData;

namespace ObriRel.DranoLia.Interfaces
{
    public interface IOrderHandler
    {
        void OrderDeleted((IOrder Order, IUser User, IViewManager ViewManager) tuple);
        void ApplyGiftOffers(List<(string Id, string Comment)> offers, IOperationService os, IOrder order, List<HoldItem> holdItems);
        bool RemoveGiftItems(List<string> offers, IOperationService os, IOrder order, List<HoldItem> holdItems);
    }
}
