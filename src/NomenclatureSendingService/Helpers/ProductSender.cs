/*
 * Sends one till product to the site as either a single or a variant product. AddProductOnSite
 * picks the kind by whether the till product has a scale; the update methods take the kind from
 * the caller. Each method builds a fresh site entity through SiteEntityCreator and does nothing
 * when that fails. Updates go out only when SiteEntityUpdateHelper reports a difference. New
 * products get their image uploaded, while updates carry over the site's existing image ids.
 * Replacing deletes the site entity by its site id and adds the product anew.
 */
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using System;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    public class ProductSender
    {
        private readonly WebClientNomenclatureSending _client;
        private readonly PluginLogger _logger;

        /// <summary>
        /// This is the tag passed with every log line from this class.
        /// </summary>
        private readonly string _source = "Product Sender";

        public ProductSender(WebClientNomenclatureSending client, PluginLogger logger)
        {
            _client = client;
            _logger = logger;
        }

        /// <summary>
        /// Adds a product that has no site entity yet. The image is uploaded and its id filled in
        /// before the add call, so the new entity goes out together with its image id.
        /// </summary>
        public void AddProductOnSite(IikoProduct product, int? parentSiteCategoryId)
        {
            if (IikoProductHelper.IsProductWithVariantSize(product))
            {
                VariantProduct variantProduct;
                if (SiteEntityCreator.TryGetVariantProductEntity(product, parentSiteCategoryId, out variantProduct))
                {
                    _logger.LogInfo(_source, $"Adding variant product '{variantProduct.Name}' - '{variantProduct.IikoId}' on site...");

                    ImageHelper.FillVariantProductEntityWithImage(variantProduct, product, _client);

                    _client.AddVariantProduct(variantProduct);

                    _logger.LogInfo(_source, "Variant product added.");
                }
            }
            else
            {
                SingleProduct singleProduct;
                if (SiteEntityCreator.TryGetSingleProductEntity(product, parentSiteCategoryId, out singleProduct))
                {
                    _logger.LogInfo(_source, $"Adding single product '{singleProduct.Name}' - '{singleProduct.IikoId}' on site...");

                    ImageHelper.FillSingleProductEntityWithImage(singleProduct, product, _client);

                    _client.AddSingleProduct(singleProduct);

                    _logger.LogInfo(_source, "Single product added.");
                }
            }
        }

        public void UpdateSingleProduct(IikoProduct iikoProduct,
                                        SingleProduct existingSiteSingleProduct,
                                        int? parentSiteCategoryId)
        {
            SingleProduct singleProduct;
            // Both checks must pass. An entity that cannot be built, or one whose values equal the
            // site copy, sends no request.
            if (SiteEntityCreator.TryGetSingleProductEntity(iikoProduct, parentSiteCategoryId, out singleProduct)
                &&
                SiteEntityUpdateHelper.IsSingleProductValuesNeedToUpdate(existingSiteSingleProduct, singleProduct))
            {
                // The site id and image ids are taken from the existing entity, so the update
                // targets the same site record and keeps its images without uploading them again.
                singleProduct.OnSiteId = existingSiteSingleProduct.OnSiteId;
                singleProduct.Data.ImageIds = existingSiteSingleProduct.Data.ImageIds;

                _logger.LogInfo(_source, $"Updating single product '{singleProduct.Name}' - '{singleProduct.IikoId}' on site...");

                _client.UpdateSingleProduct(singleProduct);

                _logger.LogInfo(_source, "Single product updated.");
            }
        }

        public void UpdateVariantProduct(IikoProduct iikoProduct,
                                         VariantProduct existingSiteVariantProduct,
                                         int? parentSiteCategoryId)
        {
            VariantProduct variantProduct;
            if (SiteEntityCreator.TryGetVariantProductEntity(iikoProduct, parentSiteCategoryId, out variantProduct)
                &&
                SiteEntityUpdateHelper.IsVariantProductValuesNeedToUpdate(existingSiteVariantProduct, variantProduct))
            {
                // The same carry-over as for single products applies: the site id of the existing
                // entity and its image ids are reused.
                variantProduct.OnSiteId = existingSiteVariantProduct.OnSiteId;
                variantProduct.Data.ImageIds = existingSiteVariantProduct.Data.ImageIds;

                _logger.LogInfo(_source, $"Updating variant product '{variantProduct.Name}' - '{variantProduct.IikoId}' on site...");

                _client.UpdateVariantProduct(variantProduct);

                _logger.LogInfo(_source, "Variant product updated.");
            }
        }

        /// <summary>
        /// Used when a product has switched between single and variant. Only the site id of
        /// existingSiteProduct is used. The delete goes out before AddProductOnSite builds the
        /// entity of the new kind.
        /// </summary>
        public void ReplaceProduct(IikoProduct iikoProduct, BaseProduct existingSiteProduct, int? parentSiteCategoryId)
        {
            _client.DeleteEntity(existingSiteProduct.OnSiteId);
            AddProductOnSite(iikoProduct, parentSiteCategoryId);
        }
    }
}
