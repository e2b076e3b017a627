/*
 * Checks what the plug-in registers at start. It then starts a second instance with the settings
 * file removed. That instance must report that it is unconfigured, add only its menu buttons, and
 * take them away again when disposed.
 */
using System;
using System.IO;
using System.Linq;
using LormeDor.Plugin.Front.UDS;
using LormeDor.Plugin.Front.UDS.Processors;
using Resto.Front.Api;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	[Collection("plugin")]
	public class StartTests
	{
		private readonly PluginFixture _host;

		public StartTests(PluginFixture host) { _host = host; }

		private static readonly string[] MenuButtons =
		{
			"UDS: настройки", "UDS: список фиксированных скидок", "UDS: список групп продуктов",
			"UDS: список типов оплат", "UDS: список блюд для услуги доставки"
		};

		[Fact]
		public void Start_RegistersButtonsAndPaymentSystem_AndWithoutSettingsOnlyTheMenu()
		{
			var terminal = _host.Terminal;
			Assert.Subset(terminal.PluginMenuButtons.ToHashSet(), MenuButtons.ToHashSet());
			Assert.Contains("UDS: Получить доставки", terminal.PluginMenuButtons);
			Assert.Contains("UDS отвязать гостя от заказа", terminal.OrderEditButtons);
			Assert.Contains(terminal.PaymentScreenButtons, b => b.Caption == "UDS отвязать гостя");
			Assert.Contains(terminal.PaymentProcessors, p => p is PaymentProcessor && p.PaymentSystemKey == "UDS API");

			var settings = File.ReadAllText(_host.UdsDataPath);
			// Without the file, the new instance starts unconfigured. The text is kept so the
			// finally block can restore it for the other tests on the fixture.
			File.Delete(_host.UdsDataPath);
			var processors = terminal.PaymentProcessors.Count;
			var editButtons = terminal.OrderEditButtons.Count;
			try
			{
				using (var unconfigured = (IFrontPlugin)Activator.CreateInstance(typeof(UDSPlugin)))
				{
					Assert.Contains("[UDS] UDS не настроен", terminal.Messages);
					Assert.Equal(processors, terminal.PaymentProcessors.Count);
					Assert.Equal(editButtons, terminal.OrderEditButtons.Count);
					// Each caption appears twice, once from the fixture's instance and once from
					// the new one.
					Assert.All(MenuButtons, b => Assert.Equal(2, terminal.PluginMenuButtons.Count(x => x == b)));
				}
				// Each caption is back to one copy, so disposing removed only the new instance's
				// buttons.
				Assert.All(MenuButtons, b => Assert.Single(terminal.PluginMenuButtons, b));
			}
			finally
			{
				File.WriteAllText(_host.UdsDataPath, settings);
			}
		}
	}
}
