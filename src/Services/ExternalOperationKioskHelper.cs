/*
 * Manages per-order loyalty state kept as JSON in order external data: customer info, gift holds
 * and bonus (money) holds. It cancels holds through IExternalOperationProcessor, removes gift
 * items and the gift discount from an order, checks payment type compatibility, and filters QR
 * identifiers by configured prefixes. CancelHoldAndDeleteOrderExternalData ties these together. It
 * cancels the gift hold and then the money hold. Only when both succeed does it queue item,
 * discount and external-data deletions into one edit session and submit that session with retries.
 * Writes and submissions use default credentials captured when the helper is created.
 */
using ObriRel.DranoLia.DTOs.ExternalData;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Properties;
using GetKiosk.Shared.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Get.Component.ExternalOperations.Exeptions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace ObriRel.DranoLia.Services
{
    public class ExternalOperationKioskHelper : IExternalOperationKioskHelper
    {
        /// <summary>
        /// The same code is used for all three failures in GetCustomerInfoFromExternalData: order
        /// not found, no customer data, and data that does not deserialize.
        /// </summary>
        private const short ExternalOrderCannotGetByIdCode = 2041;

        /// <summary>
        /// Evaluated once per helper instance, so every later write uses the credentials that were
        /// the default at construction.
        /// </summary>
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials = PluginContext.Operations.GetDefaultCredentials();

        /// <summary>
        /// Only queues deletions into the caller's edit session and submits nothing, so the caller
        /// must submit. Errors are shown and logged, not rethrown, and any deletions queued before
        /// the failure stay in the session.
        /// </summary>
        public void RemoveGiftItemsAndDiscount(IOrder order, ExternalDataHoldInfo holdExternalData, IEditSession editSession)
        {
            try
            {
                PluginContext.Log.Info("Start RemoveGiftItemsAndDiscount");

                // The gift discount is identified solely by the configured GiftItemDiscountId.
                var discountToDelete = order.Discounts.FirstOrDefault(i => i.DiscountType.Id == Properties.Settings.Default.GiftItemDiscountId);

                if (discountToDelete != null)
                {
                    PluginContext.Log.Info($"Deleting discount (ID: {discountToDelete.DiscountType?.Id}, Name: {discountToDelete.DiscountType?.Name})");
                    // The order is reloaded before the delete is queued, and the reloaded instance
                    // is also used for the item lookups below.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    editSession.DeleteDiscount(discountToDelete, order);
                }

                // Flattens every offer item list of every hold entry into one sequence.
                var itemsToDelete = holdExternalData.HoldItems
                    .SelectMany(h => h.OfferItemsByProductId.Values)
                    .SelectMany(v => v);

                foreach (var item in itemsToDelete)
                {
                    // Matches by comparing the order item Guid, as a string, to the stored ItemId.
                    // Hold entries already flagged IsDeleted never match and so are skipped.
                    var orderItem = order.Items.OfType<IOrderProductItem>()
                        .FirstOrDefault(i => i.Id.ToString() == item.ItemId && !item.IsDeleted);

                    if (orderItem != null)
                    {
                        DeleteItem(order, orderItem, editSession);
                        PluginContext.Log.Info($"The position {orderItem.Product.Name}[{orderItem.Product.Id}] has been successfully deleted.");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.GiftDishesRemoveError, order.Number),
                    "DranoLia"
                );
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// When the key is absent or empty, returns a fresh instance with an empty HoldItems list
        /// rather than null, so callers can read IsHold and HoldItems directly.
        /// </summary>
        public ExternalDataHoldInfo GetHoldInfoFromExternalData(
            IOrder order, string key = DranoLiaPlugin.ExternalDataKeyGiftHoldInfo)
        {
            
            var externalDataInternal = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
            
            if (!string.IsNullOrEmpty(externalDataInternal))
            {
                return JsonConvert.DeserializeObject<ExternalDataHoldInfo>(externalDataInternal);
            }
            
            return new ExternalDataHoldInfo { HoldItems = new List<HoldItem>() };
        }

        public void AddHoldInfoExternalData(Guid orderId, ExternalDataHoldInfo holdInfo, string key = DranoLiaPlugin.ExternalDataKeyGiftHoldInfo)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);

            // The whole hold info object is serialized to JSON and stored under the given key,
            // which defaults to the gift-hold key.
            PluginContext.Operations.AddOrderExternalData(key, JsonConvert.SerializeObject(holdInfo), false, order, _credentials);
        }

        /// <summary>
        /// Returns true when there is no active hold, so a missing hold never blocks cleanup. Gift
        /// hold entries are sent for cancellation only with at least one offer item; money entries,
        /// which have no offer items, always.
        /// </summary>
        public bool CancelHold(Guid orderId, ExternalDataHoldInfo holdExternalData,
            string customerCode, BonusType bonusType = BonusType.Gift)
        {
            // A null object or one with IsHold false skips the external call entirely and falls
            // through to return true.
            if (holdExternalData?.IsHold == true)
            {
                PluginContext.Log.Info("Start cancel hold");

                var items = new List<CancelHoldBonusItemRequest>();
                var holdItems = holdExternalData.HoldItems.Where(i => i.OfferItemsByProductId == null || i.OfferItemsByProductId.Count > 0);
                foreach (var offerItem in holdItems)
                {
                    items.Add(new CancelHoldBonusItemRequest
                    {
                        Ref = offerItem.Ref,
                        AccountRef = offerItem.OfferGroupId,
                    });
                }

                PluginContext.Log.Info($"Cancel hold list: {JsonConvert.SerializeObject(items)}");

                var processor = DependencyInjectionContainer.GetService<IExternalOperationProcessor>();
                // Uses local time, and the same customer code and bonus type are passed for every
                // item in the request.
                var result = processor.CancelHold(orderId, customerCode, bonusType, DateTime.Now, items);

                // Fails on a null result, on Success being false, or on a successful result whose
                // ErrorDescription lacks the quoted text. A successful result with no description,
                // or with a description containing that text, counts as success.
                if (result == null || !result.Success || result.ErrorDescription != null && !result.ErrorDescription.Contains("бонусы не были предварительно захолдированы"))
                {
                    PluginContext.Log.Error($"Failed to return hold bonuses. {result?.ErrorCode} - {result?.UserMessage}");
                    return false;
                }

                PluginContext.Log.Info("Return of hold bonuses successful");
            }

            return true;
        }

        public CustomerBonus GetTypeBonusMoney(CustomerResponse customerInfo)
        {
            // Picks the first bonus whose class type string equals the enum name "Money", or null
            // if there is none.
            return customerInfo.Bonuses
                .FirstOrDefault(i => i.BonusClass.Type == BonusType.Money.ToString());
        }

        public CustomerAction GetHighestPriorityAction(ICollection<CustomerAction> actions)
        {
            if (actions == null || actions.Count == 0)
            {
                return null;
            }

            // Ascending order means the lowest Priority value wins; for example, actions with
            // priorities 3, 1 and 2 yield the one with 1. OrderBy is stable, so on ties the
            // earliest in the collection wins.
            return actions
                .OrderBy(a => a.Priority)
                .FirstOrDefault();
        }

        public CustomerResponse GetCustomerInfoFromExternalData(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId) ??
                        throw new ExternalOperationException(ExternalOrderCannotGetByIdCode,$"Cannot get order by id: {orderId}");

            // Customer info must have been stored earlier under the customer-info key; otherwise
            // the next check throws.
            string jsonCustomerInfo = PluginContext.Operations.TryGetOrderExternalDataByKey(order, DranoLiaPlugin.ExternalDataKeyCustomerInfo);

            if (string.IsNullOrEmpty(jsonCustomerInfo))
            {
                throw new ExternalOperationException(ExternalOrderCannotGetByIdCode, $"Order not contains identify external data!");
            }

            // Deserializing the JSON text "null" gives null, which is turned into an exception
            // here instead of being returned.
            return JsonConvert.DeserializeObject<CustomerResponse>(jsonCustomerInfo) ?? 
                   throw new ExternalOperationException(ExternalOrderCannotGetByIdCode, $"Cannot deserialize order external data to type {nameof(CustomerResponse)}");
        }

        public bool ValidateKioskPaymentType(IPaymentType paymentTypeNM, IPaymentType paymentTypeKiosk)
        {
            // A missing kiosk payment type is logged as an error but still reported as valid.
            if (paymentTypeKiosk == null)
            {
                PluginContext.Log.Error("Kiosk payment type not found");
                return true;
            }

            // Both types must be combinable. In addition, either their PrintCheque flags must
            // match or at least one discount flag must be set on either side. For example, with NM
            // printing a cheque, the kiosk type not printing one, and no discount flags set, the
            // result is invalid.
            bool isPaymentTypeValid = paymentTypeNM.IsCombinable &&
                                      paymentTypeKiosk.IsCombinable &&
                                      (paymentTypeNM.PrintCheque == paymentTypeKiosk.PrintCheque ||
                                       paymentTypeNM.FiscalizeAsDiscount || paymentTypeKiosk.ProcessAsDiscount ||
                                       paymentTypeKiosk.FiscalizeAsDiscount || paymentTypeNM.ProcessAsDiscount);
            // Ignoring reference loops lets these payment type object graphs be serialized for the
            // log instead of throwing.
            if (Properties.Settings.Default.FullLogging) 
            {
                PluginContext.Log.Info("Payment Type Kiosk " +
                                       JsonConvert.SerializeObject(paymentTypeKiosk,
                                           new JsonSerializerSettings
                                           {
                                               ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                           }));
                PluginContext.Log.Info("Payment Type NM " +
                                       JsonConvert.SerializeObject(paymentTypeNM,
                                           new JsonSerializerSettings
                                           {
                                               ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                           }));
            }

            if (isPaymentTypeValid)
            {
                PluginContext.Log.Info("The payment type NM is valid");
                return true;
            }

            PluginContext.Log.Error("Payment with bonuses is unavailable at the kiosk.");
            return false;
        }

        public void CancelHoldAndDeleteOrderExternalData(Guid orderId)
        {
            try
            {
                // Holds are cancelled first; if either cancellation fails, items and external data
                // are left untouched.
                if (!CancelHoldBonusesAndGifts(orderId)) return;

                var order = PluginContext.Operations.GetOrderById(orderId);

                // Only the gift-hold data drives item removal; money holds have no items in the
                // order to delete.
                var holdExternalData = GetHoldInfoFromExternalData(order);

                var editSession = PluginContext.Operations.CreateEditSession();
                RemoveGiftItemsAndDiscount(order, holdExternalData, editSession);
                // Only the customer and gift-hold keys are removed; the bonus-hold key stays on
                // the order.
                editSession.DeleteOrderExternalData(DranoLiaPlugin.ExternalDataKeyCustomerInfo, order);
                editSession.DeleteOrderExternalData(DranoLiaPlugin.ExternalDataKeyGiftHoldInfo, order);

                const int maxRetry = 5;

                // Up to five submit attempts, retrying only on EntityAlreadyInUseException with a
                // one-second pause between them. Any other exception goes to the outer catch.
                // After the fifth failure the queued changes are only logged, not applied.
                for (int i = 1; i <= maxRetry; i++)
                {
                    try
                    {
                        PluginContext.Operations.SubmitChanges(editSession, _credentials);
                        PluginContext.Log.Info("Canceled hold and cleared ExternalData");
                        break;
                    }
                    catch (EntityAlreadyInUseException ex)
                    {
                        PluginContext.Log.Error($"SubmitChanges failed on attempt {i}. {ex}");
                        if (i == maxRetry)
                        {
                            PluginContext.Log.Error("SubmitChanges failed after maximum retry count.");
                            break;
                        }

                        // Blocks the calling thread during the pause.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        public bool CancelHoldBonusesAndGifts(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            // A key that is not present yields info with an empty list, so the matching CancelHold
            // call returns true without any request.
            var holdGiftsExternalData = GetHoldInfoFromExternalData(order, DranoLiaPlugin.ExternalDataKeyGiftHoldInfo);
            var holdBonusExternalData = GetHoldInfoFromExternalData(order, DranoLiaPlugin.ExternalDataKeyBonusHoldInfo);
            // The gift hold is cancelled first; if it fails, the money hold is not attempted.
            if (!CancelHold(orderId, holdGiftsExternalData, holdGiftsExternalData.CustomerCode))
            {
                return false;
            }
            if (!CancelHold(orderId, holdBonusExternalData, holdBonusExternalData.CustomerCode, BonusType.Money))
            {
                return false; 
            }

            return true;
        }


        public bool HasValidQrPrefix(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return false;
            // ValidQrPrefix is a semicolon-separated list, with entries trimmed and blanks
            // dropped. For example, "AB; cd ;" gives AB and cd, and "CD123" then matches because
            // the comparison ignores case. If no prefixes remain, every identifier is rejected.
            var valid = Properties.Settings.Default.ValidQrPrefix
                .Split(';')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();

            foreach (var prefix in valid)
            {
                if (identifier.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        private void DeleteItem(IOrder order, IOrderProductItem item, IEditSession editSession)
        {
            if (item == null)
            {
                return;
            }

            // Items still in Added status have not been printed and are deleted directly.
            if (item.Status == OrderItemStatus.Added)
            {
                PluginContext.Log.Info($"Deleting unprinted gift item: {item.Product.Name} (ID: {item.Product.Id})");
                order = PluginContext.Operations.GetOrderById(order.Id);
                editSession.DeleteOrderItem(order, item);
            }

            // Statuses after Added are handled as printed items: they are deleted with a fixed
            // removal comment and the first active removal type whose write-off type is None. If
            // no such type exists, First throws and the caller's catch reports the error.
            if (item.Status > OrderItemStatus.Added)
            {
                PluginContext.Log.Info($"Deleting printed gift item: {item.Product.Name} (ID: {item.Product.Id})");
                order = PluginContext.Operations.GetOrderById(order.Id);
                editSession.DeletePrintedOrderItems("Удаление подарочных блюд",
                    WriteoffOptions.WithoutWriteoff(PluginContext.Operations.GetActiveRemovalTypes().Where(rt => rt.WriteoffType == WriteoffType.None).First()),
                    order, item);
            }
        }
    }
}
