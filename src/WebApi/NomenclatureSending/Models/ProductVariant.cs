using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    public class ProductVariant
    {
        /// <summary>
        /// Parameterless constructor lets Json.NET create variants when reading.
        /// </summary>
        public ProductVariant()
        {

        }
        
        /// <summary>
        /// Always wraps the amount in an inventory object, even when it is null.
        /// </summary>
        public ProductVariant(string name, decimal price, int? remain)
        {
            Price = price;
            Name = name;
            Remain = new Remain
            {
                Amount = remain
            };
        }

        /// <summary>
        /// Цена варианта товара
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// Название варианта товара
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }


        /// <summary>
        /// Остаток варианта товара на складе
        /// </summary>
        [JsonProperty("inventory")]
        public Remain Remain { get; set; }
    }
}
