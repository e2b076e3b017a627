/*
 * Checks the guest side of the plugin against the in-memory UDS server. This covers finding a
 * guest by phone, code, card or barcode; the UDS discount and the UDS payment type; sending a
 * closed order as a purchase operation; refunds on storno or deletion; and the buttons and session
 * events that detach a guest. The plugin keeps its per-order state in the order's external data
 * under several cache keys, which Bonus, Sums and Stored read back. Some of these entries are
 * cleared in the background, so many checks wait for them. Changes to shared server state or
 * settings are undone in finally or using blocks.
 */
using System;
using System.Globalization;
using System.Linq;
using Get.Component.ExternalDataComponent;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Ui;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Terminal;
using Xunit;
using SumCache = System.ValueTuple<string, Resto.Front.Api.Data.View.PhoneInputDialogResult, decimal, decimal>;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>The guest, the UDS discount and payment, closed orders, refunds.</summary>
	public class LoyaltyTests : PluginTest
	{
		/// <summary>
		/// Phones of two seeded participants; Guest(phone) reads their current points.
		/// </summary>
		private const string Maria = "+79161234567";
		private const string Oleg = "+79031112233";

		public LoyaltyTests(PluginFixture host) : base(host) { }

		/// <summary>
		/// The guest and points data the plugin stores on the order; the tests treat null as no
		/// guest attached.
		/// </summary>
		private static BonusData Bonus(IOrder order) => Stored<BonusData>(order, OrderBonusesCache.ExternalDataOrdersBonusCache);
		/// <summary>
		/// SumCache is a value tuple and cannot be null, so the key is checked first and a missing
		/// entry becomes null. Item1 holds the guest's code, Item2 the phone dialog result and
		/// Item3 the order total.
		/// </summary>
		private static SumCache? Sums(IOrder order) => order.ExternalDataContains(ClientSearchMenu.ExternalDataOrdersSumCacheKey) ? Stored<SumCache>(order, ClientSearchMenu.ExternalDataOrdersSumCacheKey) : (SumCache?)null;

		/// <summary>A guest found by code who writes off points in the balance window, paid on the payment screen.</summary>
		private Order OrderWithPoints(decimal points, params (string, decimal)[] items)
		{
			var order = NewOrder(items);
			// The lookup alone leaves no payment because no points are chosen yet. The balance
			// window then sets the points, and the payment screen shows the UDS payment of that
			// sum.
			Assert.Null(PayByUds(order, "code 123456"));
			ChooseInBalanceWindow(order, "123456", points);
			T.ShowPaymentScreen(order);
			return order;
		}

		/// <summary>Closes a UDS guest's order and waits until it is sent and its guest caches are cleared.</summary>
		private ulong CloseAndSend(Order order)
		{
			PayRestAndClose(order);
			// The wait needs both conditions: the sent transaction and the cleared guest cache do
			// not appear at the same moment.
			WaitUntil(() => Stored<SentTransactionData>(order, SentTransactionsCache.SentTransactionsKey) != null && Bonus(order) == null);
			return Stored<SentTransactionData>(order, SentTransactionsCache.SentTransactionsKey).TransactionId;
		}

		[Fact]
		public void LookupByPhone_StoresSumsGuestAndOrderData()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89161234567");

			var sums = Sums(order).Value;
			// The number is kept in the dialog result as typed with an 8 prefix, while the stored
			// search value below is in +7 form.
			Assert.Equal("89161234567", sums.Item2.PhoneNumber);
			Assert.Equal(500m, sums.Item3);
			var bonus = Bonus(order);
			Assert.Equal("Мария Иванова", bonus.ClientName);
			Assert.Equal(ClientSearch.ByPhoneNumber, bonus.ClientSearchData.SearchType);
			Assert.Equal(Maria, bonus.ClientSearchData.SearchValue);
			Assert.Equal(500m, Stored<OrderData>(order, OrderDataCache.OrdersDataCacheKey).InitialResultSum);
		}

		[Fact]
		public void LookupByPhone_UnderACultureWithADecimalComma_SendsTheTotalWithADot()
		{
			var culture = CultureInfo.CurrentCulture;
			// ru-RU uses a decimal comma. The stored 399.6 equals 0.333 x 1200, so the total was
			// not misread on its way through the request.
			CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
			try
			{
				var order = NewOrder(("Сыр весовой", 0.333m));
				PayByUds(order, "phone 89161234567");
				Assert.Equal(399.6m, Bonus(order).PointsToWriteOff);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void Lookup_QrLinkCardAndBarcode_AllGiveTheGuestsCode()
		{
			// Barcode search is enabled only inside this block. Each of the three answer forms
			// must store the same guest code on the order and in the sum cache.
			using (Setting("BarcodeSearchEnabled", true))
			{
				foreach (var answer in new[] { "code https://uds.app/c/join?ref=123456", "card 123456", "barcode 123456" })
				{
					var order = NewOrder(("Борщ", 1));
					PayByUds(order, answer);
					Assert.Equal("123456", Stored<string>(order, ClientSearchMenu.ExternalDataOrderUDSCodeMap));
					Assert.Equal("123456", Sums(order).Value.Item1);
				}
			}
		}

		[Fact]
		public void Lookup_WrongCodeAndEmptyDialog_StoreNoGuest()
		{
			var messages = T.Messages.Count;
			var wrong = NewOrder(("Борщ", 1));
			Assert.Null(PayByUds(wrong, "code 999999"));
			Assert.Contains("[UDS Plugin] Код введен неправильно или уже использован.", MessagesSince(messages));
			Assert.Null(Sums(wrong));
			Assert.Null(Bonus(wrong));

			var empty = NewOrder(("Борщ", 1));
			// An empty answer leaves the order with no payment and no external data at all.
			Assert.Null(PayByUds(empty, ""));
			Assert.Empty(T.GetOrderById(empty.Id).Payments);
			Assert.Empty(((Order)T.GetOrderById(empty.Id)).ExternalData);
		}

		[Fact]
		public void Lookup_UnknownPhoneGetsANewClient_BlockedPhoneIsRefused()
		{
			var unknown = NewOrder(("Борщ", 1));
			PayByUds(unknown, "phone 89160000099");
			Assert.Equal("Новый пользователь", Bonus(unknown).ClientName);
			// A phone the server does not know gets a new-client name and no points to write off.
			Assert.Equal(0m, Bonus(unknown).AvailablePointsToWriteOff);

			var messages = T.Messages.Count;
			var blocked = NewOrder(("Борщ", 1));
			PayByUds(blocked, "phone 89990000000");
			// The error shown for a blocked guest combines the plugin's text with the server's
			// reason, and no guest data is stored.
			Assert.Contains(MessagesSince(messages), m => m.Contains("Unable to get client info by phone.") && m.Contains("Participant is blocked"));
			Assert.Null(Bonus(blocked));
		}

		[Fact]
		public void UdsDiscount_IsOnTheNewOrder_AndReplacedNotDoubled()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89031112233");
			// This guest's discount is 50 on the 500 total, leaving 450.
			Assert.Equal(50m, Bonus(order).DiscountAmount);
			Assert.Single(order.Discounts, d => d.DiscountType.Id == DiscountHelper.GetFlexibleUdsDiscountType().Id && d.Sum == 50m);
			Assert.Equal(450m, order.ResultSum);

			// A second call replaces the UDS discount instead of adding another, so the sum stays
			// 450.
			DiscountHelper.AddOrReplaceUdsDiscountIfValid(order.Id, T);
			Assert.Single(order.Discounts);
			Assert.Equal(450m, order.ResultSum);
		}

		[Fact]
		public void UdsPayment_WritesOffPoints_AndThePurchaseIsSentOnceOnClose()
		{
			var before = Guest(Maria).Points;
			var order = OrderWithPoints(100, ("Борщ", 2), ("Пакет", 1));
			Assert.Single(order.Payments, p => p.Type.Name == "UDS" && p.Sum == 100m);

			PayRestAndClose(order);
			// Purchases are matched by the order id in the request body; exactly one shows the
			// order was sent once.
			var purchases = Requests("POST /operations ").Where(r => r.Contains(order.Id.ToString())).ToArray();
			Assert.Single(purchases);
			// The 520 total is 500 plus the 20 item that is left out of loyalty. The 100 paid in
			// points leaves 420 in cash.
			Assert.Contains("\"receipt\":{\"cash\":420.0,\"points\":100.0,\"total\":520.0,\"number\":" + order.Number + ",\"skipLoyaltyTotal\":20.0}", purchases[0]);
			Assert.Contains("\"code\":\"123456\"", purchases[0]);
			// The guest earns 20 points, which is 5 per cent of 400: the 520 total less the 100 in
			// points and the 20 left out.
			Assert.Equal(before - 100 + 20, Guest(Maria).Points);
			WaitUntil(() => Stored<SentTransactionData>(order, SentTransactionsCache.SentTransactionsKey) != null);
		}

		[Fact]
		public void UdsPayment_WhosePurchaseUdsRefuses_LeavesTheOrderOpenAndUnsent()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89031112233");
			var cheques = T.Cheques.Count;
			var shown = Host.Shown.Count;

			// This guest has 100 points but the request asks for 500, so the server refuses. The
			// order must stay New with no cheque printed, no entry in the sent-orders cache and no
			// transaction stored.
			PayRestAndClose(order, false);
			Assert.Equal(OrderStatus.New, order.Status);
			Assert.Equal(cheques, T.Cheques.Count);
			Assert.Contains(Host.Shown.Skip(shown), s => s.StartsWith("[Ошибка] Unable to send closed with bonus regular order data") && s.Contains("Not enough points: 100 available, 500 requested"));
			Assert.False(SentDataOrdersCache.Current.Contains(order.Id));
			Assert.Null(Stored<SentTransactionData>(order, SentTransactionsCache.SentTransactionsKey));
		}

		[Fact]
		public void UdsPayment_IsRefused_ForZeroSum_ASecondOne_AndFromTheEditScreen()
		{
			// An order with no items has a zero sum, so a UDS payment cannot be calculated.
			var empty = T.OpenOrder();
			T.ShowPaymentScreen(empty);
			Assert.Null(T.AddPayment(empty, T.FindPaymentType("UDS"), 0));
			Assert.Contains("[Ошибка] Невозможно рассчитать бонусы, потому что сумма заказа равно нулю.", Host.Shown);

			var order = OrderWithPoints(50, ("Борщ", 1));
			// A UDS payment already exists on this order, so a second one is refused.
			Assert.Null(T.AddPayment(order, T.FindPaymentType("UDS"), 0));
			Assert.Contains("[Ошибка] Данный тип оплаты уже добавлен. Удалите его.", Host.Shown);

			var fromEdit = NewOrder(("Борщ", 1));
			// From the edit screen a UDS prepayment is refused, and no payment is added.
			T.ShowEditScreen();
			Assert.Null(T.AddPayment(fromEdit, T.FindPaymentType("UDS"), 0));
			Assert.Contains("[Ошибка] Нельзя добавлять предоплаты в UDS для обычных заказов/банкетов!", Host.Shown);
			Assert.Empty(fromEdit.Payments);
		}

		[Fact]
		public void UdsPayment_WithNothingChosen_IsRemoved()
		{
			var order = NewOrder(("Борщ", 1));
			Assert.Null(PayByUds(order, "code 123456"));
			Assert.Empty(order.Payments);
		}

		[Fact]
		public void ChangedTotal_IsRecalculatedOnThePaymentScreenAndBeforeTheBill()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89161234567");
			Assert.Equal(500m, Sums(order).Value.Item3);

			// A third portion raises the total to 750. Opening the payment screen notices the
			// change, shows the message and stores the new sum.
			T.AddItem(order, T.FindProduct("Борщ"), 1);
			var shown = Host.Shown.Count;
			T.ShowPaymentScreen(order);
			Assert.Contains("[UDS] Сумма заказа была изменена, сумма баллов для списания будет рассчитана заново!", Host.Shown.Skip(shown));
			Assert.Equal(750m, Sums(order).Value.Item3);

			T.AddItem(order, T.FindProduct("Борщ"), 1);
			// A fourth portion makes 1000, and printing the bill updates both the sum cache and
			// the stored initial result sum.
			Assert.True(T.PrintBill(order));
			Assert.Equal(1000m, Sums(order).Value.Item3);
			Assert.Equal(1000m, Stored<OrderData>(order, OrderDataCache.OrdersDataCacheKey).InitialResultSum);
		}

		[Fact]
		public void BeforeBill_OpensTheLookupByItselfWhenSetOn_AndACancelledBillIsLogged()
		{
			const string prompt = "[UDS] Введите номер телефон клиента";
			var plain = NewOrder(("Борщ", 1));
			var shown = Host.Shown.Count;
			// With the setting off, printing a bill opens no guest lookup.
			T.PrintBill(plain);
			Assert.DoesNotContain(Host.Shown.Skip(shown), s => s.StartsWith(prompt));

			using (Setting("CallUiByBillInReguralOrder", true))
			{
				var order = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000030");
				T.AddItem(order, T.FindProduct("Борщ"), 1);
				// The answer is queued before printing because the lookup dialog opens during the
				// bill.
				Host.Answers.Enqueue("phone 89161234567");
				Assert.True(T.PrintBill(order));
				Assert.Contains(Host.Shown.Skip(shown), s => s.StartsWith(prompt));
				Assert.Equal("Мария Иванова", Bonus(order).ClientName);

				// Cancelling the bill returns the order to New and writes the bill processor's log
				// line.
				T.CancelBill(order);
				Assert.Equal(OrderStatus.New, order.Status);
				Assert.Contains(T.LogLines.ToArray(), l => l.EndsWith($"[Bill Processor] Bill for order '{order.Number}' was cancelled."));
			}
		}

		[Fact]
		public void ClosedCourierOrderWithoutGuest_IsSentByItsPhone()
		{
			var order = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000040");
			T.AddItem(order, T.FindProduct("Борщ"), 2);
			PayRestAndClose(order);
			WaitUntil(() => Requests("POST /operations ").Any(r => r.Contains("\"phone\":\"+79160000040\"")));
			// A courier order with no guest is sent by its phone, and the server credits 5 per
			// cent of 500, which is 25 points.
			Assert.Equal(5m * 500 / 100, Guest("+79160000040").Points);

			var withoutUser = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000041");
			T.AddItem(withoutUser, T.FindProduct("Борщ"), 2);
			// Without a cashier or waiter the order cannot be sent, so the plugin only logs a
			// request to save without payment.
			withoutUser.Cashier = withoutUser.Waiter = null;
			PayRestAndClose(withoutUser);
			Assert.Contains(T.LogLines.ToArray(), l => l.Contains("Сохраните без оплаты для авторизации в UDS!"));
			Assert.DoesNotContain(Requests("POST /operations "), r => r.Contains("+79160000041"));
		}

		[Fact]
		public void ClosedGuestOrder_WithoutAPaymentTypeNamedUds_IsSentWithoutPoints()
		{
			var uds = T.FindPaymentType("UDS");
			// With the payment type renamed there is no type named UDS; the name is restored in
			// finally.
			uds.Name = "Баллы";
			var order = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000070");
			try
			{
				using (Setting("CallUiByBillInReguralOrder", true))
				{
					T.AddItem(order, T.FindProduct("Борщ"), 2);
					Host.Answers.Enqueue("phone 89161234567");
					T.PrintBill(order);
					PayRestAndClose(order);
				}
			}
			finally
			{
				uds.Name = "UDS";
			}
			WaitUntil(() => Requests("POST /operations ").Any(r => r.Contains(order.Id.ToString())));
			// The guest's purchase is still sent, but with zero points.
			Assert.Contains("\"points\":0.0", Requests("POST /operations ").Single(r => r.Contains(order.Id.ToString())));
		}

		[Fact]
		public void StornoOfASentOrder_RefundsItOnce()
		{
			var before = Guest(Maria).Points;
			var order = OrderWithPoints(100, ("Борщ", 2));
			var transaction = CloseAndSend(order);
			Assert.Equal(before - 100 + 20, Guest(Maria).Points);

			// The storno records the original order id, and exactly one refund restores the
			// guest's balance.
			var storno = T.StornoOrder(order);
			Assert.Equal(order.Id, storno.StornedOrderId);
			Assert.Single(Requests($"POST /operations/{transaction}/refund"));
			Assert.Equal(before, Guest(Maria).Points);

			var refunding = OrderWithPoints(100, ("Борщ", 2));
			var refundingTransaction = CloseAndSend(refunding);
			// The order is marked in the refund cache beforehand, so its storno sends no refund
			// request.
			SentTransactionsCache.RefundTransactionsCache.Add(refunding.Id);
			T.StornoOrder(refunding);
			Assert.Empty(Requests($"POST /operations/{refundingTransaction}/refund"));
		}

		[Fact]
		public void DeletingASentOrderRefundsIt_AndARefusedRefundAsksForAManualOne()
		{
			var before = Guest(Maria).Points;
			var deleted = OrderWithPoints(100, ("Борщ", 2));
			// The purchase is sent directly, without closing the order, so that deleting the order
			// is what triggers the refund.
			WebClientBonusSystem.Current.SendClosedWithBonusOrderData(deleted, deleted.Cashier);
			var transaction = Stored<SentTransactionData>(deleted, SentTransactionsCache.SentTransactionsKey).TransactionId;
			Assert.True(T.DeleteOrder(deleted));
			Assert.Single(Requests($"POST /operations/{transaction}/refund"));
			Assert.Equal(before, Guest(Maria).Points);

			var order = OrderWithPoints(100, ("Борщ", 2));
			CloseAndSend(order);
			var messages = T.Messages.Count;
			// A changed server password makes the refund fail. The plugin then asks for a manual
			// refund, and the password is set back in finally.
			Host.Uds.State.Password = "changed";
			try
			{
				T.StornoOrder(order);
			}
			finally
			{
				Host.Uds.State.Password = "secret";
			}
			Assert.Contains(MessagesSince(messages), m => m.StartsWith("[UDS Plugin] Не удалось осуществить возврат в UDS. Необходимо осуществить возврат в UDS Бизнес в ручную."));
		}

		[Fact]
		public void OrderEditButton_RemovesTheGuest_ButNotWhileTheBillIsPrinted()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89031112233");
			Assert.NotEmpty(order.Discounts);
			// The edit button removes the UDS discount at once; the guest caches are cleared in
			// the background, hence the wait.
			T.PressOrderEditButton("UDS отвязать гостя от заказа", order);
			Assert.Empty(order.Discounts);
			WaitUntil(() => Bonus(order) == null && Sums(order) == null);

			var billed = NewOrder(("Борщ", 2));
			PayByUds(billed, "phone 89031112233");
			T.PrintBill(billed);
			// Once the bill is printed, the guest cannot be detached until the bill is cancelled,
			// and the guest data stays.
			T.PressOrderEditButton("UDS отвязать гостя от заказа", billed);
			Assert.Contains("[Ошибка] Для удаления информации о госте отмените пречек!", Host.Shown);
			Assert.NotNull(Bonus(billed));
		}

		[Fact]
		public void PaymentScreenButton_IsForANewOrderWithAGuest_AndUnmarksIt()
		{
			bool Enabled() => T.PaymentScreenButtons.Single(b => b.Caption == "UDS отвязать гостя").IsEnabled;
			var plain = NewOrder(("Борщ", 1));
			// An order without a guest has the button disabled, and pressing it returns false.
			T.ShowPaymentScreen(plain);
			Assert.False(Enabled());
			Assert.False(T.PressPaymentScreenButton("UDS отвязать гостя", plain));

			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "phone 89031112233");
			T.ShowPaymentScreen(order);
			Assert.True(Enabled());
			Assert.True(T.PressPaymentScreenButton("UDS отвязать гостя", order));
			WaitUntil(() => order.Discounts.Count == 0 && Bonus(order) == null);
			// The caches are cleared in the background: the state follows at the latest when the screen opens again.
			T.ShowPaymentScreen(order);
			Assert.False(Enabled());
		}

		[Fact]
		public void CafeSessionClosing_ClearsCachesAndStopsReporting_OpeningResumesIt()
		{
			var sent = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000051");
			T.AddItem(sent, T.FindProduct("Борщ"), 1);
			PayRestAndClose(sent);
			// After the courier order is closed, its id is in the sent-orders cache.
			Assert.True(SentDataOrdersCache.Current.Contains(sent.Id));

			// Closing the session clears that cache, and orders closed while it is closed are not
			// sent; reopening in finally resumes sending.
			T.CloseCafeSession();
			try
			{
				Assert.False(SentDataOrdersCache.Current.Contains(sent.Id));
				var unsent = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000052");
				T.AddItem(unsent, T.FindProduct("Борщ"), 1);
				PayRestAndClose(unsent);
				Assert.DoesNotContain(Requests("POST /operations "), r => r.Contains("+79160000052"));
			}
			finally
			{
				T.OpenCafeSession();
			}
			Assert.False(UDSPlugin.CafeSessionClosed);
			var after = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000053");
			T.AddItem(after, T.FindProduct("Борщ"), 1);
			PayRestAndClose(after);
			// After reopening, the new order is sent exactly once.
			Assert.Single(Requests("POST /operations "), r => r.Contains("+79160000053"));
		}

		[Fact]
		public void EmergencyCancelAndReturnWithoutOrder_ClearTheOrdersCaches()
		{
			var processor = UDSPlugin.PaymentSystemUDS;
			var cancelled = NewOrder(("Борщ", 1));
			PayByUds(cancelled, "phone 89161234567");
			// Both calls pass a zero sum and empty ids, and each must clear the order's guest and
			// order-data caches in the background.
			processor.EmergencyCancelPayment(0, cancelled.Id, Guid.Empty, Guid.Empty, null, T.Cashier, T, T.ViewManager, T);
			WaitUntil(() => Bonus(cancelled) == null && !cancelled.ExternalDataContains(OrderDataCache.OrdersDataCacheKey));

			var returned = NewOrder(("Борщ", 1));
			PayByUds(returned, "phone 89161234567");
			processor.ReturnPaymentWithoutOrder(0, returned.Id, Guid.Empty, null, T.Cashier, T, T.ViewManager);
			WaitUntil(() => Bonus(returned) == null && !returned.ExternalDataContains(OrderDataCache.OrdersDataCacheKey));
		}
	}
}
