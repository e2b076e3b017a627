/*
 * Money and points figures of a UDS order's purchase. All amounts are decimals, so fractional
 * values avoid binary floating-point rounding. Extras holds the delivery extra.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Purchase
    {
        /// <summary>
        /// Any field missing from JSON leaves its decimal at 0, so a zero here cannot be told apart
        /// from an absent value.
        /// </summary>
        [JsonProperty("maxPoints")]
        public decimal MaxPoints { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("skipLoyaltyTotal")]
        public decimal SkipLoyaltyTotal { get; set; }

        [JsonProperty("unredeemableTotal")]
        public decimal UnredeemableTotal { get; set; }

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

        [JsonProperty("certificatePoints")]
        public decimal CertificatePoints { get; set; }

        [JsonProperty("cash")]
        public decimal Cash { get; set; }

        [JsonProperty("cashTotal")]
        public decimal CashTotal { get; set; }

        [JsonProperty("cashBack")]
        public decimal CashBack { get; set; }

        /// <summary>
        /// Null when the JSON has no extras object.
        /// </summary>
        [JsonProperty("extras")]
        public Extras Extras { get; set; }

        [JsonProperty("maxScoresDiscount")]
        public decimal MaxScoresDiscount { get; set; }
    }
}
