/*
 * Decides whether a product already on the site must be sent again, by comparing the stored entity
 * with one freshly built from the product. The two type checks flag a stored entity whose kind no
 * longer matches whether the product has size variants: a single product that gained sizes, or a
 * variant product that lost them. A null existing product is never flagged by them. The two value
 * checks compare field by field and report any difference.
 */
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static
        public class SiteEntityUpdateHelper
    {

        /// <summary>
        /// True only when the product is stored as single but now has size variants.
        /// </summary>
        public static bool IsSingleProductTypeNeedToUpdate(IikoProduct iikoProduct, SingleProduct existingProduct)
        {
            bool productExists = existingProduct != null;
            return productExists && IikoProductHelper.IsProductWithVariantSize(iikoProduct);
        }

        public static bool IsVariantProductTypeNeedToUpdate(IikoProduct iikoProduct, VariantProduct existingProduct)
        {
            bool productExists = existingProduct != null;
            return productExists && (!IikoProductHelper.IsProductWithVariantSize(iikoProduct));
        }

        /// <summary>
        /// Both products must be non-null, since their Data is read directly.
        /// </summary>
        public static bool IsSingleProductValuesNeedToUpdate(SingleProduct existingProduct, SingleProduct newProduct)
        {
            bool singleEntityDataChanged =
                    existingProduct.Data.Price != newProduct.Data.Price ||
                    existingProduct.Data.MinQuantity != newProduct.Data.MinQuantity ||
                    existingProduct.Data.Increment != newProduct.Data.Increment ||
                    existingProduct.Data.Measurement != newProduct.Data.Measurement ||
                    existingProduct.Data.Description != newProduct.Data.Description ||
                    existingProduct.Data.Remain?.Amount != newProduct.Data.Remain?.Amount ||
                    existingProduct.Name != newProduct.Name ||
                    existingProduct.SiteParentId != newProduct.SiteParentId;
            return singleEntityDataChanged;
        }

        public static bool IsVariantProductValuesNeedToUpdate(VariantProduct existingProduct, VariantProduct newProduct)
        {
            bool variantsDataChanged = false;
            // Existing variants are walked; a variant present only in the new product changes the
            // count, which marks the product as changed below.
            foreach (var existingVariant in existingProduct.Data.Variants)
            {
                // Matching is by exact, case-sensitive name, and the first new variant with that
                // name is used. A renamed variant, e.g. "S" becoming "Small", counts as a change.
                ProductVariant newVariant =
                    newProduct
                    .Data
                    .Variants
                    .Find(x => x.Name == existingVariant.Name);

                if (newVariant != null)
                {
                    if (existingVariant.Price == newVariant.Price && existingVariant.Remain?.Amount == newVariant.Remain?.Amount)
                    {
                        continue;
                    }
                }
                // Reached when the variant's name is gone or its price or remain differs.
                variantsDataChanged = true;
            }
            bool variantProductDataChanged =
                variantsDataChanged ||
                existingProduct.Data.Variants.Count != newProduct.Data.Variants.Count ||
                existingProduct.Data.Description != newProduct.Data.Description ||
                existingProduct.SiteParentId != newProduct.SiteParentId ||
                existingProduct.Name != newProduct.Name;
            return variantProductDataChanged;
        }
    }
}
