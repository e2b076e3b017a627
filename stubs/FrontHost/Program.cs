// Stand-in of the terminal's screen: creates the in-memory terminal from a JSON data file, loads the
// plug-in and performs one cashier action per line of standard input, printing what the terminal
// shows. The plug-in's configuration is the program's own (FrontHost.exe.config, built from the
// stand-in LormeDor.Plugin.Front.UDS.dll.config): Mono reads application settings from the entry
// program's configuration only.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Terminal;

namespace FrontHost
{
	public static class Program
	{
		private const string Usage = "FrontHost [data.json] [data folder] [plug-in dll]";

		private const string Help = @"Действия кассира:
  open [common|courier|pickup] [телефон]   открыть заказ (он становится текущим)
  select <номер>                           сделать текущим заказ с этим номером
  orders                                   список заказов
  add <блюдо> [количество] [размер]        добавить блюдо (имя или id)
  show                                     текущий заказ
  edit | payscreen                         экран редактирования / экран оплаты заказа
  menu <кнопка>                            кнопка меню плагинов
  button <кнопка> | paybutton <кнопка>     кнопка экрана заказа / экрана оплаты
  buttons                                  кнопки плагина
  bill | cancelbill                        напечатать / отменить пречек
  pay <тип оплаты> [сумма]                 добавить оплату (сумма по умолчанию - остаток)
  close [silent]                           закрыть заказ
  delete | storno                          удалить заказ / сторнировать закрытый заказ
  session close|open                       закрыть / открыть кассовую смену
  log [n]                                  последние строки журнала плагина
  wait <секунды>                           подождать (таймеры плагина)
  quit
Диалог поиска гостя: phone <номер> | code <код или QR> | card <дорожка 2> | barcode <код> | пустая строка - отмена.";

