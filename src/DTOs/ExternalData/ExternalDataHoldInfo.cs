/*
 * Data shapes for hold info kept with an order: a hold flag, the customer code and a list of held
 * items. Each held item groups its offer items by product id.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;

namespace ObriRel.DranoLia.DTOs.ExternalData
{
    public class OfferItem
    {
        public string ItemId { get; set; }
        /// <summary>
        /// Both flags start false, so a newly built offer item counts as neither sent to the kiosk
        /// nor deleted.
        /// </summary>
        public bool IsSentToKiosk { get; set; } = false;
        public bool IsDeleted { get; set; } = false;
        public decimal Amount { get; set; }
    }

    
    public class ExternalDataHoldInfo
    {
        public List<HoldItem> HoldItems { get; set; }
        public bool IsHold { get; set; }
        public string CustomerCode { get; set; }
    }

    public class HoldItem
    {
        public Dictionary<string, List<OfferItem>> OfferItemsByProductId { get; set; }
        public string OfferGroupId { get; set; }
        public string Ref { get; set; }
        public decimal Amount { get; set; }
    }
}
