/*
 * Item payload: stores the description, price, measurement, quantity limits and stock, and fixes
 * ProductType to ITEM.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    public class SingleProductData : BaseProductData
    {
        public SingleProductData(string description, decimal price, Measurement measurement, decimal? minQuantity, decimal? increment, int? remainAmount)
        {
            Description = description;
            Price = price;
            ProductType = ProductType.ITEM;
            Measurement = measurement;

            MinQuantity = minQuantity;
            Increment = increment;
            // Remain is always created, even when remainAmount is null, so the inventory object is
            // present with inStock null.
            Remain = new Remain
            {
                Amount = remainAmount
            };
        }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// StringEnumConverter writes Measurement as its member name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("measurement")]
        public Measurement Measurement { get; set; }

        /// <summary>
        /// Increment and MinQuantity stay null when the caller passes no value.
        /// </summary>
        [JsonProperty("increment")]
        public decimal? Increment { get; set; }

        [JsonProperty("minQuantity")]
        public decimal? MinQuantity { get; set; }

        [JsonProperty("inventory")]
        public Remain Remain { get; set; }
    }
}