		public static int Main(string[] args)
		{
			var dataFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("stubs", "FrontHost", "TerminalData.json"));
			var dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("stubs", "FrontHost", "bin", "data"));
			var pluginPath = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine("src", "bin", "Debug", "net48", "LormeDor.Plugin.Front.UDS.dll"));
			if (!File.Exists(dataFile) || !File.Exists(pluginPath))
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			return Run(dataFile, dataFolder, pluginPath);
		}

		private static int Run(string dataFile, string dataFolder, string pluginPath)
		{
			Directory.CreateDirectory(dataFolder);
			var udsData = Path.Combine(dataFolder, "UDSData.json");
			var sample = Path.Combine(Path.GetDirectoryName(dataFile), "UDSData.json");
			if (!File.Exists(udsData) && File.Exists(sample))
				File.Copy(sample, udsData);

			var terminal = new Terminal(TerminalData.Load(dataFile), dataFolder, new ScriptedViewManager(Console.ReadLine, Console.WriteLine));
			terminal.Output += Console.WriteLine;
			terminal.Logged += Console.Error.WriteLine;
			terminal.Install();

			var pluginType = LoadableTypes(Assembly.LoadFrom(pluginPath)).First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
			var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
			Console.WriteLine($"Терминал '{terminal.Data.Terminal.Name}' запущен с плагином {pluginType.FullName}. help - список действий.");

			Order current = null;
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Trim().Split(new[] { ' ' }, 2);
				var command = words[0];
				var rest = words.Length > 1 ? words[1].Trim() : "";
				try
				{
					switch (command)
					{
						case "": break;
						case "help": Console.WriteLine(Help); break;
						case "quit":
							// What the plug-in's running timers report while the program ends is not shown.
							terminal.Output -= Console.WriteLine;
							terminal.Logged -= Console.Error.WriteLine;
							plugin.Dispose();
							return 0;
						case "open":
							var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
							var type = parts.FirstOrDefault() == "courier" ? OrderServiceTypes.DeliveryByCourier
								: parts.FirstOrDefault() == "pickup" ? OrderServiceTypes.DeliveryPickup : OrderServiceTypes.Common;
							current = terminal.OpenOrder(type, parts.Skip(1).FirstOrDefault());
							Console.WriteLine(terminal.Describe(current));
							break;
						case "select": current = terminal.Orders.First(o => o.Number == int.Parse(rest)); Console.WriteLine(terminal.Describe(current)); break;
						case "orders": terminal.Orders.ToList().ForEach(o => Console.WriteLine($"№{o.Number} {o.OrderType?.Name} {o.Status} {o.ResultSum}")); break;
						case "add":
							var (name, amount, size) = ParseItem(rest, terminal);
							terminal.AddItem(Current(current), terminal.FindProduct(name), amount, size);
							Console.WriteLine(terminal.Describe(current));
							break;
						case "show": Console.WriteLine(terminal.Describe(Current(current))); break;
						case "edit": terminal.ShowEditScreen(); break;
						case "payscreen": terminal.ShowPaymentScreen(Current(current)); Console.WriteLine(terminal.Describe(current)); break;
						case "menu": terminal.PressPluginMenuButton(rest); break;
						case "button": terminal.PressOrderEditButton(rest, Current(current)); break;
						case "paybutton": Console.WriteLine(terminal.PressPaymentScreenButton(rest, Current(current)) ? "Нажата." : "Кнопка недоступна."); break;
						case "buttons":
							Console.WriteLine("Меню плагинов: " + string.Join("; ", terminal.PluginMenuButtons));
							Console.WriteLine("Экран заказа: " + string.Join("; ", terminal.OrderEditButtons));
							Console.WriteLine("Экран оплаты: " + string.Join("; ", terminal.PaymentScreenButtons.Select(b => b.Caption + (b.IsEnabled ? "" : " (недоступна)"))));
							break;
						case "bill": terminal.PrintBill(Current(current)); break;
						case "cancelbill": terminal.CancelBill(Current(current)); Console.WriteLine(terminal.Describe(current)); break;
						case "pay":
							var (typeName, sum) = ParsePayment(rest, Current(current));
							terminal.AddPayment(current, terminal.FindPaymentType(typeName), sum);
							Console.WriteLine(terminal.Describe(current));
							break;
						case "close": terminal.CloseOrder(Current(current), rest == "silent"); break;
						case "delete": terminal.DeleteOrder(Current(current)); Console.WriteLine(terminal.Describe(current)); break;
						case "storno": current = terminal.StornoOrder(Current(current)); Console.WriteLine(terminal.Describe(current)); break;
						case "session":
							if (rest == "close") terminal.CloseCafeSession(); else terminal.OpenCafeSession();
							Console.WriteLine(terminal.CafeSessionOpen ? "Смена открыта." : "Смена закрыта.");
							break;
						case "log":
							var count = int.TryParse(rest, out var n) ? n : 20;
							lock (terminal.LogLines) terminal.LogLines.Skip(Math.Max(0, terminal.LogLines.Count - count)).ToList().ForEach(Console.WriteLine);
							break;
						case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture))); break;
						default: Console.WriteLine("Неизвестное действие. help - список действий."); break;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine($"Ошибка: {e.Message}");
				}
			}
			plugin.Dispose();
			return 0;
		}

		/// <summary>The plug-in's WPF windows cannot be loaded here; the rest of its types can.</summary>
		private static Type[] LoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null).ToArray();
			}
		}

		private static Order Current(Order order) => order ?? throw new InvalidOperationException("Нет текущего заказа: open или select.");

		/// <summary>"Борщ 2", "Маргарита 1 30 см", "Сыр весовой 0.75": the name runs up to the first number.</summary>
		private static (string, decimal, string) ParseItem(string text, Terminal terminal)
		{
			var words = text.Split(' ');
			var at = Array.FindIndex(words, w => decimal.TryParse(w, NumberStyles.Number, CultureInfo.InvariantCulture, out _));
			if (at < 0)
				return (text, 1, null);
			var size = at + 1 < words.Length ? string.Join(" ", words.Skip(at + 1)) : null;
			return (string.Join(" ", words.Take(at)), decimal.Parse(words[at], CultureInfo.InvariantCulture), size);
		}

		private static (string, decimal) ParsePayment(string text, Order order)
		{
			var at = text.LastIndexOf(' ');
			if (at > 0 && decimal.TryParse(text.Substring(at + 1), NumberStyles.Number, CultureInfo.InvariantCulture, out var sum))
				return (text.Substring(0, at), sum);
			return (text, Math.Max(0, order.ResultSum - order.Payments.Sum(p => p.Sum)));
		}
	}
}
