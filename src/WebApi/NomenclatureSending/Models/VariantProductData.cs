using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// JSON Модель товара с вариациями для UDS API
    /// </summary>
    public class VariantProductData : BaseProductData
    {
        /// <summary>
        /// Sets the varying-item type so the product is read back as a variant.
        /// </summary>
        public VariantProductData(string description, List<ProductVariant> variants)
        {
            Description = description;
            // Kept as the same list instance; null is not replaced with an empty list.
            Variants = variants;
            ProductType = ProductType.VARYING_ITEM;
        }

        /// <summary>
        /// Описание товара
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Варианты товара
        /// </summary>
        [JsonProperty("variants")]
        public List<ProductVariant> Variants { get; set; }
    }
}
