/*
 * An order's payment method: a UdsPaymentMethodType value plus a display name.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public class PaymentMethod
    {
        [JsonProperty("type")]
        public UdsPaymentMethodType Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
