/*
 * Newtonsoft.Json maps a customer's tier to and from JSON, binding each property to the lower-case
 * key named in its attribute.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// The customer's tier with its target values.
    /// </summary>
    public class MembershipTier
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("rate")]
        public decimal Rate { get; set; }

        /// <summary>
        /// Filled from the nested "conditions" object, read as the Conditions type.
        /// </summary>
        [JsonProperty("conditions")]
        public Conditions Conditions { get; set; }
    }
}
