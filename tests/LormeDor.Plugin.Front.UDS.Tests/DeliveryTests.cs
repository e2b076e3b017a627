/*
 * Checks how the plugin turns UDS delivery orders held in the in-memory server state into terminal
 * delivery orders, confirms them back to UDS and completes them when they close. Each test first
 * waits in Created for the timer's first poll. It then reads UDS-side states by order id from
 * Host.Uds.State.DeliveryOrders and compares the terminal orders' items, sums, payments and client
 * data with fixed figures. Manual polls through the plugin menu button are checked for duplicates
 * and for orders that must stay untouched. Any row a test adds to the shared state is removed
 * again in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Get.Component.ExternalDataComponent;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Terminal;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>UDS delivery orders created in the terminal, confirmed, and completed on close.</summary>
	public class DeliveryTests : PluginTest
	{
		/// <summary>
		/// Caption of the plugin menu button that runs a poll outside the timer.
		/// </summary>
		private const string GetDeliveries = "UDS: Получить доставки";

		public DeliveryTests(PluginFixture host) : base(host) { }

		/// <summary>
		/// Single throws when the id is missing or appears twice, so an unseeded id fails the test
		/// instead of returning null.
		/// </summary>
		private string UdsState(long id) => (string)Host.Uds.State.DeliveryOrders.Single(o => (long)o["id"] == id)["order"]["state"];

		/// <summary>
		/// Orders from any other origin are ignored, so only orders made from UDS rows are counted.
		/// </summary>
		private DeliveryOrder[] FromUds() => T.Orders.OfType<DeliveryOrder>().Where(o => o.OriginName == "UDS").ToArray();

		/// <summary>The timer's first poll at start creates the two orders this terminal takes.</summary>
		private DeliveryOrder[] Created()
		{
			// The order count alone does not show that the confirmation reached UDS, so the wait
			// also requires order 9002 to have left NEW; 60 is passed as WaitUntil's limit.
			WaitUntil(() => FromUds().Length >= 2 && UdsState(9002) != "NEW", 60);
			return FromUds();
		}

		/// <summary>
		/// Example of the format: a sized product with amount 1 and price 550 renders as "Маргарита
		/// 30 см 1x550". Amounts keep up to three decimals and prices up to two, and a compound
		/// item shows its primary component's price. Any item that is not a ProductItem is cast to
		/// CompoundItem.
		/// </summary>
		private static string Items(DeliveryOrder order)
			=> string.Join("; ", order.Items.Select(i => i is ProductItem p ? $"{p.Product.Name}{(p.Size != null ? " " + p.Size.Name : "")} {p.Amount:0.###}x{p.Price:0.##}{(p.Comment != null ? " " + p.Comment : "")}"
				: $"{((CompoundItem)i).Product.Name} {((CompoundItem)i).Amount:0.###}x{((CompoundItem)i).PrimaryComponent.Price:0.##}"));

		[Fact]
		public void DeliveryOrders_AreCreatedOnce_Confirmed_AndCompletedOnClose()
		{
			var created = Created();
			var pickup = created.Single(o => o.OrderType.OrderServiceType == OrderServiceTypes.DeliveryPickup);
			// 2x250 + 0.5x1200 + 550 = 1650; less the 30 discount this gives the 1620 result sum,
			// which the single site payment covers in full.
			Assert.Equal("Борщ 2x250; Сыр весовой 0.5x1200; Маргарита 30 см 1x550", Items(pickup));
			Assert.Equal(30m, pickup.Discounts.Single().Sum);
			Assert.Equal(1620m, pickup.ResultSum);
			Assert.Single(pickup.Payments, p => p.Type.Name == "Оплата на сайте" && p.IsProcessedExternally && p.Sum == 1620m);
			Assert.Equal("Самовывоз\nБез лука", pickup.Comment);
			Assert.Equal("+79161234567", pickup.Client.Phones.Single());

			var courier = created.Single(o => o.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier);
			Assert.Equal("Пицца половинки 1x600; Морс 0.5x200; Доставка (delivery) 1x150 Стандартная доставка", Items(courier));
			Assert.Equal("Петр Сидоров", courier.Client.Name);
			Assert.Equal(800m, courier.ResultSum);
			// The card payment of 700 and the preliminary UDS payment of 100 together make the 800
			// result sum.
			Assert.Single(courier.Payments, p => p.Type.Name == "CloudPayments" && p.Sum == 700m);
			Assert.Single(courier.Payments, p => p.Type.Name == "UDS" && p.IsPreliminary && p.Sum == 100m);
			Assert.Equal("PROCESSED", UdsState(9001));
			// Created orders are recorded in a file in the plugin data folder; the manual poll
			// below must not create either order again.
			Assert.Contains("9002", File.ReadAllText(Path.Combine(Host.DataFolder, "CreatedDeliveryCache.json")));

			T.PressPluginMenuButton(GetDeliveries);
			Assert.Single(FromUds(), o => o.Phone == "+79161234567");
			Assert.Single(FromUds(), o => o.Phone == "+79161112233");

			// Closing must move UDS order 9002 to COMPLETED, store a sent-transaction entry on the
			// order and drop its delivery id from the id-map cache file.
			Assert.True(T.CloseOrder(courier));
			WaitUntil(() => UdsState(9002) == "COMPLETED");
			WaitUntil(() => courier.ExternalDataContains(SentTransactionsCache.SentTransactionsKey));
			Assert.DoesNotContain(courier.DeliveryId.ToString(), File.ReadAllText(Path.Combine(Host.DataFolder, "UdsOrderIdIikoOrderIdMapCache.json")));
			// No purchase operation may be posted for the courier order's phone.
			Assert.DoesNotContain(Host.Uds.RequestLog(), r => r.StartsWith("POST /operations ") && r.Contains("+79161112233"));

			// The handler is called a second time for the already closed order, and the unchanged
			// request count shows it sends no second completion.
			var completions = Host.Uds.RequestLog().Count(r => r.StartsWith("POST /goods-orders/9002/complete"));
			LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.DeliveryOrdersHandler.OnDeliveryClosed(courier);
			Assert.Equal(completions, Host.Uds.RequestLog().Count(r => r.StartsWith("POST /goods-orders/9002/complete")));
		}

		[Fact]
		public void DeliveryOrders_AreNotCreated_ForAnotherBranch_AnUnknownProduct_CourierOff_OrNoFeeProduct()
		{
			Created();
			Assert.Equal("NEW", UdsState(9003));
			Assert.DoesNotContain(T.Orders.OfType<DeliveryOrder>(), o => o.Phone == "+79160000001");
			WaitUntil(() => MessagesSince(0).Any(m => m.StartsWith("[UDS Plugin] Ошибка при создании доставочного заказа из UDS!")));
			Assert.Equal("NEW", UdsState(9004));

			// DeepClone keeps the seeded 9002 row unchanged. The copy is a fresh NEW order with
			// its own id and phone, so it would be valid if the settings allowed it.
			var copy = (JObject)Host.Uds.State.DeliveryOrders.Single(o => (long)o["id"] == 9002).DeepClone();
			copy["id"] = copy["order"]["id"] = 9102;
			copy["order"]["state"] = "NEW";
			copy["order"]["delivery"]["receiverPhone"] = "+79160000102";
			Host.Uds.State.DeliveryOrders.Add(copy);
			try
			{
				// The using block limits the setting change to this one poll.
				using (Setting("IsTerminalWorksWithDelivery", false))
					T.PressPluginMenuButton(GetDeliveries);
				Assert.Equal("NEW", UdsState(9102));

				// The message count is taken here so that MessagesSince inspects only what the
				// next poll prints.
				var messages = T.Messages.Count;
				using (Setting("DeliveryCostProduct", Guid.Empty))
					T.PressPluginMenuButton(GetDeliveries);
				Assert.Equal("NEW", UdsState(9102));
				Assert.Contains(MessagesSince(messages), m => m.StartsWith("[UDS] Не заполнено поле DeliveryCostProduct"));
				Assert.DoesNotContain(T.Orders.OfType<DeliveryOrder>(), o => o.Phone == "+79160000102");
			}
			finally
			{
				// Removing the copy in finally leaves the shared order list as seeded, even when
				// an assertion fails.
				Host.Uds.State.DeliveryOrders.Remove(copy);
			}
		}
	}
}
