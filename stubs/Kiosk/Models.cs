// Stand-in for the self-service kiosk's libraries (Get.Component.*, GetKiosk.Shared.*): the request, reply
// and data models of the kiosk's loyalty operations and of the loyalty service, with the members the
// plug-in uses, written from those callers.
using System;
using System.Collections.Generic;
using Get.Component.KioskExternalOperations.Enums;
using Get.Component.KioskExternalOperations.Models.Common;
using Get.Component.KioskExternalOperations.Models.Loyalty.DTOs;
using LoyaltyMedia = Get.Component.KioskExternalOperations.Models.Loyalty.Media.Media;

namespace Get.Component.ExternalOperations.Exeptions
{
    /// <summary>An error that the kiosk shows with its code.</summary>
    public class ExternalOperationException : Exception
    {
        public ExternalOperationException(int code, string message) : base(message) => Code = code;
        public int Code { get; }
    }

    public static class ExternalOperationErrorCodes
    {
        public const int AnotherError = 2000;
    }
}

namespace Get.Component.KioskExternalOperations.Attributes
{
    /// <summary>The operation is not offered to the kiosk.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MethodNotImplementedAttribute : Attribute
    {
    }
}

namespace Get.Component.KioskExternalOperations.Enums
{
    public enum ExternalServicePluginType
    {
        Loyalty
    }

    public enum IdentifierType
    {
        Phone,
        Qr
    }

    public enum OfferType
    {
        Product
    }
}

namespace Get.Component.KioskExternalOperations.Models.Common
{
    public class Message
    {
    }

    public class AdditionalInfo
    {
        public Guid OrderId { get; set; }
    }
}

namespace Get.Component.KioskExternalOperations.Models.Common.DTOs
{
    /// <summary>Written into an external payment item's custom data.</summary>
    public class KioskPaymentAdditionalData
    {
        public bool SilentPay { get; set; }
    }
}

namespace Get.Component.KioskExternalOperations.Models.Common.Requests
{
    public class InitializeExternalPluginRequest
    {
        public Version KioskPluginVersion { get; set; }
        public Version MinimalSupportedKioskPluginVersion { get; set; }
        public Guid KioskPaymentTypeId { get; set; }
    }

    public class GetImageRequest
    {
    }
}

namespace Get.Component.KioskExternalOperations.Models.Common.Responses
{
    public class InitializeExternalPluginResponse
    {
        public bool Compatible { get; set; }
        public string ExternalPluginVersion { get; set; }
    }

    public class GetImageResponse
    {
    }
}

namespace Get.Component.KioskExternalOperations.Models.Loyalty.Media
{
    public class Media
    {
    }
}

