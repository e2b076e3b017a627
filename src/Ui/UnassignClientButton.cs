/*
 * Drives a payment-screen button that detaches an order from the bonus system, keeping the
 * button's state in step with the order. Action unmarks the order and then reuses UpdateState to
 * refresh the button.
 */
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace LormeDor.Plugin.Front.UDS.Ui
{
    public static class UnassignClientButton
    {
        /// <summary>
        /// Guid.Empty until SetButtonId runs, so it must receive the registered button's id before
        /// UpdateState or Action.
        /// </summary>
        private static Guid _buttonId;

        public static void SetButtonId(Guid id)
        {
            _buttonId = id;
        }

        public static void UpdateState(IOrder order, IOperationService operationService)
        {
            // Only the fourth argument differs: true for a new order marked as using the bonus
            // system, false otherwise.
            if (order.Status == OrderStatus.New && BonusSystem.IsOrderWithClientUsesBonusSystem(order.Id))
            {
                operationService.UpdatePaymentScreenButtonState(_buttonId, null, null, true, null);
            }
            else
            {
                operationService.UpdatePaymentScreenButtonState(_buttonId, null, null, false, null);
            }
        }

        public static void Action((IOrder, IOperationService, IViewManager,
            ValueTuple<System.Guid, String, System.Boolean, String>) callback)
        {
            BonusSystem.UnmarkOrderAsClientUsesBonusSystem(callback.Item1);
            // Refreshing right after unmarking makes the same call pass false, since the order no
            // longer qualifies.
            UpdateState(callback.Item1, callback.Item2);
        }
    }
}
