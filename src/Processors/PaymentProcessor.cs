/*
 * Implements the front API payment type that applies bonus-system points to an order. CollectData
 * rejects orders with a zero sum, orders that already have this payment item, and payments started
 * from the order edit screen. OnPaymentAdded attaches guest information through ClientSearchMenu
 * and zeroes the new item. If bonuses stored in the order's external data are positive, it
 * rebuilds the UDS discount and sets the item from those bonuses; otherwise it deletes the item.
 * Pay and PaySilently send the closed-order data through ClosedOrderProcessor, but only on the
 * main terminal. ReturnPayment hands the order to ClosedOrderProcessor.Refund, and the cancel
 * methods only clear caches. _isOrderEditScreen is static and is written by OnScreenChange, so
 * every instance shares it.
 */
using System;
using System.Threading;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.Ui;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Get.Component.ExternalDataComponent;
using LormeDor.Plugin.Front.UDS.Properties;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;
using Resto.Front.Api.Data.Common;
using System.Net;

namespace LormeDor.Plugin.Front.UDS.Processors
{
    public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private readonly string _source = nameof(PaymentProcessor);

        /// <summary>
        /// Shared by all instances. It is written only by OnScreenChange and read by CollectData.
        /// </summary>
        private static bool _isOrderEditScreen;

        public string PaymentSystemKey { get; } = PaymentSettings.Key;

        public string PaymentSystemName { get; } = PaymentSettings.Name;

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => true;

