/*
 * Polls UDS for new delivery orders, creates each one on the iiko side through
 * DeliveryOrderHelper, and then reports it to UDS as processed. When a delivery closes in iiko, it
 * finds the matching UDS order id in DeliveryOrderHelper.UdsOrderIikoOrderIdMapCache and completes
 * that order on UDS. It then records the returned transaction in the order's external data. All
 * requests are synchronous and go through one shared WebUdsBase client. Failures are passed to
 * ExceptionHandler, so neither public method lets an exception escape.
 */
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LormeDor.Plugin.Front.UDS.Helpers;
using System.Threading;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders
{
    /// <summary>
    /// Обработчик доставочных заказов.
    /// </summary>
    public class DeliveryOrdersHandler
    {
        /// <summary>
        /// Captured once, when the class is first used; all three requests share this client.
        /// </summary>
        private static readonly WebUdsBase _webClient = WebUdsBase.Current;

        /// <summary>
        /// Source tag passed to both request logging and ExceptionHandler.
        /// </summary>
        private static readonly string _source = nameof(DeliveryOrdersHandler);

        /// <summary>
        /// Получение заказов.
        /// </summary>
        private static DeliveryOrdersRows GetOrders()
        {
            // Only orders in state new are requested; ProcessDeliveryOrders iterates the rows this
            // call returns.
            var response = _webClient.GetRequest("orders?state=new");

            if (!response.IsSuccessStatusCode)
                WebClientHelper.ThrowWebException("Unable to get delivery order from UDS.", response);

            // Logging comes after the status check and uses an empty request body, because a GET
            // has none.
            _webClient.LogRequestInfo(_source, string.Empty, response);

            // .Result blocks until the body is read, which keeps the method synchronous.
            return JsonConvert.DeserializeObject<DeliveryOrdersRows>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Передача заказа.
        /// </summary>
        /// <param name="uDsDeliveryOrderId">ID доставочного заказа в UDS.</param>
        private static InitOrdersResponse InitDeliveryOrder(long uDsDeliveryOrderId)
        {
            // Blocks the calling thread for 2 seconds before every init request, so a batch of
            // three created orders spends at least 6 seconds here.
            Thread.Sleep(2000);
            // The request body holds a list, but each call sends exactly one id.
            var requestInitOrders = new InitOrdersRequest
            {
                Id = new List<long> { uDsDeliveryOrderId }
            };

            var requestJson = JsonConvert.SerializeObject(requestInitOrders);

            var response = _webClient.PostRequest("orders/processed", requestJson);

            if (!response.IsSuccessStatusCode)
                WebClientHelper.ThrowWebException($"Unable to init order {uDsDeliveryOrderId} on UDS site.", response, requestJson);

            _webClient.LogRequestInfo(_source, requestJson, response);

            return JsonConvert.DeserializeObject<InitOrdersResponse>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Закрытие заказа.
        /// </summary>
        /// <param name="uDsDeliveryOrderId">ID заказа в UDS для которого выполняется закрытие.</param>
        private static CompleteOrderResponse CompleteDeliveryOrder(long uDsDeliveryOrderId)
        {
            // POST with no body; the UDS order id is carried in the path.
            var response = _webClient.PostRequest($"goods-orders/{uDsDeliveryOrderId}/complete", null);

            //Возвращаем сбой только в том случае если не получилось закрыть заказ в UDS,
            //чтобы не возникало ложных уведомлений о не закрытом заказе при неуспешной загрузки заказов в UDS.
            if (!response.IsSuccessStatusCode)
                WebClientHelper.ThrowWebException($"Unable to complete order {uDsDeliveryOrderId} on UDS site.", response);

            _webClient.LogRequestInfo(_source, string.Empty, response);

            return JsonConvert.DeserializeObject<CompleteOrderResponse>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Диспетчер заказов.
        /// </summary>
        public static void ProcessDeliveryOrders()
        {
            try
            {
                var deliveryOrdersModel = GetOrders();

                // An empty row list ends the run without any further request.
                if (!deliveryOrdersModel.Rows.Any())
                    return;

                foreach (var order in deliveryOrdersModel.Rows)
                {
                    // An order that CreateDelivery rejects is never posted to orders/processed.
                    if (!DeliveryOrderHelper.CreateDelivery(order))
                        continue;

                    // The init is sent only after the delivery exists on the iiko side.
                    var orderAccepted = InitDeliveryOrder(order.Id).Accepted;

                    // Success is logged only when UDS lists this UdsOrder id among the accepted
                    // ids; otherwise nothing is logged and the loop goes on.
                    if (orderAccepted.Any(id => id == order.Id))
                        PluginContext.Log.Info($"Order init with id {order.Id} successfully completed!");
                }
            }
            catch (Exception e)
            {
                // An exception from any order ends the loop, so the orders after it wait for the
                // next call.
                ExceptionHandler.Handle(_source, e);
            }
        }

        /// <summary>
        /// Закрытие заказа в UDS.
        /// </summary>
        /// <param name="deliveryOrder">Доставочный заказ.</param>
        public static async void OnDeliveryClosed(IDeliveryOrder deliveryOrder)
        {
            try
            {
                // Evaluates as (non-null and not Closed) or Deleted, so the method continues only
                // when the status is Closed and the order is not deleted.
                if (deliveryOrder != null && deliveryOrder.DeliveryStatus != Resto.Front.Api.Data.Brd.DeliveryStatus.Closed ||
                deliveryOrder.Status == OrderStatus.Deleted)
                    return;

                // Re-reads the order by id, so the later steps use its current state rather than
                // the object passed in.
                deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);

                // The lookup is keyed by DeliveryId; a delivery with no entry is ignored.
                if (DeliveryOrderHelper.UdsOrderIikoOrderIdMapCache.TryGetById(deliveryOrder.DeliveryId, out var udsOrderId))
                {
                    var closeDeliveryOrderResult = CompleteDeliveryOrder(udsOrderId);

                    // A missing transaction counts as id 0, so success needs both a non-zero
                    // transaction id and an order object.
                    if ((closeDeliveryOrderResult.Transaction?.TransactionId ?? 0) != 0 &&
                        closeDeliveryOrderResult.UdsOrder != null)
                    {
                        // Removing the mapping means a repeated close event for the same delivery
                        // finds no entry and does not complete the order again.
                        DeliveryOrderHelper.UdsOrderIikoOrderIdMapCache.Delete(deliveryOrder.DeliveryId);
                        PluginContext.Log.Info($"Delivery order {deliveryOrder.Number} uds id {closeDeliveryOrderResult.Transaction.TransactionId} was closed in iiko, request to Uds about this order completeted succssesfuly!");
                        // Convert.ToUInt64 throws OverflowException for a negative id; the catch
                        // below handles it.
                        await UdsExternalDataHelper.ExternalDataTryAdd(deliveryOrder, SentTransactionsCache.SentTransactionsKey, new SentTransactionData()
                        {
                            TransactionId = Convert.ToUInt64(closeDeliveryOrderResult.Transaction.TransactionId),
                            OrderId = deliveryOrder.Id,
                            OrderNumber = deliveryOrder.Number
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Because the await happens inside the try, exceptions from the external-data
                // write also end up here.
                ExceptionHandler.Handle(_source, e);
            }
        }
    }
}
