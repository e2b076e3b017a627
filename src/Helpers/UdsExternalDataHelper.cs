/*
 * Wraps the external data component's add, update and delete calls for an order, with retries
 * chosen by the text of the exception message. The awaitable methods refresh the order, call the
 * component, and then pause two seconds. On version or in-use conflicts they wait a second and
 * call themselves again, while other component errors are only logged. The async void methods call
 * the component through an operation service and pass some conflicts on to the awaitable methods,
 * so their callers cannot await them or see the outcome. Deletes are remembered by order id, so a
 * later delete for the same id is skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Exceptions;
using Get.Component.ExternalDataComponent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Plugin.Front.UDS.Helpers
{
    public class UdsExternalDataHelper
    {
        /// <summary>
        /// Source name passed to ExceptionHandler with each unexpected error.
        /// </summary>
        private const string _source = "ExternalDataHelper";
        /// <summary>
        /// Order ids whose data was already deleted; a later delete for the same id returns at
        /// once. Static, so it is shared by every caller for the plugin's lifetime and never
        /// cleared; each use locks it.
        /// </summary>
        private static readonly List<Guid> _deletedExternalData = new List<Guid>();

        public static async Task ExternalDataTryAdd<T>(IOrder order, string externalDataKey, T orderData)
        {
            try
            {
                // Each attempt works on a freshly fetched order.
                await ExternalDataHelper.ExternalDataTryAdd(ExternalDataHelper.GetUpdatedOrder(order), IikoHelper.GetCredentials(), externalDataKey, orderData);
                // Even after success, the awaiting caller is held for two seconds before the task
                // completes.
                await Task.Delay(2000);
            }
            catch (ExternalDataComponentException ex)
            {
                // Conflicts are retried by calling itself after a one-second wait, as long as
                // those messages keep recurring; each retry fetches the order again.
                if (ex.Message.Contains("Versioned entity") || ex.Message.Contains("One or more objects used in edit session are already in use"))
                {
                    await Task.Delay(1000);
                    await ExternalDataTryAdd(order, externalDataKey, orderData);
                }
                else if (ex.Message.Contains("Cannot change external data of deleted order"))
                {
                    // A deleted order is logged and not retried.
                    PluginContext.Log.Error(
                        $"InvalidOperationException. Order {order.Number} (id: {order.Id}) not found or already deleted from iikoFront.");
                }
                else
                {
                    PluginContext.Log.Error(
                        $"ExternalDataComponentException. Order {order.Number} (id: {order.Id}). {ex.Message}.");
                }
            }
            catch (Exception e)
            {
                // Other errors go to ExceptionHandler and are not rethrown, so the returned task
                // still completes normally.
                ExceptionHandler.Handle(_source, e,
                    $"Failed to added external data. Order '{order.Number}' (id: {order.Id}).");
            }
        }
        
        public static async Task ExternalDataTryDelete<T>(IOrder order, Guid orderId, string externalDataKey)
        {
            try
            {
                lock (_deletedExternalData)
                {
                    if (_deletedExternalData.Contains(orderId))
                        return;
                }
                
                // The id is recorded only after the component call returns without throwing.
                await ExternalDataHelper.ExternalDataTryDelete(ExternalDataHelper.GetUpdatedOrder(order), IikoHelper.GetCredentials(), externalDataKey);
                
                lock (_deletedExternalData)
                    _deletedExternalData.Add(orderId);

                await Task.Delay(2000);
            }
            catch (ExternalDataComponentException ex)
            {
                if (ex.Message.Contains("Versioned entity") || ex.Message.Contains("One or more objects used in edit session are already in use"))
                {
                    await Task.Delay(1000);
                    
                    // Removing the id keeps the early-return check from stopping the retry below.
                    lock (_deletedExternalData)
                    {
                        if (_deletedExternalData.Contains(orderId))
                            _deletedExternalData.Remove(orderId);
                    }
                    
                    await ExternalDataTryDelete<T>(order, orderId, externalDataKey);
                }
                else if (ex.Message.Contains("Cannot change external data of deleted order"))
                {
                    PluginContext.Log.Error(
                        $"InvalidOperationException. Order {order.Number} (id: {order.Id}) not found or already deleted from iikoFront.");
                }
                else
                {
                    PluginContext.Log.Error(
                        $"ExternalDataComponentException. Order {order.Number} (id: {order.Id}). {ex.Message}.");
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e,
                    $"Failed to delete external order data. Order '{order.Number}' (id: {order.Id}).");
            }
        }

        /// <summary>
        /// Async void, so the caller cannot await the call; errors are handled inside.
        /// </summary>
        public static async void ExternalDataAddOrUpdate<T>(IOrder order, IOperationService operationService, string externalDataKey, T orderData)
        {
            try
            {
                order = ExternalDataHelper.GetUpdatedOrder(order);
                ExternalDataHelper.ExternalDataAddOrUpdate(order, operationService, IikoHelper.GetCredentials(), externalDataKey, orderData);
            }
            catch (ExternalDataComponentException ex)
            {
                // A version conflict is retried at once, with no wait, on the order fetched above.
                if (ex.Message.Contains("Versioned entity"))
                {
                    ExternalDataAddOrUpdate(order, operationService, externalDataKey, orderData);
                }
                else if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                {
                    // An in-use conflict falls back to the awaitable add after a one-second wait.
                    await Task.Delay(1000);
                    await ExternalDataTryAdd(order, externalDataKey, orderData);
                }
                else if (ex.Message.Contains("Cannot change external data of deleted order"))
                {
                    PluginContext.Log.Error(
                        $"InvalidOperationException. Order {order.Number} (id: {order.Id}) not found or already deleted from iikoFront.");
                }
                else
                {
                    PluginContext.Log.Error(
                        $"ExternalDataComponentException. Order {order.Number} (id: {order.Id}). {ex.Message}.");
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e,
                    $"Failed to added external data. Order '{order.Number}' (id: {order.Id}).");
            }
        }

        public static async void ExternalDataDelete<T>(IOrder order, IOperationService operationService, string externalDataKey)
        {
            // Serves as a flag that only the entity-conflict catch sets, so the wait and retry run
            // after the try statement.
            int idleCount = 0;
            
            try
            {
                order = ExternalDataHelper.GetUpdatedOrder(order);
                ExternalDataHelper.ExternalDataDelete(order, operationService, IikoHelper.GetCredentials(), externalDataKey);
            }
            catch (ExternalDataComponentException ex)
            {
                if (ex.Message.Contains("Versioned entity"))
                {
                    // Waits without blocking the calling thread, as the other branches do.
                    await Task.Delay(1000);
                    // The retry is itself async void, so this call does not wait for it to finish.
                    ExternalDataDelete<T>(order, operationService, externalDataKey);
                }
                else if (ex.Message.Contains("Cannot change external data of deleted order"))
                {
                    PluginContext.Log.Error(
                        $"InvalidOperationException. Order {order.Number} (id: {order.Id}) not found or already deleted from iikoFront.");
                }
                else
                {
                    PluginContext.Log.Error(
                        $"ExternalDataComponentException. Order {order.Number} (id: {order.Id}). {ex.Message}.");
                }
            }
            catch (Exception e) when (e is EntityModifiedException || e is EntityAlreadyInUseException)
            {
                // Entity modified or in use: the wait and the retry through ExternalDataTryDelete
                // run below.
                idleCount = 1;
            }
            catch (InvalidOperationException)
            {
                // Logged as an order that is missing or already deleted, and not retried.
                PluginContext.Log.Error(
                    $"InvalidOperationException. Order {order.Number} (id: {order.Id}) not found or already deleted from iikoFront.");
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e,
                    $"Failed to deleted external data. Order '{order.Number}' (id: {order.Id}).");
            }

            if (idleCount == 1)
            {
                await Task.Delay(1000);
                // Passes the refreshed order's own id, so the delete is skipped if that id was
                // already recorded as deleted.
                await ExternalDataTryDelete<T>(order, order.Id, externalDataKey);
            }
        }
    }
}
