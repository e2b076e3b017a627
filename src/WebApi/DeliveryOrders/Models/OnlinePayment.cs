/*
 * Newtonsoft.Json maps whether the order's online payment has completed to and from the
 * "completed" flag.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Онлайн-оплата заказа.
    /// </summary>
    public class OnlinePayment
    {
        [JsonProperty("completed")]
        public bool Completed { get; set; }
    }
}
