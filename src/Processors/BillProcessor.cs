/*
 * Handles the bill events of an order for the UDS bonus flow. OnBeforeBill fetches the order again
 * and checks for the sums entry kept under ClientSearchMenu's key. If the entry exists, it passes
 * it to RefreshGuestInformations, so a changed total triggers a fresh lookup. Otherwise it may
 * open the client search dialog and then apply the UDS discount. OnBillCancelled only logs.
 */
using System;
using LormeDor.Plugin.Front.UDS.Exceptions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Get.Component.ExternalDataComponent;
using IViewManager = Resto.Front.Api.UI.IViewManager;
using LormeDor.Plugin.Front.UDS.Ui;
using LormeDor.Plugin.Front.UDS.Properties;
using Resto.Front.Api.Data.View;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.WPFs.UdsClientInfo;

namespace LormeDor.Plugin.Front.UDS.Processors
{
    public static class BillProcessor
    {
        private const string _source = "Bill Processor";

        public static void OnBeforeBill((IOrder BillingOrder, IUser User, Resto.Front.Api.IOperationService PluginContextOperations, Resto.Front.Api.UI.IViewManager viewManager) obj)
        {
            try
            {   
                // Every dialog and popup below needs the view manager, so without one the whole
                // step is skipped.
                if(obj.viewManager == null)
                {
                    return;
                }
                // An order with no order type is treated as courier delivery, so it also qualifies
                // for the dialog below.
                OrderServiceTypes orderServiceType = OrderServiceTypes.DeliveryByCourier;

                if (obj.BillingOrder.OrderType != null)
                {
                    orderServiceType = obj.BillingOrder.OrderType.OrderServiceType;
                }
                // obj is a value tuple passed by copy, so this reassignment only changes the order
                // this method uses afterwards.
                obj.BillingOrder = ExternalDataHelper.GetUpdatedOrder(obj.BillingOrder);
                if (ExternalDataHelper.ExternalDataTryGetByKey(obj.BillingOrder, ClientSearchMenu.ExternalDataOrdersSumCacheKey, out (string code, PhoneInputDialogResult phoneInputResult, decimal orderSum, decimal discountAmount) orderResultFromCache))
                {
                    ClientSearchMenu.RefreshGuestInformations(obj.BillingOrder, obj.viewManager, obj.PluginContextOperations, orderResultFromCache, false);
                }
                else
                {
                    // This is reached only when no lookup has stored a sums entry yet. Both the
                    // setting and the service type must allow the dialog.
                    if (AppSettings.Default.CallUiByBillInReguralOrder && orderServiceType == OrderServiceTypes.DeliveryByCourier)
                    {
                        ClientSearchMenu.ShowDialog(obj.BillingOrder, obj.PluginContextOperations, obj.viewManager);

                        // The dialog's lookups change the order's external data, so the order is
                        // fetched again before the discount is applied by its id.
                        obj.BillingOrder = ExternalDataHelper.GetUpdatedOrder(obj.BillingOrder);
                        DiscountHelper.AddOrReplaceUdsDiscountIfValid(obj.BillingOrder.Id, obj.PluginContextOperations);
                    }                   
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e, "Unable to process BeforeBill event");
            }
        }

        public static void OnBillCancelled((IOrder BillingOrder, IUser User) obj)
        {
            PluginLogger.Current.LogInfo(_source, $"Bill for order '{obj.BillingOrder.Number}' was cancelled.");
        }
    }
}
