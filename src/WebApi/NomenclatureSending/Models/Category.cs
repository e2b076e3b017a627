/*
 * Category node sent to UDS, built from an iiko id, a name and a parent id, with its data fixed to
 * the category type.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Категория номенклатуры
    /// </summary>
    public class Category : BaseProduct
    {
        public Category(Guid iikoId, string name, int? udsParentId)
        {
            IikoId = iikoId;
            Name = name;
            SiteParentId = udsParentId;
            // The new CategoryData sets ProductType to CATEGORY; OnSiteId is not set here and
            // stays 0 until assigned.
            Data = new CategoryData();
        }


        /// <summary>
        /// Данные об категории номенклатуры
        /// </summary>
        [JsonProperty("data")]
        public CategoryData Data { get; set; }
    }
}