        /// <summary>
        /// True only for an order edit screen that is not also a pay screen. Every other screen
        /// resets it to false.
        /// </summary>
        public static void OnScreenChange(IScreen obj)
        {
            bool isEditScreen = obj is IOrderEditScreen;
            bool isPayScreen = obj is IOrderPayScreen;

            if (isEditScreen && !isPayScreen)
            {
                _isOrderEditScreen = true;
            }
            else
            {
                _isOrderEditScreen = false;
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // The sum and duplicate checks run before the screen check, so their messages take
            // priority.
            ThrowIfPaymentItemNotValid(order);
            if (_isOrderEditScreen)
            {
                throw new PaymentActionFailedException("Нельзя добавлять предоплаты в UDS для обычных заказов/банкетов!");
            }
            // The result is discarded. The call runs only when the setting is on and a pre-check
            // has been printed.
            if (AppSettings.Default.CallUiByBillInReguralOrder && order.Status == OrderStatus.Bill)
            {
                bool _ = BonusSystem.IsOrderWithClientUsesBonusSystem(orderId);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Without an order id there is nothing to clear.
            if (orderId.HasValue)
            {
                CachesManager.RemoveFromCaches(orderId.Value);
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            if (orderId.HasValue)
            {
                CachesManager.RemoveFromCaches(orderId.Value);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // The order is reloaded here and after each edit below, because every operation
                // changes the order the API hands back.
                order = order.GetUpdatedOrder();
                // A tuple under this key means a client was already found for the order, so guest
                // information is refreshed. Otherwise the search dialog is shown.
                if (order.ExternalDataTryGetByKey(ClientSearchMenu.ExternalDataOrdersSumCacheKey, out (string code, PhoneInputDialogResult phoneInputResult, decimal orderSum, decimal discountAmount) data))
                {
                    try
                    {
                        ClientSearchMenu.RefreshGuestInformations(order, viewManager, operationService, data, true);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        // Both external data entries are removed so the next attempt starts
                        // without a guest, and then the payment fails.
                        viewManager.ShowErrorPopup("Невозможно повторно добавить гостя в заказ, информация о госте будет удалена, выйдите из заказа и повторите попытку!");
                        if (order.ExternalDataContains(OrderBonusesCache.ExternalDataOrdersBonusCache))
                        {
                            UdsExternalDataHelper.ExternalDataDelete<(string code, PhoneInputDialogResult phoneInputResult, decimal orderSum, decimal discountAmount)>(order, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache);
                        }
                        // Reloaded between the two deletions because the first one changes the
                        // order.
                        order = order.GetUpdatedOrder();
                        if (order.ExternalDataContains(ClientSearchMenu.ExternalDataOrdersSumCacheKey))
                        {
                            UdsExternalDataHelper.ExternalDataDelete<(string code, PhoneInputDialogResult phoneInputResult, decimal orderSum, decimal discountAmount)>(order, operationService, ClientSearchMenu.ExternalDataOrdersSumCacheKey);
                        }
                        throw new PaymentActionFailedException("Для корректного назначения баллов в UDS, удалите скидку и повторите попытку!");
                    }
                }
                else
                {
                    ClientSearchMenu.ShowDialog(order, operationService, viewManager);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Failures already meant for the cashier pass through unchanged. Any other error
                // is logged and wrapped below.
                throw;
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e, $"Unable to collect data for '{order.Number}' order");
                throw new PaymentActionFailedException($"Не удалось добавить тип оплаты '{PaymentSystemName}'.");
            }

            // One set of credentials is reused for all item deletions in this block.
            ICredentials credentials = IikoHelper.GetCredentials();
            try
            {
                order = order.GetUpdatedOrder();
                // The item is zeroed first. AddOrChangePaymentItem sets its real sum from the
                // bonus data later.
                SetPaymentSumZero(order, paymentItem, operationService);

                // data stays null when the key is missing, which leads to the branch that deletes
                // the item.
                order.ExternalDataTryGetByKey(OrderBonusesCache.ExternalDataOrdersBonusCache, out BonusData data);
                if (data != null && data.Total > 0)
                {
                    // An order with a printed pre-check must already contain the UDS discount,
                    // because it cannot be added at this point. The order is unmarked so it is no
                    // longer treated as a bonus order, and the zero-sum item is removed.
                    if (DiscountHelper.OrderMustContainsUdsDiscount(order.Id) && order.Status == OrderStatus.Bill && !DiscountHelper.TryGetUdsDiscountFromOrder(order, out _))
                    {
                        viewManager.ShowErrorPopup("Не удается добавить UDS скидку. Отмените пречек и выберите этот тип оплаты снова.");
                        BonusSystem.UnmarkOrderAsClientUsesBonusSystem(order);
                        operationService.DeletePaymentItem(paymentItem, order.GetUpdatedOrder(), credentials);
                        return;
                    }
                    // An existing UDS discount is deleted and added again so that it matches the
                    // current bonuses. This is not possible once a pre-check has been printed, and
                    // the zero-sum item is then removed.
                    if (DiscountHelper.TryGetUdsDiscountFromOrder(order, out IDiscountItem discountFromOrder))
                    {
                        order = order.GetUpdatedOrder();
                        if (order.Status == OrderStatus.Bill)
                        {
                            viewManager.ShowErrorPopup("Невозможно добавить платеж, так как по заказу напечатан пречек, перезайдите в заказ или отмените пречек!");
                            operationService.DeletePaymentItem(paymentItem, order, credentials);
                            return;
                        }
                        // The existing discount is removed so that AddOrReplaceUdsDiscountIfValid
                        // can apply one that matches the current bonuses.
                        operationService.DeleteDiscount(discountFromOrder, order, IikoHelper.GetCredentials());
                    }
                    order = order.GetUpdatedOrder();
                    DiscountHelper.AddOrReplaceUdsDiscountIfValid(order.Id, operationService);
                    order = order.GetUpdatedOrder();
                    // The payment item sum follows the discount, so it is set against the reloaded
                    // order.
                    IikoHelper.AddOrChangePaymentItem(order, operationService, data);
                }
                else
                {
                    order = order.GetUpdatedOrder();
                    // Without positive bonuses the zero-sum item is removed.
                    operationService.DeletePaymentItem(paymentItem, order, credentials);
                }
            }
            catch (Exception e)
            {
                // Any failure removes the payment item and aborts the payment.
                ExceptionHandler.Handle(_source, e, $"Unable to add payment for '{order.Number}' order.");
                order = order.GetUpdatedOrder();
                operationService.DeletePaymentItem(paymentItem, order, credentials);
                throw new PaymentActionFailedException("Платеж не был добавлен");
            }
        }

        /// <summary>
        /// Returning false means this payment type does not handle preliminary editing.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                Process(order);
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e, $"Unable to pay '{order.Number}' order.");
                // For a WebException, the cashier sees its message followed by the inner exception
                // message, if there is one. Other errors show a generic text.
                string message = e is WebException webEx ? e.Message + "\n" + webEx.InnerException?.Message : "Оплата не прошла";
                viewManager.ShowErrorPopup(message);
                throw new PaymentActionFailedException(message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, 
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                // Silent payment is refused while a UDS discount deletion is pending.
                if (DiscountHelper.IsOrderWaitingDiscountDeleting(order))
                {
                    throw new UserDefinedException("Заказ в ожидании удаления скидки UDS. Выйдите из заказа и попробуйте снова.");
                }
                Process(order);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(_source, e, $"Unable to pay '{order.Number}' order.");
                // A UserDefinedException keeps its own message. Anything else gets the generic
                // text.
                string message = e is UserDefinedException ? e.Message : "Оплата не прошла";
                throw new PaymentActionFailedException(message);
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, 
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // orderId must have a value. Refund runs without being awaited, so this method can
            // return before the refund is sent.
            ClosedOrderProcessor.Refund(PluginContext.Operations.GetOrderById(orderId.Value));
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, 
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (orderId.HasValue)
            {
                CachesManager.RemoveFromCaches(orderId.Value);
            }
        }

        /// <summary>
        /// A null lease keeps the remoting object alive for as long as the host process runs.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public void Dispose()
        {
        }

        private void ThrowIfPaymentItemNotValid(IOrder order)
        {
            // A zero-sum order fails, and so does an order that already holds this payment item.
            if (order.ResultSum == decimal.Zero)
            {
                throw new PaymentActionFailedException("Невозможно рассчитать бонусы, потому что сумма заказа равно нулю.");
            }

            if (IikoHelper.GetPaymentItem(order) != null)
            {
                throw new PaymentActionFailedException("Данный тип оплаты уже добавлен. Удалите его.");
            }
        }

        private void SetPaymentSumZero(IOrder order, IPaymentItem paymentItem,IOperationService operationService)
        {
            try
            {
                const decimal zero = 0;
                order = order.GetUpdatedOrder();
                // Sets every amount on the item to zero.
                operationService.ChangePaymentItemSum(zero, zero, zero, paymentItem, order, IikoHelper.GetCredentials());
                return;
            }
            catch (EntityModifiedException)
            {
                // On a concurrent change, it waits one second and retries with a reloaded order.
                // Retries continue as long as the exception recurs.
                Thread.Sleep(1000);
                SetPaymentSumZero(order, paymentItem, operationService);
            }
        }

        private void Process(IOrder order)
        {
            // Only the main terminal sends, and only for orders not yet in SentDataOrdersCache, so
            // a payment on another terminal reports nothing.
            if (BonusSystem.IsOrderWithClientUsesBonusSystem(order.Id) &&
                !SentDataOrdersCache.Current.Contains(order.Id) && UDSPlugin.IsMainTerminal)
            {
                ClosedOrderProcessor.ProcessOrderWithClientUsesBonusSystem(order);
            }
        }
    }
}
