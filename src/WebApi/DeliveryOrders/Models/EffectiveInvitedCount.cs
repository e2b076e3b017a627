/*
 * Holds the integer target read from the JSON target field.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class EffectiveInvitedCount
    {
        [JsonProperty("target")]
        public int Target { get; set; }
    }
}
