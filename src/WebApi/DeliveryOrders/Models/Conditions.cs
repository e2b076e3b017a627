/*
 * Pairs two targets read from JSON: a decimal cash-spent target and an integer invited-count
 * target.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Conditions
    {
        [JsonProperty("totalCashSpent")]
        public TotalCashSpent TotalCashSpent { get; set; }

        [JsonProperty("effectiveInvitedCount")]
        public EffectiveInvitedCount EffectiveInvitedCount { get; set; }
    }
}
