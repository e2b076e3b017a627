/*
 * Removes this plugin's bonus and order-data entries from an order's external data on a background
 * task, and resets the session-wide caches when a cafe session ends. RemoveFromCaches loads the
 * order once and then works in a loop. Before each delete it refreshes the order through
 * ExternalDataHelper.GetUpdatedOrder. It repeats the whole delete sequence until a pass completes
 * or an InvalidOperationException stops it.
 */
using System;
using System.Threading.Tasks;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using Get.Component.ExternalDataComponent;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Plugin.Front.UDS.Helpers
{
    public static class CachesManager
    {
        public static void RemoveFromCaches(Guid orderId)
        {
            var externalDataWasCleaned = false;
            // The order is read once here, on the caller's thread; the task then works only on
            // refreshed copies of it.
            var order = PluginContext.Operations.GetOrderById(orderId);

            // The task is neither returned nor awaited, so the method returns before the deletes
            // run and callers cannot wait for the cleanup.
            Task.Run(() =>
            {
                do
                {
                    // Exception types not caught below leave the loop and end the task.
                    try
                    {
                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        UdsExternalDataHelper.ExternalDataDelete<BonusData>(order, PluginContext.Operations, OrderBonusesCache.ExternalDataOrdersBonusCache);

                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        UdsExternalDataHelper.ExternalDataDelete<(string, PhoneInputDialogResult, decimal, decimal)>(order, PluginContext.Operations, OrderDataCache.OrdersDataCacheKey);

                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        externalDataWasCleaned = true;
                    }
                    catch (EntityModifiedException)
                    {
                        // Another change to the order happened between reading and deleting; the
                        // order is reloaded and the full sequence runs again, including a delete
                        // that may already have succeeded.
                        externalDataWasCleaned = false;
                        order = ExternalDataHelper.GetUpdatedOrder(order);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException)
                    {
                        // This ends the loop after logging, so any entry not yet deleted stays on
                        // the order.
                        externalDataWasCleaned = true;
                        PluginContext.Log.Error("Error in RemoveFromCaches.", ex);
                    }
                    catch (Exception ex) when (ex is EntityAlreadyInUseException)
                    {
                        // Retries with the same order snapshot, without reloading it.
                        externalDataWasCleaned = false;
                    }
                }
                while (!externalDataWasCleaned);
            });
        }

        public static void ClearCaches()
        {
            // Clear order cache, so next scan or client reading will not get error if we return our payment
            WebApi.BonusSystem.SentDataOrdersCache.Current.Clear();

            // Clear sent discounts verification cache after CafeSession
            WebApi.BonusSystem.SentTransactionsCache.Current.Clear();

            // Clearing cache with UDS discounts prices
            DeleteUdsDiscountOrdersCache.Current.Clear();

            // The flag is set only after all three caches are cleared.
            UDSPlugin.CafeSessionClosed = true;
        }
    }
}
