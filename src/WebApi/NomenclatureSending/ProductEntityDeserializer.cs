using System;
using System.Collections.Generic;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using Newtonsoft.Json.Linq;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending
{
    /// <summary>
    /// Десериализатор сущностей наменклатуры с их групповкой в зависимости от типа
    /// </summary>
    public class ProductEntityDeserializer
    {
        /// <summary>
        /// Logging source name for deserialization errors.
        /// </summary>
        private readonly string _source = "EntityDeserializer";


        /// <summary>
        /// Преобразование данных наменклатуры из JSON в категории
        /// </summary>
        /// <param name="jsonContent">Содержимое JSON</param>
        /// <param name="siteParentId">ID родительской категории</param>
        public List<Category> GetCategories(string jsonContent, int? siteParentId = null)
        {
            // Only rows whose data.type equals the category type name are selected.
            var jsonTokens = GetEntityJsonTokens(ProductType.CATEGORY, jsonContent);
            var categoryList = GetEntities<Category>(jsonTokens);
            // Overwrites every parent ID, including any read from JSON; with no argument it
            // becomes null.
            return SetSiteParentId(categoryList, siteParentId);
        }


        /// <summary>
        /// Преобразование данных наменклатуры из JSON в обычные товары
        /// </summary>
        /// <param name="jsonContent">Содержимое JSON</param>
        /// <param name="siteParentId">ID родительской категории</param>
        public List<SingleProduct> GetSingleProducts(string jsonContent, int? siteParentId = null)
        {
            var jsonTokens = GetEntityJsonTokens(ProductType.ITEM, jsonContent);
            var singleProductList = GetEntities<SingleProduct>(jsonTokens);
            return SetSiteParentId(singleProductList, siteParentId);
        }


        /// <summary>
        /// Преобразование данных наменклатуры из JSON в варьирующиеся товары
        /// </summary>
        /// <param name="jsonContent">Содержимое JSON</param>
        /// <param name="siteParentId">ID родительской категории</param>
        public List<VariantProduct> GetVariantProducts(string jsonContent, int? siteParentId = null)
        {
            // Varying items use their own type name, so they never appear among single products.
            var jsonTokens = GetEntityJsonTokens(ProductType.VARYING_ITEM, jsonContent);
            var variantProductList = GetEntities<VariantProduct>(jsonTokens);
            return SetSiteParentId(variantProductList, siteParentId);
        }


        /// <summary>
        /// Преобразование JSON токенов в список
        /// </summary>
        /// <typeparam name="T">Тип сущностей</typeparam>
        /// <param name="jsonTokens">JSON токены с сущностями</param>.
        private List<T> GetEntities<T>(IEnumerable<JToken> jsonTokens)
        {
            // A row that fails to deserialize is logged and skipped, so the result can be shorter
            // than the token count.
            var entities = new List<T>();
            foreach (var jsonToken in jsonTokens)
            {
                try
                {
                    // Fails if T has no usable constructor for Json.NET.
                    var entity = jsonToken.ToObject<T>();
                    entities.Add(entity);
                }
                catch (Exception e)
                {
                    PluginLogger.Current.LogError(_source, $"Cannot deserialize json: '{jsonToken}'", e);
                }
            }
            return entities;
        }


        /// <summary>
        /// Получение JSON токенов, содержащих сериализованные сущности определенного типа
        /// </summary>
        private IEnumerable<JToken> GetEntityJsonTokens(ProductType entityType, string jsonContent)
        {
            // The filter depends on the enum member names matching the type strings in the data
            // exactly.
            var typeStr = entityType.ToString();
            // Example: for ITEM the path is $.rows[?(@.data.type == 'ITEM')].
            var path = "$.rows[?(@.data.type == '" + typeStr + "')]";
            // Invalid JSON throws here and is not caught in this class.
            var jsonData = JObject.Parse(jsonContent);
            var jsonTokens = jsonData.SelectTokens(path);
            return jsonTokens;
        }


        /// <summary>
        /// Установка ID родительской категории
        /// </summary>
        private List<T> SetSiteParentId<T>(List<T> entities, int? siteParentId = null) where T : BaseProduct
        {
            // Mutates the passed list in place and returns the same list.
            foreach (var entity in entities)
                entity.SiteParentId = siteParentId;
            return entities;
        }
    }
}
