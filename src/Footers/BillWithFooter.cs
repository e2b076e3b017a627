/*
 * Builds a BillCheque whose AfterFooter carries the bonus footer, only for orders with UDS bonus
 * data. Each call reads the template file and the order's BonusData and OrderData, then formats
 * them with BillFooterFormatter. It returns null for an order without bonus data and on any
 * exception, which is passed to the exception handler.
 */
using System;
using System.IO;

using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;

using Get.Component.ExternalDataComponent;

using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;

using PluginExceptionHandler = LormeDor.Plugin.Front.UDS.Exceptions.ExceptionHandler;

namespace LormeDor.Plugin.Front.UDS.Footers
{
    public static class BillWithFooter
    {
        #region [ Fields ]

        private const string _source = "Bill footer creator";

        #endregion [ Fields ]

        public static BillCheque Get(Guid orderId)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);

            try
            {
                if (!BonusSystem.IsOrderWithClientUsesBonusSystem(order.Id))
                {
                    return null;
                }

                PluginLogger.Current.LogInfo(_source, $"Creating bill with footer...");

                // The template is read on every call, so edits to the file apply to the next bill.
                string template = File.ReadAllText(FooterLocation.GetBillTemplatePath());

                ExternalDataHelper.ExternalDataTryGetByKey(order, OrderBonusesCache.ExternalDataOrdersBonusCache, out BonusData bonusData);
                ExternalDataHelper.ExternalDataTryGetByKey(order, OrderDataCache.OrdersDataCacheKey, out OrderData orderData);

                var footer = BillFooterFormatter.GetFooter(template, bonusData, orderData);

                var billCheque = new BillCheque
                {
                    AfterFooter = footer
                };

                PluginLogger.Current.LogInfo(_source, $"Bill with footer created.");
                return billCheque;
            }
            catch (Exception e)
            {
                // Returns null instead of throwing, so a failure leaves the bill without this
                // footer.
                PluginExceptionHandler.Handle(_source, e, $"Unable to create bill with footer for order '{order.Number}'.");
                return null;
            }
        }
    }
}
