/*
 * Reports closed orders to the bonus system and refunds their sent transactions when an order is
 * storned or deleted. The event overload filters for closed orders, then the private Process
 * chooses between reporting a delivery order whose client does not use the bonus system and
 * reporting an order whose client does. Both paths skip orders already in SentDataOrdersCache and
 * clear the order from the caches after sending. Refund is guarded by the static _deletedOrders
 * list and by SentTransactionsCache.RefundTransactionsCache, so each order id is refunded at most
 * once while the plugin runs.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using Resto.Front.Api.Data.Payments;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.Properties;
using Get.Component.ExternalDataComponent;

namespace LormeDor.Plugin.Front.UDS.Processors
{
    public static class ClosedOrderProcessor
    {
        private const string _source = nameof(ClosedOrderProcessor);

        /// <summary>
        /// Ids already handled by Refund: refunded, found with no stored transaction, or failed
        /// with a WebException. Any id in this list makes later Refund calls return early.
        /// </summary>
        private static readonly List<Guid?> _deletedOrders = new List<Guid?>();

        public static void Process(EntityChangedEventArgs<IOrder> obj)
        {
            IOrder order = obj.Entity;
            if (order.Status == OrderStatus.Closed)
            {
                try
                {
                    // While the flag is set, closed orders are not reported.
                    if (UDSPlugin.CafeSessionClosed)
                    {
                        return;
                    }
                    // A prepaid order that closes with no payments of its own is not reported.
                    if (obj.Entity.Payments.Count == 0 && obj.Entity.WasPrepaid)
                    {
                        return;
                    }
                    Process(order);
                }
                catch (Exception e)
                {
                    // Errors are logged with the order number and not rethrown to the event
                    // source.
                    ExceptionHandler.Handle(_source, e, $"Не удалось отправить информацию о закрытом заказе '{order.Number}'.");
                }
            }
        }

        /// <summary>
        /// Callers cannot await this method, so it returns at its first await. Every exception is
        /// caught inside.
        /// </summary>
        public static async void Refund(IOrder order, bool isDeleted = false)
        {
            try
            {
                if (PluginContext.Operations.IsAllCafeSessionsClosed())
                {
                    return;
                }
                // Only the terminal that last changed the order performs the refund, so other
                // terminals seeing the same change do nothing.
                if (order.LastChangedTerminalId != UDSPlugin.TerminalId)
                {
                    return;
                }
                if (order.StornedOrderId != null || isDeleted)
                {
                    // A storno order with StornedOrderId X is keyed by X, the original order. A
                    // deleted order is keyed by its own Id.
                    var id = isDeleted || !order.StornedOrderId.HasValue ? order.Id : order.StornedOrderId.Value;
                    if (_deletedOrders.Contains(id))
                    {
                        return;
                    }
                    if (order.ExternalDataTryGetByKey(SentTransactionsCache.SentTransactionsKey, out SentTransactionData sentTransaction) && !SentTransactionsCache.RefundTransactionsCache.Contains(id))
                    {
                        PluginLogger.Current.LogInfo(_source, $"Adding {id} to RefundTransactionsCache...");
                        // The id is cached before the web call, so it stays marked even if the
                        // refund throws.
                        SentTransactionsCache.RefundTransactionsCache.Add(id);
                        PluginLogger.Current.LogInfo(_source, $"Refunding transaction for order '{order.Number}'...");
                        WebClientBonusSystem.Current.RefundTransaction(sentTransaction);
                        PluginLogger.Current.LogInfo(_source, "Transaction refunded.");
                        _deletedOrders.Add(id);
                        PluginContext.Log.Info("Is delete order: " + isDeleted + ".");
                        // Removes the stored transaction from the order's external data once the
                        // refund has been sent.
                        await UdsExternalDataHelper.ExternalDataTryDelete<SentTransactionData>(order, id, SentTransactionsCache.SentTransactionsKey);
                    }
                    else
                    {
                        // The id is marked as handled so later calls for it return early instead
                        // of repeating the warning.
                        _deletedOrders.Add(id);
                        PluginContext.Log.Warn($"No transaction for '{order.Number}' to refund or the transaction has already been returned.");
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // The id is chosen the same way as above and marked as handled, so no automatic
                // retry follows. The message asks for a manual refund in the bonus system.
                Guid id = isDeleted || order.StornedOrderId == null ? order.Id : (Guid)order.StornedOrderId;
                _deletedOrders.Add(id);
                ExceptionHandler.Handle(_source, ex, $"Не удалось осуществить возврат в UDS. Необходимо осуществить возврат в UDS Бизнес в ручную.");
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e, $"Unable to refund transaction for order '{order.Number}'.");
            }
        }

        private static void Process(IOrder order)
        {
            // Orders without a type are treated as Common.
            OrderServiceTypes orderType = OrderServiceTypes.Common;
            if (order.OrderType != null)
            {
                orderType = order.OrderType.OrderServiceType;
            }

            if ((orderType == OrderServiceTypes.DeliveryByCourier || orderType == OrderServiceTypes.DeliveryByClient) &&
                AppSettings.Default.SendClosedWithoutBonusDeliveryOrderData &&
                !BonusSystem.IsOrderWithClientUsesBonusSystem(order.Id) &&
                !SentDataOrdersCache.Current.Contains(order.Id))
            {
                // Delivery orders whose OriginName is exactly "UDS" are not reported here.
                if (order is IDeliveryOrder deliveryOrder && !string.IsNullOrEmpty(deliveryOrder.OriginName) && deliveryOrder.OriginName.Equals("UDS"))
                {
                    return;
                }
                PluginLogger.Current.LogInfo(_source, $"Sending closed without bonus system delivery order '{order.Number}' data...");
                WebClientBonusSystem.Current.SendClosedWithoutBonusDeliveryOrderData(order);
                // Caches are cleared only after the send returns. If it throws, the order stays
                // cached.
                CachesManager.RemoveFromCaches(order.Id);
                return;
            }
            // Also reached by delivery orders that fail any condition of the first branch.
            if (BonusSystem.IsOrderWithClientUsesBonusSystem(order.Id) &&
                !SentDataOrdersCache.Current.Contains(order.Id))
            {
                ProcessOrderWithClientUsesBonusSystem(order);
            }
        }

        /// <summary>
        /// Public so that PaymentProcessor can send the same data at payment time. It checks
        /// neither the caches nor the terminal itself.
        /// </summary>
        public static void ProcessOrderWithClientUsesBonusSystem(IOrder order)
        {
            PluginLogger.Current.LogInfo(_source, $"Sending closed with bonus system order '{order.Number}' data...");
            WebClientBonusSystem.Current.SendClosedWithBonusOrderData(order, order.Cashier);
            CachesManager.RemoveFromCaches(order.Id);
        }
    }
}
