/*
 * Newtonsoft.Json maps each class here to and from camelCase JSON through its JsonProperty names.
 * ClientInfo is one root: it holds the User, the code and the Purchase. User holds a Participant,
 * which holds a MembershipTier with its Conditions, and Purchase holds Extras. CompanySettings is
 * a second root whose LoyaltyProgramSettings lists MembershipTier objects as well. Fields typed
 * object take any JSON value without a type check, nullable fields keep a JSON null as null, and
 * non-nullable numbers default to zero when the property is absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models
{
    public class Conditions
    {
        /// <summary>
        /// Typed as object, so any JSON value is accepted here and a reader must check its runtime
        /// type before using it.
        /// </summary>
        [JsonProperty("effectiveInvitedCount")]
        public object EffectiveInvitedCount { get; set; }

        [JsonProperty("totalCashSpent")]
        public object TotalCashSpent { get; set; }
    }

    public class Extras
    {
        [JsonProperty("delivery")]
        public int Delivery { get; set; }
    }

    public class LoyaltyProgramSettings
    {
        [JsonProperty("membershipTiers")]
        public List<MembershipTier> MembershipTiers { get; set; }

        /// <summary>
        /// Like the other object-typed settings below, this keeps the raw deserialized value with
        /// no fixed shape.
        /// </summary>
        [JsonProperty("deferPointsForDays")]
        public object DeferPointsForDays { get; set; }

        /// <summary>
        /// Stays null when the property is absent from the JSON.
        /// </summary>
        [JsonProperty("referralCashbackRates")]
        public List<decimal> ReferralCashbackRates { get; set; }

        [JsonProperty("baseMembershipTier")]
        public MembershipTier BaseMembershipTier { get; set; }

        [JsonProperty("receiptLimit")]
        public object ReceiptLimit { get; set; }

        [JsonProperty("cashierAward")]
        public object CashierAward { get; set; }

        [JsonProperty("referralReward")]
        public object ReferralReward { get; set; }

        /// <summary>
        /// Non-nullable, so an absent property deserializes to 0, unlike the nullable value on
        /// MembershipTier.
        /// </summary>
        [JsonProperty("maxScoresDiscount")]
        public decimal MaxScoresDiscount { get; set; }
    }

    public class MembershipTier
    {
        [JsonProperty("conditions")]
        public Conditions Conditions { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("rate")]
        public decimal Rate { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        /// <summary>
        /// Nullable, so a missing or null tier value stays null and can be told apart from an
        /// explicit 0.
        /// </summary>
        [JsonProperty("maxScoresDiscount")]
        public decimal? MaxScoresDiscount { get; set; }
    }

    public class Participant
    {
        /// <summary>
        /// Nullable, so a participant with no inviter keeps null here rather than 0.
        /// </summary>
        [JsonProperty("inviterId")]
        public ulong? InviterId { get; set; }

        [JsonProperty("discountRate")]
        public decimal DiscountRate { get; set; }

        [JsonProperty("cashbackRate")]
        public decimal CashbackRate { get; set; }

        [JsonProperty("dateCreated")]
        public System.DateTime? DateCreated { get; set; }

        [JsonProperty("points")]
        public decimal Points { get; set; }

        /// <summary>
        /// Nullable, so a null or absent id gives null instead of 0.
        /// </summary>
        [JsonProperty("id")]
        public ulong? Id { get; set; }

        [JsonProperty("lastTransactionTime")]
        public System.DateTime? LastTransactionTime { get; set; }

        [JsonProperty("membershipTier")]
        public MembershipTier MembershipTier { get; set; }
    }

    public class ClientInfo
    {
        [JsonProperty("user")]
        public User User { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("purchase")]
        public Purchase Purchase { get; set; }
    }

    public class CompanySettings
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("promoCode")]
        public string PromoCode { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes DiscountPolicy as the member name in text rather
        /// than as its number.
        /// </summary>
        [JsonProperty("baseDiscountPolicy")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DiscountPolicy BaseDiscountPolicy { get; set; }

        [JsonProperty("purchaseByPhone")]
        public bool PurchaseByPhone { get; set; }

        [JsonProperty("writeInvoice")]
        public bool WriteInvoice { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("loyaltyProgramSettings")]
        public LoyaltyProgramSettings LoyaltyProgramSettings { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }
    }

    public class Purchase
    {
        /// <summary>
        /// Every amount in Purchase is a non-nullable decimal, so an absent field reads as 0.
        /// </summary>
        [JsonProperty("maxPoints")]
        public decimal MaxPoints { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("skipLoyaltyTotal")]
        public decimal SkipLoyaltyTotal { get; set; }

        [JsonProperty("discountAmount")]
        public decimal DiscountAmount { get; set; }

        [JsonProperty("discountPercent")]
        public decimal DiscountPercent { get; set; }

        [JsonProperty("points")]
        public decimal Points { get; set; }

        [JsonProperty("pointsPercent")]
        public decimal PointsPercent { get; set; }

        [JsonProperty("netDiscount")]
        public decimal NetDiscount { get; set; }

        [JsonProperty("netDiscountPercent")]
        public decimal NetDiscountPercent { get; set; }

        [JsonProperty("cash")]
        public decimal Cash { get; set; }

        [JsonProperty("cashTotal")]
        public decimal CashTotal { get; set; }

        [JsonProperty("cashBack")]
        public decimal CashBack { get; set; }

        [JsonProperty("extras")]
        public Extras Extras { get; set; }
    }

    public class User
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("gender")]
        public string Gender { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        /// <summary>
        /// Kept as the raw string, with no date parsing.
        /// </summary>
        [JsonProperty("birthDate")]
        public string BirthDate { get; set; }

        [JsonProperty("channelName")]
        public string ChannelName { get; set; }

        /// <summary>
        /// Elements keep whatever JSON shape they arrive in.
        /// </summary>
        [JsonProperty("tags")]
        public List<object> Tags { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("avatar")]
        public string Avatar { get; set; }

        [JsonProperty("participant")]
        public Participant Participant { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}
