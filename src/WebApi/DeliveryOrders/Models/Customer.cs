/*
 * UDS customer attached to an order: numeric id, display name, uid string and membership tier,
 * mapped by JSON name.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Customer
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("membershipTier")]
        public MembershipTier MembershipTier { get; set; }

    }
}
