/*
 * Handles navigation to the payment screen. It first lets ClientSearchMenu recalculate the
 * client's data if the order total has moved since the last lookup. It then reads the bonus data
 * stored on the order and passes it to IikoHelper, which adds or changes the payment item.
 */
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using Resto.Front.Api;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using static LormeDor.Plugin.Front.UDS.BonusSystemService.OrderBonusesCache;
using LormeDor.Plugin.Front.UDS.Ui;
using IViewManager = Resto.Front.Api.UI.IViewManager;
using Get.Component.ExternalDataComponent;

namespace LormeDor.Plugin.Front.UDS.Processors
{
    public static class PaymentScreenProcessor
    {
        private static readonly string _source = "PaymentProcessor";

        public static void Process((IOrder BillingOrder, IPointOfSale PointOfSale, Resto.Front.Api.IOperationService Operation, IViewManager viewManager, INavigatingToPaymentScreenOperationContext Context) obj)
        {
            try
            {                
                // The tuple is read by position here. RefreshGuestInformations compares its third
                // item, the stored total, with the current ResultSum.
                if (ExternalDataHelper.ExternalDataTryGetByKey(obj.BillingOrder, ClientSearchMenu.ExternalDataOrdersSumCacheKey, out (string, PhoneInputDialogResult, decimal, decimal) orderResultFromCache))
                {
                    ClientSearchMenu.RefreshGuestInformations(obj.BillingOrder, obj.viewManager, obj.Operation, orderResultFromCache, false);
                }

                obj.BillingOrder = ExternalDataHelper.GetUpdatedOrder(obj.BillingOrder);
                // The result of this lookup is not checked, so a missing bonus entry leaves
                // bonusData at its default value for AddOrChangePaymentItem.
                ExternalDataHelper.ExternalDataTryGetByKey(obj.BillingOrder, ExternalDataOrdersBonusCache, out BonusData bonusData);
                IikoHelper.AddOrChangePaymentItem(obj.BillingOrder, obj.Operation, bonusData);
            }
            catch (EntityModifiedException)
            {
                PluginContext.Log.Error("Failed to added payment item. Try again...");
                // On a concurrent modification the step waits one second, fetches the order again
                // and runs Process from the start, including the cache check. Each further
                // EntityModifiedException repeats this.
                System.Threading.Thread.Sleep(1000);

                obj.BillingOrder = ExternalDataHelper.GetUpdatedOrder(obj.BillingOrder);
                Process(obj);
            }
            
            catch (Exception ex)
            {
                ExceptionHandler.Handle(_source, ex, $"Unable to add or change payment item for '{obj.BillingOrder.Number}' order");
            }
        }
    }
}
