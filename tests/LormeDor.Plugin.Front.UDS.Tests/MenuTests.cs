/*
 * Checks the plug-in's menu buttons on the shared fixture. Each list button writes entries from
 * the terminal data to the log. The settings button asks before replacing settings when they
 * already exist.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	[Collection("plugin")]
	public class MenuTests
	{
		private readonly PluginFixture _host;

		public MenuTests(PluginFixture host) { _host = host; }

		private string LogAfterPressing(string caption)
		{
			// Only log lines written after this count are returned, so output from earlier tests
			// can't satisfy an assertion.
			var before = _host.Terminal.LogLines.Count;
			_host.Terminal.PressPluginMenuButton(caption);
			// Skip enumerates the shared list, so the list is read under its lock.
			lock (_host.Terminal.LogLines)
				return string.Join("\n", _host.Terminal.LogLines.Skip(before));
		}

		[Fact]
		public void LogButtons_WriteTheirListsToTheLog()
		{
			var discounts = LogAfterPressing("UDS: список фиксированных скидок");
			Assert.Contains("UDS скидка - 33333333-0000-0000-0000-000000000001", discounts);

			var groups = LogAfterPressing("UDS: список групп продуктов");
			Assert.Contains("Пицца - 11111111-0000-0000-0000-000000000002", groups);

			var paymentTypes = LogAfterPressing("UDS: список типов оплат");
			Assert.Contains("UDS - 22222222-0000-0000-0000-000000000003", paymentTypes);

			var deliveryProducts = LogAfterPressing("UDS: список блюд для услуги доставки");
			Assert.Contains("Доставка (delivery) - aaaaaaaa-0000-0000-0000-000000000008", deliveryProducts);
			// The delivery list must hold only delivery products, not ordinary dishes.
			Assert.DoesNotContain("Борщ", deliveryProducts);
		}

		[Fact]
		public void Settings_WithExistingData_AsksFirst_AndNoLeavesThemUnchanged()
		{
			var before = File.ReadAllText(_host.UdsDataPath);
			// The queued answer picks option 1, which the prompt checked below lists as Нет.
			_host.Answers.Enqueue("1");
			_host.Terminal.PressPluginMenuButton("UDS: настройки");
			Assert.Contains(_host.Shown, s => s.StartsWith("[UDS Уже содержит настройки, обновить данные?] 0: Да | 1: Нет"));
			Assert.Equal(before, File.ReadAllText(_host.UdsDataPath));
		}
	}
}
