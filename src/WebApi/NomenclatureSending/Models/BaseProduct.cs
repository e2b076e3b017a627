using System;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Базовая номенклатурная сущность
    /// </summary>
    public class BaseProduct
    {
        /// <summary>
        /// Идентификатор наменклатуры, сформированный стороной iiko
        /// </summary>
        [JsonProperty("externalId")]
        public Guid? IikoId { get; set; }


        /// <summary>
        /// Наименование категории/обычного товара/варьирующегося товара
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }


        /// <summary>
        /// Id категории на стороне UDS
        /// </summary>
        [JsonProperty("id")]
        public int OnSiteId { get; set; }


        /// <summary>
        /// id родительской категории
        /// </summary>
        [JsonProperty("nodeId")]
        public int? SiteParentId { get; set; }
    }
}
