/*
 * Reads the delivery extra of a purchase as an integer.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Extras
    {
        [JsonProperty("delivery")]
        public int Delivery { get; set; }
    }
}
