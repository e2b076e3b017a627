/*
 * Item with variants. The constructor sets the base fields and wraps the description and variant
 * list in VariantProductData, which has type VARYING_ITEM.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Товар с вариациями
    /// </summary>
    public class VariantProduct : BaseProduct
    {
        public VariantProduct(Guid iikoId, string name, int? siteParentId, string description, List<ProductVariant> variants)
        {
            IikoId = iikoId;
            Name = name;
            SiteParentId = siteParentId;
            // The list is stored by reference, so later changes to the caller's list show up in
            // Data.
            Data = new VariantProductData(description, variants);
        }

        /// <summary>
        /// Данные об товаре с вариацией
        /// </summary>
        [JsonProperty("data")]
        public VariantProductData Data { get; set; }
    }
}
