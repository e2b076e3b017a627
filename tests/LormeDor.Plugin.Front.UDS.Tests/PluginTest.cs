using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using Get.Component.ExternalDataComponent;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.WPFs.UdsClientInfo;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Terminal;
using UdsServer;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>What the job tests share: the cashier's steps and a look at the stand-ins' state.</summary>
	[Collection("plugin")]
	public abstract class PluginTest
	{
		protected PluginTest(PluginFixture host) { Host = host; }

		protected PluginFixture Host { get; }
		protected Terminal T => Host.Terminal;

		protected Order NewOrder(params (string Product, decimal Amount)[] items)
		{
			var order = T.OpenOrder();
			foreach (var (product, amount) in items)
				T.AddItem(order, T.FindProduct(product), amount);
			return order;
		}

		protected static TValue Stored<TValue>(IOrder order, string key)
		{
			order.ExternalDataTryGetByKey(key, out TValue value);
			return value;
		}

		protected static void WaitUntil(Func<bool> condition, int seconds = 15)
		{
			var until = DateTime.Now.AddSeconds(seconds);
			while (!condition() && DateTime.Now < until)
				Thread.Sleep(100);
			Assert.True(condition(), "The condition was not met in time.");
		}

		/// <summary>Pays what is left of the order in cash and closes it, or finds it refused.</summary>
		protected void PayRestAndClose(Order order, bool closes = true)
		{
			T.AddPayment(order, T.FindPaymentType("Наличные"), order.ResultSum - order.Payments.Sum(p => p.Sum));
			Assert.Equal(closes, T.CloseOrder(order));
		}

		/// <summary>The UDS payment from the payment screen, the lookup dialog answered with the given line.</summary>
		protected IPaymentItem PayByUds(Order order, string answer)
		{
			T.ShowPaymentScreen(order);
			Host.Answers.Enqueue(answer);
			return T.AddPayment(order, T.FindPaymentType("UDS"), 0);
		}

		/// <summary>
		/// What the balance window does when the cashier writes off points (or accrues, with null):
		/// the window cannot load here, so its view model is driven as the window drives it.
		/// </summary>
		protected void ChooseInBalanceWindow(Order order, string code, decimal? pointsToWriteOff)
		{
			var data = LookupSums(order);
			var clientInfo = WebClientBonusSystem.Current.GetClientInfoByCode(code, data.Total, data.Ignorable);
			var viewModel = new ClientBalanceViewModel(T.GetOrderById(order.Id), clientInfo, new ClientSearchData(ClientSearch.ByCode, clientInfo.Code), T);
			if (pointsToWriteOff.HasValue)
			{
				viewModel.InputedPointsToWriteOff = pointsToWriteOff.Value;
				viewModel.WriteOffPoints();
			}
			else
				viewModel.AccruePoints();
		}

		private static (decimal Total, decimal Ignorable) LookupSums(Order order)
		{
			var data = Helpers.IikoHelper.GetOrderCurrentData(order);
			return data.ResultSumExcludeIgnorableProductsSum == 0 ? (data.InitialResultSum, data.IgnorableProductsSum) : (data.ResultSumExcludeIgnorableProductsSum, 0);
		}

		protected Participant Guest(string phone) => Host.Uds.State.Participants.First(p => p.Phone == phone);

		protected string[] Requests(string start) => Host.Uds.RequestLog().Where(r => r.StartsWith(start)).ToArray();

		protected string[] MessagesSince(int count)
		{
			lock (T.Messages) return T.Messages.Skip(count).ToArray();
		}

		/// <summary>Changes one of the plug-in's settings until disposed.</summary>
		protected IDisposable Setting(string name, object value)
		{
			var settings = PluginFixture.PluginSettings;
			var before = settings[name];
			settings[name] = value;
			return new Restore(() => settings[name] = before);
		}

		private sealed class Restore : IDisposable
		{
			private readonly Action _restore;
			public Restore(Action restore) { _restore = restore; }
			public void Dispose() => _restore();
		}
	}
}
