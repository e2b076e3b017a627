/*
 * Delivery block of a UDS order: receiver contact, user comment, branch, delivery case, type and a
 * plain address string, each mapped by its JSON field name.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Delivery
    {
        [JsonProperty("receiverName")]
        public string ReceiverName { get; set; }

        [JsonProperty("receiverPhone")]
        public string ReceiverPhone { get; set; }

        [JsonProperty("userComment")]
        public string UserComment { get; set; }

        [JsonProperty("branch")]
        public Branch Branch { get; set; }

        [JsonProperty("deliveryCase")]
        public DeliveryCase DeliveryCase { get; set; }

        /// <summary>
        /// Has no converter attribute, so default enum handling applies.
        /// </summary>
        [JsonProperty("type")]
        public UdsDeliveryOrderType Type { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }
}
