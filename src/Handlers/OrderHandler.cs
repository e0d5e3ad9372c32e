/*
 * Keeps the bonus holds and gift dishes of a front order in step with the loyalty service. The
 * constructor subscribes to order notifications. Updates to open orders that carry hold info under
 * externalDataKey go through OnOrderChanged to UpdateHoldItemsByCurrentOrder. That method drops
 * gift items that are no longer in the order, cancels the old hold and places a new one.
 * ApplyGiftOffers adds gift products under a selective discount and records the new items in the
 * caller's HoldItem list, while RemoveGiftItems deletes tracked gift items and flags them; both
 * change that list in place and do not store it themselves.
 */
using Get.Component.ExternalOperations.Exeptions;
using ObriRel.DranoLia.DTOs.ExternalData;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Properties;
using GetKiosk.Shared.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using DependencyInjectionContainer = ObriRel.DranoLia.Services.DependencyInjectionContainer;

namespace ObriRel.DranoLia.Handlers
{
    public class OrderHandler : IOrderHandler, IDisposable
    {
        /// <summary>
        /// Key of the order external data that holds the serialized hold info; it filters which
        /// orders trigger updates and names where the pruned info is written back.
        /// </summary>
        private const string externalDataKey = "DranoLiaOffersInfo";
        private const string messageSource = "DranoLia";

        private readonly CompositeDisposable _subscribers;

        private readonly IPluginLogger _logger;
        private readonly IExternalOperationProcessor _externalProcessor;
        private readonly IExternalOperationKioskHelper _externalProcessorHelper;

        public OrderHandler(
            IPluginLogger logger,
            IExternalOperationProcessor externalProcessor,
            IExternalOperationKioskHelper externalProcessorHelper
        )
        {
            _logger = logger;
            _externalProcessor = externalProcessor;
            _externalProcessorHelper = externalProcessorHelper;

            _subscribers = new CompositeDisposable();
            // Only updates of orders that still carry a non-empty hold info entry and are neither
            // closed nor deleted reach OnOrderChanged; the filter reads the external data on every
            // update.
            _subscribers.Add(PluginContext.Notifications.OrderChanged
                .Where(e => e.EventType == EntityEventType.Updated)
                .Select(e => e.Entity)
                .Where(o => !string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(o, externalDataKey)))
                .Where(o => o.Status != OrderStatus.Closed && o.Status != OrderStatus.Deleted)
                .Subscribe(OnOrderChanged)
            );

            // Each order about to be deleted is passed to OrderDeleted.
            _subscribers.Add(PluginContext.Notifications.BeforeDeleteOrder
                .Subscribe(OrderDeleted)
            );
        }

