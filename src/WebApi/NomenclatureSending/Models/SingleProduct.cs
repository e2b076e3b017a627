/*
 * Plain item sent to UDS. The constructor fills the shared base fields and builds
 * SingleProductData from the rest, which fixes the type to ITEM.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{

    /// <summary>
    /// Обычный товар
    /// </summary>
    public class SingleProduct : BaseProduct
    {
        public SingleProduct(Guid iikoId, string name, int? siteParentId, string description, decimal price, Measurement measurement, decimal? minQuantity, decimal? increment, int? remain)
        {
            IikoId = iikoId;
            Name = name;
            SiteParentId = siteParentId;
            // Price, measurement, quantity limits and stock go only into Data, never onto the
            // product object itself.
            Data = new SingleProductData(description, price, measurement, minQuantity, increment, remain);
        }

        /// <summary>
        /// Данные об обычном товаре
        /// </summary>
        [JsonProperty("data")]
        public SingleProductData Data { get; set; }
    }
}