namespace Get.Component.KioskExternalOperations.Models.Loyalty.DTOs
{
    public class WalletToReturn
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Balance { get; set; }
    }

    public class SpecialOffers
    {
        public string Name { get; set; }
        public Dictionary<string, string> NameTranslations { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public List<OfferGroup> OfferGroups { get; set; }
    }

    public class OfferGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> NameTranslations { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> DescriptionTranslations { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int Order { get; set; }
        public LoyaltyMedia Media { get; set; }
        public List<Offer> Offers { get; set; }
    }

    public class Offer
    {
        public string Id { get; set; }
        public Guid ProductId { get; set; }
        public OfferType Type { get; set; }
        public int Order { get; set; }
        public decimal Price { get; set; }
        public LoyaltyMedia Media { get; set; }
    }

    /// <summary>The products the guest chose in one offer group.</summary>
    public class SelectedOffersGroup
    {
        public string OfferGroupId { get; set; }
        public List<string> Offers { get; set; } = new();
    }

    public class Discount
    {
        public Guid DiscountTypeId { get; set; }
        public string DiscountTypeName { get; set; }
        public decimal DiscountSum { get; set; }
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    public class GiftedProduct
    {
        public Guid ProductId { get; set; }
        public Guid ItemId { get; set; }
        public bool IsSentToKiosk { get; set; }
        public bool IsDeleted { get; set; }
    }
}

namespace Get.Component.KioskExternalOperations.Models.Loyalty.Requests
{
    public class LoyaltyOrderRequest
    {
        public Guid OrderId { get; set; }
    }

    public class LoyaltyCheckGuestRequest : LoyaltyOrderRequest
    {
        public string Identifier { get; set; }
        public IdentifierType IdentifierType { get; set; }
    }

    public class LoyaltyIdentifyGuestRequest : LoyaltyOrderRequest { }
    public class LoyaltyCheckOutRequest : LoyaltyOrderRequest { }
    public class LoyaltyHoldAuthRequest : LoyaltyOrderRequest { }

    public class LoyaltyHoldPaymentRequest : LoyaltyOrderRequest
    {
        /// <summary>In minor units.</summary>
        public long PaymentSum { get; set; }
    }

    public class LoyaltyCancelPaymentRequest : LoyaltyOrderRequest
    {
        public string HoldPaymentResponse { get; set; }
    }

    public class LoyaltyOrderChangedRequest : LoyaltyOrderRequest
    {
        public Guid NewOrderId { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class SelectOffersRequest : LoyaltyOrderRequest
    {
        public List<SelectedOffersGroup> SelectedOffersGroupsGroups { get; set; } = new();
    }

    public class LoyaltyAddCouponRequest : LoyaltyOrderRequest { }
    public class LoyaltyApplyDiscountsAndGiftedProductsRequest : LoyaltyOrderRequest { }
    public class LoyaltyRegisterGuestRequest : LoyaltyOrderRequest { }
    public class LoyaltyRequestCodeRequest : LoyaltyOrderRequest { }
    public class LoyaltyVerifyCodeRequest : LoyaltyOrderRequest { }
}

namespace Get.Component.KioskExternalOperations.Models.Loyalty.Responses
{
    public class LoyaltyResponse
    {
        public List<Message> Messages { get; set; }
    }

    public class LoyaltyCheckGuestResponse : LoyaltyResponse
    {
        public bool AuthRequiresVerification { get; set; }
    }

    public class LoyaltyIdentifyGuestResponse : LoyaltyResponse
    {
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public WalletToReturn WalletToReturn { get; set; }
        public bool PointsEnabled { get; set; }
        public string LockCode { get; set; }
        public bool Verified { get; set; }
        public SpecialOffers SpecialOffers { get; set; }
    }

    public class LoyaltyHoldAuthResponse : LoyaltyResponse
    {
        public Guid PaymentTypeId { get; set; }
        public string ExtPaymentValidate { get; set; }
        public int MaxSum { get; set; }
        public int Points { get; set; }
        public int PointsEquiv { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    /// <summary>A reply that settles a payment: sums in minor units.</summary>
    public class LoyaltyPaymentResponse : LoyaltyResponse
    {
        public string PaymentSystemKey { get; set; }
        public int ApprovedSum { get; set; }
        public string Receipt { get; set; }
        public AdditionalInfo AdditionalInfo { get; set; }
    }

    public class LoyaltyHoldPaymentResponse : LoyaltyPaymentResponse { }
    public class LoyaltyOrderChangedResponse : LoyaltyPaymentResponse { }

    public class LoyaltyCancelPaymentResponse : LoyaltyResponse
    {
        public string Status { get; set; }
        public string TransactionId { get; set; }
    }

    public class SelectOffersResponse
    {
        public List<Discount> Discounts { get; set; }
        public List<GiftedProduct> GiftedProducts { get; set; }
    }

    public class LoyaltyCheckOutResponse : LoyaltyResponse { }
    public class LoyaltyAddCouponResponse : LoyaltyResponse { }
    public class LoyaltyApplyDiscountsAndGiftedProductsResponse : LoyaltyResponse { }
    public class LoyaltyRegisterGuestResponse : LoyaltyResponse { }
    public class LoyaltyRequestCodeResponse : LoyaltyResponse { }
    public class LoyaltyVerifyCodeResponse : LoyaltyResponse { }
}

namespace GetKiosk.Shared.Models
{
    public enum BonusType
    {
        Money,
        Bonus,
        Gift,
        Ware
    }

    public class CustomerRequest
    {
        public CustomerRequest(Guid orderId, string identifier)
        {
            OrderId = orderId;
            Identifier = identifier;
        }

        public Guid OrderId { get; }
        public string Identifier { get; }
    }

    public class LoyaltyServiceResponse
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string UserMessage { get; set; }
    }

    public class CustomerResponse : LoyaltyServiceResponse
    {
        public string Code { get; set; }
        public string FirstName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public List<CustomerBonus> Bonuses { get; set; } = new();
        public List<CustomerAction> Actions { get; set; } = new();
    }

    /// <summary>One account of the guest: Oid is the account's reference in holds.</summary>
    public class CustomerBonus
    {
        public string Oid { get; set; }
        public decimal? Value { get; set; }
        /// <summary>The part of an order's sum that this account may pay, 1 being all.</summary>
        public decimal? PercentLimit { get; set; }
        public BonusClass BonusClass { get; set; }
    }

    public class BonusClass
    {
        public string ClassId { get; set; }
        public string Code { get; set; }
        /// <summary>Money or Ware.</summary>
        public string Type { get; set; }
        /// <summary>Article numbers of the gifts a Ware account gives.</summary>
        public List<string> Wares { get; set; }
    }

    public class CustomerAction
    {
        public string Ref { get; set; }
        public int Priority { get; set; }
    }

    public class BonusOperationRequest<TItem>
    {
        public BonusOperationRequest(Guid orderId, string code, BonusType bonusType, DateTime time)
        {
            OrderId = orderId;
            Code = code;
            BonusType = bonusType;
            Time = time;
        }

        public Guid OrderId { get; }
        public string Code { get; }
        public BonusType BonusType { get; }
        public DateTime Time { get; }
        public List<TItem> Items { get; set; } = new();
    }

    public class HoldBonusItemRequest
    {
        public string AccountRef { get; set; }
        public decimal Amount { get; set; }
    }

    public class HoldRequest : BonusOperationRequest<HoldBonusItemRequest>
    {
        public HoldRequest(Guid orderId, string code, BonusType bonusType, DateTime time) : base(orderId, code, bonusType, time) { }
    }

    public class HoldBonusItemResponse
    {
        public string AccountRef { get; set; }
        public string Ref { get; set; }
        public decimal? Amount { get; set; }
    }

    public class HoldResponse : LoyaltyServiceResponse
    {
        public string DetailInfo { get; set; }
        /// <summary>The front's payment type for bonus payments.</summary>
        public Guid PaymentTypeId { get; set; }
        public List<HoldBonusItemResponse> Items { get; set; } = new();
    }

    public class CancelHoldBonusItemRequest
    {
        public string Ref { get; set; }
        public string AccountRef { get; set; }
    }

    public class CancelHoldRequest : BonusOperationRequest<CancelHoldBonusItemRequest>
    {
        public CancelHoldRequest(Guid orderId, string code, BonusType bonusType, DateTime time) : base(orderId, code, bonusType, time) { }
    }

    public class CancelHoldResponse : LoyaltyServiceResponse
    {
    }
}
