/*
 * Contract for kiosk-side helpers around an order's loyalty hold. It covers reading and writing
 * hold info in the order's external data under a default key, picking bonuses and actions from
 * customer data, cancelling holds, and checking payment types and QR prefixes.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using ObriRel.DranoLia.DTOs.ExternalData;
using GetKiosk.Shared.Models;

namespace ObriRel.DranoLia.Interfaces
{
    public interface IExternalOperationKioskHelper
    {
        ExternalDataHoldInfo? GetHoldInfoFromExternalData(IOrder order, string key = "DranoLiaOffersInfo");
        /// <summary>
        /// Hold info is nullable here, and the default key matches the one used for reading.
        /// </summary>
        void AddHoldInfoExternalData(Guid orderId,
            ExternalDataHoldInfo? holdInfo, string key = "DranoLiaOffersInfo");

        CustomerBonus GetTypeBonusMoney(CustomerResponse customerInfo);

        CustomerAction GetHighestPriorityAction(ICollection<CustomerAction> actions);

        CustomerResponse GetCustomerInfoFromExternalData(Guid orderId);

        /// <summary>
        /// The bonus type defaults to money when it is not given.
        /// </summary>
        bool CancelHold(Guid orderId, ExternalDataHoldInfo holdExternalData, string customerCode, BonusType bonusType = BonusType.Money);

        bool ValidateKioskPaymentType(IPaymentType paymentTypeNM,
            IPaymentType paymentTypeKiosk);

        void CancelHoldAndDeleteOrderExternalData(Guid orderId);

        bool HasValidQrPrefix(string identifier);

        bool CancelHoldBonusesAndGifts(Guid orderId);
    }
}
