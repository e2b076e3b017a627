using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Тариф доставки.
    /// </summary>
    public class DeliveryCase
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Стоимость доставки.
        /// </summary>
        [JsonProperty("value")]
        public decimal Value { get; set; }
    }
}
