using System;
using System.Linq;
using System.Threading;
using Get.Component.ExternalDataComponent;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Ui;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Terminal;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	[Collection("plugin")]
	public class GuestTests
	{
		private readonly PluginFixture _host;

		public GuestTests(PluginFixture host) { _host = host; }

		[Fact]
		public void Lookup_ByPhoneFromPayment_StoresGuestDataOnTheOrder()
		{
			var t = _host.Terminal;
			var order = t.OpenOrder();
			t.AddItem(order, t.FindProduct("Борщ"), 2);
			t.ShowPaymentScreen(order);
			_host.Answers.Enqueue("phone 89161234567");
			var item = t.AddPayment(order, t.FindPaymentType("UDS"), 0);
			Assert.True(order.ExternalDataTryGetByKey(ClientSearchMenu.ExternalDataOrdersSumCacheKey, out (string, PhoneInputDialogResult, decimal, decimal) sum));
			Assert.Equal("89161234567", sum.Item2.PhoneNumber);
			Assert.Equal(500m, sum.Item3);
			Assert.True(order.ExternalDataTryGetByKey(OrderBonusesCache.ExternalDataOrdersBonusCache, out BonusData bonus));
			Assert.Equal("Мария Иванова", bonus.ClientName);
			Assert.Equal(ClientSearch.ByPhoneNumber, bonus.ClientSearchData.SearchType);
			Assert.Equal("+79161234567", bonus.ClientSearchData.SearchValue);
			Assert.True(order.ExternalDataTryGetByKey(OrderDataCache.OrdersDataCacheKey, out OrderData data));
			Assert.Equal(500m, data.InitialResultSum);
			Console.WriteLine(string.Join("\n", t.Messages));
			Console.WriteLine(t.Describe(order));
		}
	}
}
