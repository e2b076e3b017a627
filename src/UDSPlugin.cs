/*
 * Plugin entry point for the front terminal. The constructor adds menu buttons and reads login,
 * password and URL from UDSData.json in the plugin data folder. Once those load, it hooks order,
 * payment, bill, cheque, session and delivery notifications to the processor classes and starts
 * optional polling timers. Every subscription and timer goes into one list that Dispose releases.
 * The settings window writes the same file, and GetUdsData reloads it into the static UdsData and
 * UdsKey. Any exception during setup is caught and reported as UDS not being configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Footers;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService;
using LormeDor.Plugin.Front.UDS.Processors;
using LormeDor.Plugin.Front.UDS.Properties;
using LormeDor.Plugin.Front.UDS.Ui;
using LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders;
using LormeDor.Plugin.Front.UDS.WPFs;
using LormeDor.Plugin.Front.UDS.WPFs.UdsSettings;
using Get.Component.ExternalDataComponent;
using Resto.Framework.Attributes.JetBrains;


namespace LormeDor.Plugin.Front.UDS
{
	/// <summary>
	/// Connection settings stored as JSON in UDSData.json. The property names are the JSON keys, so
	/// renaming them stops existing files from loading into these properties.
	/// </summary>
	public class UDSData
	{
		public string Login { get; set; }

		public string Password { get; set; }

		public string Url { get; set; }
	}

	/// <summary>
	/// Logger that prefixes each message with its source in brackets and writes it to the host
	/// plugin log. The single instance is created on the first access to Current.
	/// </summary>
	public class PluginLogger
	{
		private static PluginLogger _instance;

		private PluginLogger()
		{
		}

		public static PluginLogger Current => _instance ?? (_instance = new PluginLogger());

		public void LogInfo(string source, string message)
		{
			PluginContext.Log.Info($"[{source}] {message}");
		}

		public void LogError(string source, string message, Exception ex)
		{
			// Puts the exception's full text and its inner exception into the message, then hands
			// it to the string-only overload, so everything lands in one error entry. A null inner
			// exception leaves that section empty.
			LogError(source, $"{message}\n{ex}\nInner Exception:\n{ex.InnerException}");
		}

		public void LogError(string source, string message)
		{
			PluginContext.Log.Error($"[{source}] {message}");
		}
	}

	[PluginLicenseModuleId(21016318)]
	public class UDSPlugin : IFrontPlugin, IDisposable
	{
		/// <summary>
		/// Read once, when the class is first used, so the host terminal id stays fixed for the
		/// plugin's lifetime.
		/// </summary>
		public static readonly Guid TerminalId = PluginContext.Operations.GetHostTerminal().Id;

		/// <summary>
		/// Base64 of login:password. GetUdsData rebuilds it at startup and after each settings
		/// change.
		/// </summary>
		public static string UdsKey;

		private Timer _productSendingTimer;

		/// <summary>
		/// Holds every menu button, notification subscription, payment system registration and
		/// timer, so that Dispose can release them together.
		/// </summary>
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

		private Timer _timerToCheckOrders;

		public static bool IsMainTerminal;

		public static PaymentProcessor PaymentSystemUDS;

		public static UDSData UdsData { get; set; }

		public static bool CafeSessionClosed { get; set; }

		public UDSPlugin()
		{
			try
			{
				// Registered first, so failures on any thread from here on reach the plugin log.
				// Dispose removes both handlers.
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

				// The diagnostic menu buttons are added before the settings are read, so they
				// exist even when the settings file is missing or invalid.
				_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("UDS: настройки",
					ChangeUdsSettings));

				_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("UDS: список фиксированных скидок",
					obj =>
					{
						IikoHelper.LogFlexibleDiscountsInfo();
					}));
				_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("UDS: список групп продуктов",
					obj =>
					{
						IikoHelper.LogGroupsInfo();
					}));
				_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("UDS: список типов оплат",
					obj =>
					{
						IikoHelper.LogPaymentTypes();
					}));
				_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("UDS: список блюд для услуги доставки",
					obj =>
					{
						IikoHelper.LogProductsForUdsDelivery();
					}));
				// Throws when UDSData.json is missing or unreadable. That skips everything below
				// and lands in the catch that reports UDS as not configured.
				GetUdsData();
				if (UdsData != null)
				{
					IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;

					PaymentSystemUDS = new PaymentProcessor();

					// Closed-order processing is wired only on the main terminal. Removed events
					// are filtered out, so only orders that are in Closed status pass.
					if (IsMainTerminal)
					{
						_subscriptions.Add(PluginContext.Notifications.OrderChanged
							.Where(e => e.EventType != EntityEventType.Removed &&
									    e.Entity.Status == OrderStatus.Closed)
							.Subscribe(ClosedOrderProcessor.Process));
					}

					// Refund is reached from two paths. Before an order is deleted it gets flag
					// true. On every order change, unfiltered and including removals, it gets flag
					// false.
					_subscriptions.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(o => ClosedOrderProcessor.Refund(o.Item1, true)));
					_subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(o => ClosedOrderProcessor.Refund(o.Entity, false)));
					_subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(PaymentSystemUDS));
					_subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(PaymentScreenProcessor.Process));
					_subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(BillProcessor.OnBeforeBill));
					_subscriptions.Add(PluginContext.Notifications.OrderBillCancelled.Subscribe(BillProcessor.OnBillCancelled));
					_subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillWithFooter.Get));
					_subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CheckWithFooter.Get));
					// Closing a cafe session clears the plugin caches. Opening one only resets the
					// static CafeSessionClosed flag.
					_subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(_ => CachesManager.ClearCaches()));
					_subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(_ => CafeSessionClosed = false));
					_subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(PaymentProcessor.OnScreenChange));

					// Every delivery change except removal is passed on, so OnDeliveryClosed
					// receives deliveries in any status.
					_subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
						.Where(d => d.EventType != EntityEventType.Removed)
						.Subscribe(d => DeliveryOrdersHandler.OnDeliveryClosed(d.Entity)));

					_subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(
						"UDS отвязать гостя от заказа",
						DeleteGuestInformation));

					// The button id is handed to UnassignClientButton. UpdateState then runs on
					// each navigation to the payment screen and can change that same button for
					// the current order.
					var unassignClientButton = PluginContext.Operations.AddButtonToPaymentScreen("UDS отвязать гостя", false, false,
						UnassignClientButton.Action);
					UnassignClientButton.SetButtonId(unassignClientButton.buttonId);
					_subscriptions.Add(unassignClientButton.subscription);
					_subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(o => UnassignClientButton.UpdateState(o.Item1, o.Item3)));

					// Delivery polling is optional and can also be run by hand from the menu. The
					// timer fires at once (due time zero) and then every
					// CheckDeliveryOrdersFromUds seconds on a thread-pool thread. For example, 60
					// gives one poll a minute.
					if (AppSettings.Default.UseUDSDelivery)
					{
						_subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
							"UDS: Получить доставки",
							GetDeliveryOrdersFromUds));

						_timerToCheckOrders = new Timer(
							InitializeDeliveryOrderHandlerTimer,
							null,
							TimeSpan.FromSeconds(0),
							TimeSpan.FromSeconds(AppSettings.Default.CheckDeliveryOrdersFromUds));

						_subscriptions.Add(_timerToCheckOrders);
					}

					UdsKey = GetUdsData();
				}
				else
				{
					PluginContext.Operations.AddErrorMessage("UDS не настроен", "UDS");
				}

				// Runs whether or not the UDS settings loaded. An invalid timer setting throws
				// here and is reported by the catch below as UDS not configured.
				StartProductSendingTimer();
			}
			catch (Exception e)
			{
				// Subscriptions made before the failure stay in the list. The exception text goes
				// to the info log.
				PluginContext.Operations.AddErrorMessage("UDS не настроен", "UDS");
				PluginContext.Log.Info($"{e}");
			}
		}

		/// <summary>
		/// Manual trigger for the same delivery fetch that the timer runs.
		/// </summary>
		private static void GetDeliveryOrdersFromUds((IViewManager, IReceiptPrinter) obj)
		{
			DeliveryOrdersHandler.ProcessDeliveryOrders();
		}

		/// <summary>
		/// Exceptions are caught here because an unhandled exception on a thread-pool thread would
		/// end the host process. A NullReferenceException is logged as a connectivity problem;
		/// anything else is logged with its full text.
		/// </summary>
		private static void InitializeDeliveryOrderHandlerTimer(object state)
		{
			try
			{
				DeliveryOrdersHandler.ProcessDeliveryOrders();
			}
			catch (NullReferenceException)
			{
				PluginContext.Log.Error("Error while trying to get orders from api, check your internet connection!");
			}
			catch (Exception exception)
			{
				PluginContext.Log.Error($"Error while initialize timer to get order from api:\n{exception}");
			}
		}

		/// <summary>
		/// Reads the whole settings file, stores the parsed settings in UdsData, and returns Base64
		/// of the ASCII bytes of login:password. For example, login a and password b give a:b,
		/// which encodes to YTpi. Characters outside ASCII become question marks. A missing file
		/// makes File.OpenRead throw, so callers need a surrounding try.
		/// </summary>
		private string GetUdsData()
		{
			var data = new UDSData();

			using (var sr = File.OpenRead(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
				"UDSData.json")))
			{
				var array = new byte[sr.Length];

				sr.Read(array, 0, array.Length);

				data = JsonConvert.DeserializeObject<UDSData>(
					System.Text.Encoding.UTF8.GetString(array));
			}

			UdsData = data;

			return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(data.Login + ":" + data.Password));
		}

		/// <summary>
		///     Выводим окошко для заполнения данными для подключения к API Uds
		/// </summary>
		private void ChangeUdsSettings((IViewManager, IReceiptPrinter) obj)
		{
			try
			{
				var udsData = new UDSData();

				// When a settings file exists, the operator is asked before overwriting. Index 0
				// is Да; any other result, including Нет, leaves the settings and UdsKey
				// untouched.
				if (File.Exists(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "UDSData.json")))
				{
					using (var sr = File.OpenRead(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
						"UDSData.json")))
					{
						var array = new byte[sr.Length];

						sr.Read(array, 0, array.Length);

						udsData = JsonConvert.DeserializeObject<UDSData>(
							System.Text.Encoding.UTF8.GetString(array));
					}

					var result = obj.Item1.ShowChooserPopup("UDS Уже содержит настройки, обновить данные?",
						new List<string>
						{
							"Да",
							"Нет"
						});


					switch (result)
					{
						case 0:
							// ShowPopup blocks until the dialog closes, so GetUdsData then reads
							// whatever the dialog saved, or the previous file if the dialog was
							// cancelled.
							ShowUdsSettings.ShowPopup(obj, true);
							UdsKey = GetUdsData();
							break;
					}
				}
				else
				{
					// First-time setup. If the dialog is cancelled, no file exists, GetUdsData
					// throws, and the error is only logged below.
					ShowUdsSettings.ShowPopup(obj, false);
					UdsKey = GetUdsData();
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"{e}");
			}
		}

		/// <summary>
		/// Optional periodic nomenclature sending, with the setting parsed as whole minutes. For
		/// example, 30 sends 5 seconds after start and then every 30 minutes. A non-numeric value
		/// throws, so the constructor reports the plugin as not configured. Each tick builds a new
		/// NomenclatureSender.
		/// </summary>
		private void StartProductSendingTimer()
		{
			if (!AppSettings.Default.IsProductSendingTurnedOn)
				return;
			if (!int.TryParse(AppSettings.Default.ProductsSendingTimerInMinutes, out var productSendingMins))
				throw new UserDefinedException("Check product timer settings in config.");
			_productSendingTimer = new Timer(_ =>
				{
					var nomenclatureSender = new NomenclatureSender();
					nomenclatureSender.Start();
				},
				null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(productSendingMins));
			_subscriptions.Add(_productSendingTimer);
		}

		/// <summary>
		/// Detaches the UDS guest from an order. This is refused once the order is in Bill status.
		/// Otherwise it removes the UDS discount, then the cached bonus data, then the cached code,
		/// phone result and sums entry from the order's external data.
		/// </summary>
		private void DeleteGuestInformation((IOrder, IOperationService, IViewManager) obj)
		{
			if (obj.Item1.Status.Equals(OrderStatus.Bill))
			{
				obj.Item3.ShowErrorPopup("Для удаления информации о госте отмените пречек!");
				return;
			}

			if (DiscountHelper.TryGetUdsDiscountFromOrder(obj.Item1, out var discount))
			{
				obj.Item2.DeleteDiscount(discount, obj.Item1, IikoHelper.GetCredentials());
			}

			// The order is re-read through the helper after each change, so the next check sees
			// the order as the previous step left it.
			obj.Item1 = ExternalDataHelper.GetUpdatedOrder(obj.Item1);

			if (ExternalDataHelper.ExternalDataContains(obj.Item1, OrderBonusesCache.ExternalDataOrdersBonusCache))
			{
				UdsExternalDataHelper.ExternalDataDelete<BonusData>(obj.Item1, obj.Item2,
					OrderBonusesCache.ExternalDataOrdersBonusCache);
			}

			obj.Item1 = ExternalDataHelper.GetUpdatedOrder(obj.Item1);

			if (ExternalDataHelper.ExternalDataContains(obj.Item1, ClientSearchMenu.ExternalDataOrdersSumCacheKey))
			{
				UdsExternalDataHelper
					.ExternalDataDelete<(string code,
						PhoneInputDialogResult phoneInputResult, decimal
						orderSum, decimal discountAmount)>(obj.Item1,
						obj.Item2, ClientSearchMenu.ExternalDataOrdersSumCacheKey);
			}
		}

		#region Service handlers

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			PluginContext.Log.Error("Unhandled exception in app domain", (Exception) e.ExceptionObject);
		}

		[UsedImplicitly]
		public void Dispose()
		{
			// Null entries are skipped. Disposing the timers stops polling and nomenclature
			// sending.
			_subscriptions.ForEach(sub => sub?.Dispose());
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
			TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
		}

		#endregion
	}
}
