using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Все элементы номенклатуры
    /// Сущность необходима для сериализации всей номенклатуры
    /// </summary>
    public class AllEntities
    {
        /// <summary>
        /// Категории
        /// </summary>
        public List<Category> Categories { get; set; }
        /// <summary>
        /// Обычные товары
        /// </summary>
        public List<SingleProduct> SingleProducts { get; set; }
        /// <summary>
        /// Товары с вариациям
        /// </summary>
        public List<VariantProduct> VariantProducts { get; set; }
    }
}
