/*
 * Contract for external loyalty calls made per order: customer lookup by identifier, and holding
 * or cancelling bonuses with a code, bonus type, time and item list.
 */
using System;
using System.Collections.Generic;
using GetKiosk.Shared.Models;

namespace ObriRel.DranoLia.Interfaces
{
    public interface IExternalOperationProcessor
    {
        CustomerResponse GetCustomer(Guid orderId, string identifier);

        HoldResponse Hold(Guid orderId, string code, BonusType bonusType, DateTime time,
            List<HoldBonusItemRequest> item);

        CancelHoldResponse CancelHold(Guid orderId, string code, BonusType bonusType,
            DateTime time, List<CancelHoldBonusItemRequest> item);
    }
}
