/*
 * Branch id and display name, as UDS sends them inside an order's delivery block.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class Branch
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}