        /// <summary>
        /// Any exception is logged and shown as a front error message rather than thrown, so a
        /// failure here does not propagate into the notification stream.
        /// </summary>
        public void UpdateHoldItemsByCurrentOrder(IOrder order)
        {
            try
            {
                // The pause lets pending order edits settle before the order is read again; together
                // with OnOrderChanged each update waits 1.5 s on the notification thread.
                Thread.Sleep(1000);
                _logger.Info($"Start UpdateHoldItemsByCurrentOrder");

                // The order is read again after the pause to get its current items; if that lookup
                // returns null, the instance passed in is used.
                order = PluginContext.Operations.TryGetOrderById(order.Id) ?? order;

                var orderItems = order.Items.OfType<IOrderProductItem>().ToList();
                var currentItemIds = orderItems.Select(p => p.Id.ToString()).ToHashSet();

                var holdInfo = _externalProcessorHelper.GetHoldInfoFromExternalData(order, externalDataKey);

                if (!holdInfo.IsHold)
                    return;

                // Snapshot of the info before pruning, compared afterwards to detect a change and
                // later deserialized as an independent copy of the old state.
                var holdInfoBefore = JsonConvert.SerializeObject(holdInfo);

                foreach (var hold in holdInfo.HoldItems)
                {
                    if (hold.OfferItemsByProductId == null || hold.OfferItemsByProductId.Count == 0)
                        continue;

                    var productsToRemove = new List<string>();

                    foreach (var kvp in hold.OfferItemsByProductId)
                    {
                        // Drops offer items whose order item is gone, unless RemoveGiftItems
                        // already flagged them IsDeleted. Example: items A and B are held for a
                        // product and the order now has only A; B is removed unless B.IsDeleted is
                        // true.
                        kvp.Value.RemoveAll(item => !currentItemIds.Contains(item.ItemId) && !item.IsDeleted);

                        // Emptied products are collected and removed after the loop, because the
                        // dictionary cannot change while it is enumerated.
                        if (kvp.Value.Count == 0)
                            productsToRemove.Add(kvp.Key);
                    }

                    foreach (var productId in productsToRemove)
                        hold.OfferItemsByProductId.Remove(productId);
                }

                // Holds whose map became empty are dropped; for a hold with a null map the check
                // gives null, not zero, so that hold stays.
                holdInfo.HoldItems.RemoveAll(h => h.OfferItemsByProductId?.Count == 0);

                var holdInfoAfter = JsonConvert.SerializeObject(holdInfo);

                // Nothing is sent to the loyalty service unless pruning changed the info.
                if (holdInfoBefore != holdInfoAfter)
                {
                    _logger.Info($"Current list of hold gifts {holdInfoBefore}");
                    _logger.Info($"Current list of gifts in the order {JsonConvert.SerializeObject(currentItemIds)}");

                    // holdInfo was edited in place, so the cancellation uses this copy rebuilt
                    // from the snapshot to release exactly what was held before.
                    var previousHoldInfo = JsonConvert.DeserializeObject<ExternalDataHoldInfo>(holdInfoBefore);

                    _externalProcessorHelper.CancelHold(order.Id, previousHoldInfo, holdInfo.CustomerCode, BonusType.Bonus);

                    var holdItems = new List<HoldBonusItemRequest>();

                    // Each remaining hold becomes one request line keyed by its offer group, with
                    // its stored amount.
                    foreach (var h in holdInfo.HoldItems)
                    {
                        holdItems.Add(new HoldBonusItemRequest()
                        {
                            AccountRef = h.OfferGroupId,
                            Amount = h.Amount
                        });
                    }

                    HoldResponse response = _externalProcessor.Hold(
                        order.Id,
                        holdInfo.CustomerCode,
                        BonusType.Bonus,
                        DateTime.Now,
                        holdItems);

                    // Hold returns null when the external call fails; like a rejected hold, the
                    // info is then stored as not held, since the old hold is already cancelled.
                    if (response == null || !response.Success)
                    {
                        holdInfo.IsHold = false;
                        _externalProcessorHelper.AddHoldInfoExternalData(order.Id, holdInfo, externalDataKey);
                        _logger.Error($"Error while holding bonuses {response?.ErrorDescription}");
                    }
                    else
                    {
                        holdInfo.IsHold = true;

                        foreach (var hold in holdInfo.HoldItems)
                        {
                            // Each hold takes the new reference the service returned for its offer
                            // group; a hold with no matching response line keeps its previous Ref.
                            var responseHold = response.Items.FirstOrDefault(h => h.AccountRef == hold.OfferGroupId);

                            if (responseHold != null)
                            {
                                hold.Ref = responseHold.Ref;
                            }
                        }
                        // Stored under the same key, so the next update compares against this
                        // state.
                        _externalProcessorHelper.AddHoldInfoExternalData(order.Id, holdInfo, externalDataKey);
                    }
                }

            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(
                         string.Format(Resources.GiftDishesExternalDataError, order.Number),
                          messageSource);

                _logger.Error($"{ex}");
            }
        }

