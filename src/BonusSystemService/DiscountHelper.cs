/*
 * Manages the UDS flexible-sum discount, whose type is the one with id FlexibleDiscountId from the
 * settings. AddOrReplaceUdsDiscountIfValid applies BonusData.DiscountAmount to New orders. Removal
 * is asynchronous: the queue's OrderAdded event reaches OnDeleteDiscountOrderAdded, which waits a
 * second and then starts DeleteUdsDiscount. That method retries in the background until the
 * discount is gone and then takes the order out of the queue.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Get.Component.ExternalDataComponent;

using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.Ui;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;

using PluginExceptionHandler = LormeDor.Plugin.Front.UDS.Exceptions.ExceptionHandler;

namespace LormeDor.Plugin.Front.UDS.BonusSystemService
{
    public static class DiscountHelper
    {
        private const string _source = "DiscountHelper";

        /// <summary>
        /// Acts only when the stored DiscountAmount is above 0 and the order status is New; any
        /// other status does nothing.
        /// </summary>
        public static void AddOrReplaceUdsDiscountIfValid(Guid orderId, IOperationService operationService)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            ExternalDataHelper.ExternalDataTryGetByKey(order, OrderBonusesCache.ExternalDataOrdersBonusCache,
                out BonusSystemService.Models.BonusData bonusData);
            if (!OrderMustContainsUdsDiscount(orderId))
                return;


            if (order.Status == OrderStatus.New)
            {
                PluginLogger.Current.LogInfo(_source, $"Adding UDS discount amount '{bonusData.DiscountAmount}' added to order '{order.Number}'.");

                IDiscountType discount = GetFlexibleUdsDiscountType();

                // Any existing UDS discount is deleted first, so the order ends up with a single
                // UDS discount for the new amount.
                if (TryGetUdsDiscountFromOrder(order, out IDiscountItem discountItem))
                {
                    operationService.DeleteDiscount(discountItem, order, IikoHelper.GetCredentials());
                }

                // The order is fetched again so that the add works on its state after the
                // deletion.
                order = operationService.GetOrderById(order.Id);
                operationService.AddFlexibleSumDiscount(bonusData.DiscountAmount, discount, order, IikoHelper.GetCredentials());
                PluginLogger.Current.LogInfo(_source, "UDS discount added.");

                order = PluginContext.Operations.GetOrderById(orderId);

                // When a UDS code is mapped to the order, the sums cache stores a tuple of the
                // code, a null phone result, the order's ResultSum and the applied UDS discount
                // sum.
                if (ExternalDataHelper.ExternalDataTryGetByKey<string>(order, ClientSearchMenu.ExternalDataOrderUDSCodeMap, out string code))
                {
                    UdsExternalDataHelper.ExternalDataAddOrUpdate(order, operationService, ClientSearchMenu.ExternalDataOrdersSumCacheKey,
                        (code, (PhoneInputDialogResult)null, order.ResultSum, order.AppliedDiscounts.FirstOrDefault(d => d.Discount.DiscountType.Id == GetFlexibleUdsDiscountType().Id).DiscountSum));
                }

                return;
            }
        }

        /// <summary>
        /// Runs on the pool thread raised by OrderAdded and waits one second before reading the
        /// order. If no UDS discount is found, nothing is deleted.
        /// </summary>
        public static void OnDeleteDiscountOrderAdded(Guid orderId)
        {
            Task.Delay(1000).Wait();
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            if (TryGetUdsDiscountFromOrder(order, out IDiscountItem discountItem))
            {
                DeleteUdsDiscount(order, discountItem, PluginContext.Operations);
            }
        }

        /// <summary>
        /// True when any positive discount is of a type other than the named rounding type (name
        /// compared case-insensitively). Two positive discounts, one of them rounding, give counts
        /// 2 and 1, so true. Only a rounding discount gives 1 and 1, so false. Zero-sum discounts
        /// are ignored.
        /// </summary>
        public static bool IsOrderContainDiscounts(IOrder order)
        {
            if (order.AppliedDiscounts.Count <= 0) return false;
            int appliedDiscountsLength = order.AppliedDiscounts.Count(x => x.DiscountSum > 0);
            int roundItemDiscountLength = order.AppliedDiscounts.Count(x => x.DiscountSum > 0 && string.Equals(x.Discount.DiscountType.Name, "Округление в пользу гостя", StringComparison.OrdinalIgnoreCase));
            return appliedDiscountsLength != roundItemDiscountLength;
        }

        public static bool IsOrderWaitingDiscountDeleting(IOrder order) => DeleteUdsDiscountOrdersCache.Current.Contains(order);

        public static IDiscountType GetFlexibleUdsDiscountType() => PluginContext.Operations.GetDiscountTypeById(Properties.AppSettings.Default.FlexibleDiscountId);

        public static bool OrderMustContainsUdsDiscount(Guid orderId)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            ExternalDataHelper.ExternalDataTryGetByKey(order, OrderBonusesCache.ExternalDataOrdersBonusCache,
                out BonusSystemService.Models.BonusData bonusData);
            // Missing bonus data makes the comparison null, which gives false.
            return bonusData?.DiscountAmount > 0;
        }

        public static bool TryGetUdsDiscountFromOrder(IOrder order, out IDiscountItem discountItem)
        {
            // Returns the first discount whose type id matches the UDS flexible discount type.
            IDiscountItem orderDiscount = order.Discounts.FirstOrDefault(x => x.DiscountType.Id == GetFlexibleUdsDiscountType().Id);
            if (orderDiscount != null)
            {
                discountItem = orderDiscount;
                return true;
            }

            discountItem = null;
            return false;
        }

        /// <summary>
        /// Returns at once; the loop runs on a background task. Each pass fetches the order again,
        /// cancels the bill if the status is Bill, and deletes the discount. It retries every
        /// second while the order is in use elsewhere.
        /// </summary>
        public static void DeleteUdsDiscount(IOrder order, IDiscountItem discountItem, IOperationService operationService)
        {
            bool notificationShowed = false;
            Task.Run(() =>
            {
                PluginLogger.Current.LogInfo(_source, $"Deleting UDS discount from order '{order.Number}'.");
                bool deletingDiscount = false;
                do
                {
                    try
                    {
                        order = operationService.GetOrderById(order.Id);

                        if (order.Status == OrderStatus.Bill)
                        {
                            operationService.CancelBill(IikoHelper.GetCredentials(), order);
                        }

                        order = operationService.GetOrderById(order.Id);

                        // A deleted order ends the task before the id is removed from the queue.
                        if (order.Status == OrderStatus.Deleted)
                        {
                            return;
                        }

                        operationService.DeleteDiscount(discountItem, order, IikoHelper.GetCredentials());
                    }
                    catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
                    {
                        if (!notificationShowed)
                        {
                            // The "order in use" error message is shown only once per
                            // DeleteUdsDiscount call.
                            PluginContext.Operations.AddErrorMessage($"В заказе '{order.Number}' есть UDS скидка. Выйдите из заказа, чтобы она удалилась.", "UDS");
                            notificationShowed = true;
                        }
                        Task.Delay(1000).Wait();
                        continue;
                    }
                    catch (Exception e)
                    {
                        // Any other exception is handled and then ends the loop as if the deletion
                        // were done, so the order still leaves the queue.
                        PluginExceptionHandler.Handle(_source, e);
                    }

                    deletingDiscount = true;
                } while (!deletingDiscount);
                DeleteUdsDiscountOrdersCache.Current.Remove(order);
                PluginLogger.Current.LogInfo(_source, $"UDS discount deleted from order '{order.Number}'.");
            });
        }
    }
}
