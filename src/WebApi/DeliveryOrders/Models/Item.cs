using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Позиция заказа UDS.
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Id of the product in the terminal, as uploaded with the menu.
        /// </summary>
        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("variantName")]
        public string VariantName { get; set; }

        /// <summary>
        /// PIECE, GRAM, MILLILITRE and the rest of the catalogue's measurements.
        /// </summary>
        [JsonProperty("measurement")]
        public string Measurement { get; set; }

        [JsonProperty("qty")]
        public decimal Qty { get; set; }

        /// <summary>
        /// Price of one unit of the measurement.
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}
