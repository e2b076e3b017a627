/*
 * The three product types: category, item and varying item.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    public enum ProductType
    {
        CATEGORY,
        ITEM,
        VARYING_ITEM,
    }
}
