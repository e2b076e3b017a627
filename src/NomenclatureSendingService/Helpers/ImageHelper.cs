/*
 * Attaches a product's menu image to a site entity that is being built. The till product is looked
 * up by id, and its menu image, if any, is uploaded through the web client. The id the site
 * returns is then added to the entity's image id list. The single and variant fills differ only in
 * which entity type they write to.
 */
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using Resto.Front.Api;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    public static class ImageHelper
    {
        public static void FillSingleProductEntityWithImage(SingleProduct singleProduct,
                                                            IikoProduct iikoProduct,
                                                            WebClientNomenclatureSending client)
        {
            var imageId = GetImageId(iikoProduct, client);

            // When the till product has no image, nothing is added to the image id list.
            if (!string.IsNullOrEmpty(imageId))
                singleProduct.Data.ImageIds.Add(imageId);
        }

        public static void FillVariantProductEntityWithImage(VariantProduct variantProduct,
                                                             IikoProduct iikoProduct,
                                                             WebClientNomenclatureSending client)
        {
            var imageId = GetImageId(iikoProduct, client);

            // This follows the same rule as the single case: an empty id leaves ImageIds
            // unchanged.
            if (!string.IsNullOrEmpty(imageId))
                variantProduct.Data.ImageIds.Add(imageId);
        }

        /// <summary>
        /// Returns the uploaded image's id, or an empty string when the till has no menu image for
        /// the product. Each call uploads again, so calling it twice for one product sends the
        /// image twice.
        /// </summary>
        private static string GetImageId(IikoProduct iikoProduct, WebClientNomenclatureSending client)
        {
            var product = PluginContext.Operations.GetProductById(iikoProduct.Id);

            var image = PluginContext.Operations.TryGetProductMenuImage(product);

            return image != null ? client.UploadImage(image) : string.Empty;
        }
    }
}
