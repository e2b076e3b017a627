/*
 * Converts groups and products into site entities: a category, a single product with parameters
 * from ProductParamsHelper, or a variant product with one variant per size of the product's scale.
 * The Try methods return false with a null entity when parameters or a price cannot be produced,
 * so the caller can skip that product. A stock amount of 0 is sent only for out-of-stock products.
 */
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static public class SiteEntityCreator
    {
        public static Category CreateCategoryEntity(IikoGroup iikoGroup, int? siteParentId)
        {
            return new Category(iikoGroup.Id, iikoGroup.Name, siteParentId);
        }

        public static bool TryGetSingleProductEntity(IikoProduct iikoProduct, int? siteParentId, out SingleProduct entity)
        {
            // Null when the base price is not positive or the description is invalid.
            SingleEntityParams productParams = ProductParamsHelper.GetParams(iikoProduct);
            if (productParams == null)
            {
                entity = null;
                return false;
            }
            entity = new SingleProduct(
                iikoProduct.Id,
                iikoProduct.Name,
                siteParentId,
                iikoProduct.Description,
                productParams.Price,
                productParams.MeasurementType,
                productParams.MinQuantity,
                productParams.Increment,
                GetRemain(iikoProduct)
            );
            return true;
        }

        public static bool TryGetVariantProductEntity(IikoProduct iikoProduct, int? siteParentId, out VariantProduct entity)
        {
            entity = null;
            List<ProductVariant> productVariants = new List<ProductVariant>();
            IProduct product = PluginContext.Operations.GetProductById(iikoProduct.Id);

            // Sizes are sorted by MenuIndex, so variants keep the menu order.
            IOrderedEnumerable<IProductSize> sizes =
                PluginContext
                .Operations
                .GetProductScaleSizes(product.Scale)
                .OrderBy(x => x.MenuIndex);
            // One timestamp is used for all sizes, so every price is read for the same moment.
            DateTime currentTime = DateTime.Now;
            foreach (var size in sizes)
            {
                // A single size without a positive price rejects the whole product, not only that
                // variant.
                if (!PriceHelper.TryGetPrice(PluginContext.Operations.GetPrice(product, size, null, currentTime), out var productPrice))
                {
                    return false;
                }
                productVariants.Add(new ProductVariant(
                    size.Name.Trim(),
                    productPrice,
                    GetRemain(iikoProduct)
                ));
            }
            // A scale with no sizes still produces a product, with an empty variant list.
            entity = new VariantProduct(
                iikoProduct.Id,
                iikoProduct.Name,
                siteParentId,
                iikoProduct.Description,
                productVariants
            );
            return true;
        }

        /// <summary>
        /// Returns 0 for an out-of-stock product and null otherwise, leaving the amount unset.
        /// </summary>
        private static int? GetRemain(IikoProduct product)
        {
            return product.OutOfStock ? 0 : (int?)null;
        }
    }
}
