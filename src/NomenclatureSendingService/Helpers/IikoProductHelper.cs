/*
 * Turns a till product from the Resto.Front.Api assortment into the plugin's IikoProduct model,
 * and tells whether a product is sold by size by reading it again from PluginContext.
 */
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using Resto.Front.Api;
using System;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    public static class IikoProductHelper
    {
        /// <summary>
        /// OutOfStock reads Remains.Current, so Remains.Initialize must have run before this is
        /// called or Current is null. Only the name is trimmed; the two descriptions are copied as
        /// they are.
        /// </summary>
        public static IikoProduct GetIikoProduct(Resto.Front.Api.Data.Assortment.IProduct sourceProduct, Guid parentGroupId)
        {
            return new IikoProduct()
            {
                Id = sourceProduct.Id,
                Name = TextHelper.Trim(sourceProduct.Name),
                Description = sourceProduct.Description,
                ParentId = parentGroupId,
                MeasurementDescription = sourceProduct.DescriptionForeign,
                OutOfStock = Remains.Current.IsProductOver(sourceProduct.Id)
            };
        }

        public static bool IsProductWithVariantSize(IikoProduct iikoProduct)
        {
            var product = PluginContext.Operations.GetProductById(iikoProduct.Id);

            // IikoProduct keeps no scale, so the till product is fetched by id, and any non-null
            // scale marks it as a variant product.
            return product.Scale != null;
        }
    }
}