        /// <summary>
        /// Deletes gift items whose product is in offers, but only when a hold tracks that exact
        /// item as not yet deleted. Returns true on success; any failure is logged, shown and
        /// rethrown as ExternalOperationException.
        /// </summary>
        public bool RemoveGiftItems(List<string> offers, IOperationService os, IOrder order, List<HoldItem> holdItems)
        {
            try
            {
                _logger.Info($"Start RemoveGiftItems");

                var credentials = os.GetDefaultCredentials();
                order = PluginContext.Operations.GetOrderById(order.Id);

                var itemsToDelete = order.Items.OfType<IOrderProductItem>()
                    .Where(i => offers.Contains(i.Product.Id.ToString())).ToList();

                foreach (var item in itemsToDelete)
                {
                    var holds = holdItems.Where(i =>
                        i.OfferItemsByProductId.ContainsKey(item.Product.Id.ToString()));

                    foreach (var hold in holds)
                    {
                        // Matching on both the product and the order item ID keeps a dish of the
                        // same product that the hold does not track from being removed.
                        var offerItem = hold.OfferItemsByProductId[item.Product.Id.ToString()]
                                        .FirstOrDefault(i => i.ItemId == item.Id.ToString() && !i.IsDeleted);

                        if (offerItem != null)
                        {
                            DeleteItem(os, order, credentials, item);
                            // The offer item is flagged rather than removed, so
                            // UpdateHoldItemsByCurrentOrder keeps it when pruning.
                            offerItem.IsDeleted = true;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(
                         string.Format(Resources.GiftDishesExternalDataError, order.Number),
                          messageSource);

                _logger.Error($"{ex}");

                throw new ExternalOperationException(
                ExternalOperationErrorCodes.AnotherError,
                "An error occurred while applying discounts");
            }
        }

        /// <summary>
        /// Items still in Added status are deleted directly, while items past Added go through
        /// printed-item deletion.
        /// </summary>
        private void DeleteItem(IOperationService os, IOrder order, ICredentials credentials, IOrderProductItem item)
        {
            if (item.Status == OrderItemStatus.Added)
            {
                _logger.Info($"Deleting unprinted gift item: {item.Product.Name} (ID: {item.Product.Id})");

                order = os.GetOrderById(order.Id);
                os.DeleteOrderItem(order, item, credentials);
            }

            if (item.Status > OrderItemStatus.Added)
            {
                _logger.Info($"Deleting printed gift item: {item.Product.Name} (ID: {item.Product.Id})");

                order = os.GetOrderById(order.Id);

                // Printed items are removed without write-off, using the first removal type whose
                // write-off type is None; First throws if there is none, and the caller's catch
                // turns that into ExternalOperationException.
                os.DeletePrintedOrderItems(
                    "Удаление подарочных блюд", WriteoffOptions.WithoutWriteoff(
                    PluginContext.Operations.GetActiveRemovalTypes().First(rt => rt.WriteoffType ==
                    WriteoffType.None)), order, new IOrderProductItem[] { item },
                    credentials);
            }
        }

        /// <summary>
        /// Adds one unit of each gift product that is on the menu in a single edit session, applies
        /// the configured gift discount to just those items, then records the new item IDs in
        /// holdItems.
        /// </summary>
        public void ApplyGiftOffers(
            List<(string Id, string Comment)> offers,
            IOperationService os, IOrder order, List<HoldItem> holdItems)
        {
            try
            {
                _logger.Info($"Start ApplyGiftOffers");

                // Null or empty offers end the call before any credential or discount lookup.
                if (offers == null || offers.Count == 0)
                {
                    return;
                }

                var credentials = os.GetDefaultCredentials();

                // The gift discount is found by the ID in settings and must be active and not
                // deleted.
                var discountType = PluginContext.Operations.GetDiscountTypes()
                    .FirstOrDefault(x =>
                        x.Id.Equals(Settings.Default.GiftItemDiscountId) &&
                        !x.Deleted &&
                        x.IsActive);

                if (discountType == null)
                {
                    _logger.Error($"Discount type not found or inactive.");
                    PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.PromotionApplyDiscountError, order.Number),
                     messageSource);
                    // This throw is caught by the general catch below, which logs again, adds a
                    // second error message and throws a fresh ExternalOperationException.
                    throw new ExternalOperationException(
                   ExternalOperationErrorCodes.AnotherError,
                   "Discount type not found or inactive.");
                }

                _logger.Info($"Discount type found: " + JsonConvert.SerializeObject(discountType));

                var jsonData = DependencyInjectionContainer.GetService<IJsonDataStorage>();

                jsonData.LoadCurrentMenu();

                var newOrderItems = new List<INewOrderProductItemStub>();

                // With null holdItems the new items are recorded in a local list only, so the
                // caller sees no tracking.
                if (holdItems == null) { holdItems = new List<HoldItem>(); }

                // All additions, the discount and its item selection are queued in this session
                // and applied together by SubmitChanges.
                var session = os.CreateEditSession();

                order = PluginContext.Operations.GetOrderById(order.Id);

                foreach (var offer in offers)
                {
                    if (!jsonData.IsProductInMenu(offer.Id))
                    {
                        _logger.Warn($"Gift product not found for Id {offer}");
                        continue;
                    }

                    // Guid.Parse throws FormatException for a malformed ID, which ends the whole
                    // call through the general catch.
                    var product = PluginContext.Operations.TryGetProductById(Guid.Parse(offer.Id));

                    _logger.Info($"Adding product item: " + product.Name + " " + product.Number);

                    // The product's default size is used when its scale defines one; otherwise the
                    // item is added without a size.
                    var size = product.Scale?.DefaultSize?.Id != null ?
                    os.TryGetProductSizeById(product.Scale.DefaultSize.Id) : null;

                    var newOrderItem = session.AddOrderProductItem(1, product, order,
                        order.Guests.FirstOrDefault(), size, OrderItemCourse.NotBound);

                    session.ChangeOrderItemComment(offer.Comment, order, newOrderItem);

                    newOrderItems.Add(newOrderItem);
                }

                // The discount is added only if the order does not already have it, so repeated
                // calls do not stack it.
                if (order.AppliedDiscounts.FirstOrDefault(i =>
                    i.Discount.DiscountType.Id == discountType.Id) == null)
                {
                    session.AddDiscount(discountType, order);
                }

                // Limits the discount to the new gift items; the stubs become real items only when
                // the session is submitted.
                session.ChangeSelectiveDiscount(order, discountType, newOrderItems, null, null);

                _logger.Info($"Discount {discountType.Name} added to order.");

                // Up to 5 attempts one second apart on lock or modification conflicts; the fifth
                // failure is rethrown, so the caller learns that no gift was added.
                for (int i = 1; i <= 5; i++)
                {
                    try
                    {
                        var result = PluginContext.Operations.SubmitChanges(session, credentials);
                        _logger.Info($"Changes to order {order.Number}[{order.Id}] have been successfully applied.");

                        foreach (var newItem in newOrderItems)
                        {
                            // result.Get maps each stub to the created order item, whose real ID
                            // is needed for tracking.
                            IOrderProductItem orderItem = result.Get(newItem);

                            // Each new item is added as an OfferItem with amount 1 to every hold
                            // that already lists its product; a product that no hold lists is
                            // added to the order but not tracked.
                            var relevantHolds = holdItems.Where(h =>
                                h.OfferItemsByProductId.ContainsKey(orderItem.Product.Id.ToString()));

                            foreach (var hold in relevantHolds)
                            {
                                hold.OfferItemsByProductId[orderItem.Product.Id.ToString()].Add(new OfferItem()
                                {
                                    ItemId = orderItem.Id.ToString(),
                                    Amount = 1
                                });
                            }
                        }
                        break;
                    }
                    catch (EntityAlreadyInUseException ex)
                    {
                        PluginContext.Log.Error($"SubmitChanges failed on attempt {i}. {ex}");
                        if (i == 5)
                        {
                            PluginContext.Log.Error($"SubmitChanges failed after maximum retry count.");
                            throw;
                        }

                        Thread.Sleep(1000);
                    }
                    catch (EntityModifiedException ex)
                    {
                        PluginContext.Log.Error($"SubmitChanges failed on attempt {i}. {ex}");
                        if (i == 5)
                        {
                            PluginContext.Log.Error($"SubmitChanges failed after maximum retry count.");
                            throw;
                        }

                        Thread.Sleep(1000);
                    }
                }
            }
            catch (EntityUsingException ex)
            {
                // EntityUsingException failures get the configuration error message and all other
                // failures get the generic one below; both end as ExternalOperationException.
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.PromotionApplyConfigError, order.Number),
                     messageSource);
                _logger.Error($"Error in {nameof(ApplyGiftOffers)}: {ex}");
                throw new ExternalOperationException(
                    ExternalOperationErrorCodes.AnotherError,
                    "An error occurred while applying discounts");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in {nameof(ApplyGiftOffers)}: {ex}");
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.PromotionApplyErrorLog, order.Number),
                     messageSource);
                throw new ExternalOperationException(
                    ExternalOperationErrorCodes.AnotherError,
                    "An error occurred while applying discounts");
            }
        }

        /// <summary>
        /// Resolves the helper from the container and cancels the order's held bonuses and gifts;
        /// errors are only logged.
        /// </summary>
        public void OrderDeleted((IOrder Order, IUser User, IViewManager ViewManager) tuple)
        {
            try
            {
                var helper = DependencyInjectionContainer.GetService<IExternalOperationKioskHelper>();

                helper.CancelHoldBonusesAndGifts(tuple.Order.Id);
            }
            catch (Exception ex)
            {
                _logger.Error($"{ex}");
            }
        }

        private void OnOrderChanged(IOrder order)
        {
            Thread.Sleep(500);
            UpdateHoldItemsByCurrentOrder(order);
        }

        /// <summary>
        /// Ends both subscriptions, after which no order notifications reach this handler.
        /// </summary>
        public void Dispose() => _subscribers?.Dispose();
    }
}
