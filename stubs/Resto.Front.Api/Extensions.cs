// Stand-in of the terminal's plug-in API (Resto.Front.Api): one-change helpers, each an edit
// session with a single change submitted at once.
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api.Extensions
{
	public static class OperationServiceExtensions
	{
		public static IPaymentItem AddPaymentItem(this IOperationService operations, decimal sum, string additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
		{
			var session = operations.CreateEditSession();
			var stub = session.AddPaymentItem(sum, additionalData, paymentType, order);
			return operations.SubmitChanges(credentials, session).Get(stub);
		}

		public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, decimal sumWithoutRounding, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
			=> Submit(operations, credentials, s => s.ChangePaymentItemSum(sum, sumWithoutRounding, maxSum, paymentItem, order));

		public static void DeletePaymentItem(this IOperationService operations, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
			=> Submit(operations, credentials, s => s.DeletePaymentItem(paymentItem, order));

		public static void AddFlexibleSumDiscount(this IOperationService operations, decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
			=> Submit(operations, credentials, s => s.AddFlexibleSumDiscount(sum, discountType, order));

		public static void DeleteDiscount(this IOperationService operations, IDiscountItem discountItem, IOrder order, ICredentials credentials)
			=> Submit(operations, credentials, s => s.DeleteDiscount(discountItem, order));

		private static void Submit(IOperationService operations, ICredentials credentials, Action<IEditSession> change)
		{
			var session = operations.CreateEditSession();
			change(session);
			operations.SubmitChanges(credentials, session);
		}
	}
}
