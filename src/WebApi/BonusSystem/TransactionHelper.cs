/*
 * Builds transaction request bodies for an order from its cashier or waiter, its stored totals and
 * the bonus data kept in its external data. CreateTransactionForOrder reads the bonus data and
 * order data by key. It returns null when no bonus data is stored, and it zeroes the points to
 * write off when the order was not closed with the expected payment type.
 * CreateTransactionForDeliveryOrderWithoutBonus uses the order's current data, zero points and the
 * delivery phone. Both use the order id as the nonce, so repeated requests for the same order
 * share it.
 */
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Get.Component.ExternalDataComponent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem {
    public static class TransactionHelper {
        public static TransactionRequest CreateTransactionForOrder( IOrder order ) {
            ExternalDataHelper.ExternalDataTryGetByKey( order, OrderBonusesCache.ExternalDataOrdersBonusCache,
                out BonusData mayBeBonusData );
            // The points are saved before the payment-type check can zero them, so the no-user
            // branch below can restore the original value.
            var pointsToWriteOff = mayBeBonusData?.PointsToWriteOff ?? 0.0M;
            ExternalDataHelper.ExternalDataTryGetByKey( order, OrderDataCache.OrdersDataCacheKey, out OrderData orderData );
            if ( mayBeBonusData == null ) return null;
            // Zeroing here changes the fetched BonusData object, so both GetAmountToBePaid and the
            // receipt's points see 0.
            if ( !IikoHelper.WasOrderClosedWithProperPaymentType( order, mayBeBonusData ) ) {
                mayBeBonusData.PointsToWriteOff = 0.0M;
            }
            var amountToBePaid = BonusSystemService.BonusSystem.GetAmountToBePaid( orderData, mayBeBonusData );
            var user = order.Cashier ?? order.Waiter;
            // With neither a cashier nor a waiter, the discount found on the order is deleted and
            // the saved points are restored. PaymentActionFailedException then stops the payment.
            if ( user == null ) {
                if ( DiscountHelper.TryGetUdsDiscountFromOrder( order, out var udsDiscount ) ) {
                    DiscountHelper.DeleteUdsDiscount( order, udsDiscount, PluginContext.Operations );
                }

                mayBeBonusData.PointsToWriteOff = pointsToWriteOff;

                throw new PaymentActionFailedException( "Сохраните без оплаты для авторизации в UDS!" );
            }
            // In the receipt, total is the initial sum and cash is the amount to be paid; an
            // ignorable sum of 0 becomes null through ReceiptBase. A phone search fills
            // Participant and a code search fills Code. Any other search type leaves both null.
            return new TransactionRequest {
                Nonce = order.Id.ToString(),
                Cashier = new Cashier( user.Id, user.Name ),
                Receipt = new Receipt( order.Number, orderData.InitialResultSum, amountToBePaid, mayBeBonusData.PointsToWriteOff,
                    orderData.IgnorableProductsSum ),
                Participant = mayBeBonusData.ClientSearchData.SearchType == ClientSearch.ByPhoneNumber ? new Participants {
                    Phone = mayBeBonusData.ClientSearchData.SearchValue
                } : null,
                Code = mayBeBonusData.ClientSearchData.SearchType == ClientSearch.ByCode ? mayBeBonusData.ClientSearchData.SearchValue : null
            };
        }

        public static TransactionRequest CreateTransactionForDeliveryOrderWithoutBonus( IOrder order ) {
            var orderData = IikoHelper.GetOrderCurrentData( order );
            // A new BonusData with zero points makes the amount to be paid cover the whole order
            // with no write-off.
            var udsBonusData = new BonusData { PointsToWriteOff = 0.0M };
            var amountToBePaid = BonusSystemService.BonusSystem.GetAmountToBePaid( orderData, udsBonusData );
            var deliveryOrder = order as IDeliveryOrder;
            var user = order.Cashier != null ? order.Cashier : order.Waiter;
            // With neither a cashier nor a waiter the payment fails with the same message as above.
            if ( user == null ) {
                throw new PaymentActionFailedException( "Сохраните без оплаты для авторизации в UDS!" );
            }
            // The participant phone and the receipt number come from the delivery view of the
            // order, not from stored bonus data.
            return new TransactionRequest {
                Nonce = order.Id.ToString(),
                Participant = new Participants {
                    Phone = deliveryOrder.Phone
                },
                Cashier = new Cashier( user.Id, user.Name ),
                Receipt = new Receipt( deliveryOrder.Number, orderData.InitialResultSum, amountToBePaid, udsBonusData.PointsToWriteOff,
                    orderData.IgnorableProductsSum ),
            };
        }
    }
}
