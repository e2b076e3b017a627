using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Общие данные категории/обычного товара/варьирующегося товара
    /// </summary>
    public class BaseProductData
    {
        /// <summary>
        /// Тип сущности, записывается своим именем
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public ProductType ProductType { get; set; }

        /// <summary>
        /// Id загруженных изображений
        /// </summary>
        [JsonProperty("photos")]
        public List<string> ImageIds { get; set; } = new List<string>();
    }
}
