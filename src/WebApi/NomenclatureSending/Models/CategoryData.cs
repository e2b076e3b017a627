namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// JSON Модель категории для UDS API
    /// </summary>
    public class CategoryData : BaseProductData
    {
        /// <summary>
        /// Fixes the type so serialized data matches the category filter.
        /// </summary>
        public CategoryData()
        {
            ProductType = ProductType.CATEGORY;
        }
    }
}
