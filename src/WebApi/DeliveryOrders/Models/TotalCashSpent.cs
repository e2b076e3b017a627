/*
 * Holds the decimal target read from the JSON target field.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class TotalCashSpent
    {
        [JsonProperty("target")]
        public decimal Target { get; set; }
    }
}
