using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LormeDor.Plugin.Front.UDS;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Terminal;
using UdsServer;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>
	/// One stand-in terminal and one plug-in, created as the host creates it, for the whole run:
	/// the plug-in keeps static state. Dialogs are answered from Answers.
	/// </summary>
	public class PluginFixture : IDisposable
	{
		public PluginFixture()
		{
			// The plug-in blocks pool threads on its HTTP calls, and here the service is in the same process.
			ThreadPool.SetMinThreads(64, 64);
			DataFolder = Path.Combine(Path.GetTempPath(), "uds-tests-" + Guid.NewGuid().ToString("N"));
			var data = TerminalData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TerminalData.json"));
			Terminal = new Terminal(data, DataFolder, new ScriptedViewManager(() => Answers.Count > 0 ? Answers.Dequeue() : "", Shown.Add));
			Terminal.Install();
			ApplySettings(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			Uds = new UdsService(UdsState.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UdsData.json")));
			Uds.Start($"http://127.0.0.1:{FreePort()}/");
			WriteUdsData(Uds.Prefix);
			Plugin = (IFrontPlugin)Activator.CreateInstance(typeof(UDSPlugin));
		}

		/// <summary>The plug-in's (internal) AppSettings.Default.</summary>
		public static ApplicationSettingsBase PluginSettings
			=> (ApplicationSettingsBase)typeof(UDSPlugin).Assembly.GetType("LormeDor.Plugin.Front.UDS.Properties.AppSettings")
				.GetProperty("Default").GetValue(null);

		/// <summary>
		/// Mono reads application settings from the entry program's configuration only, and a test
		/// run has none, so the plug-in's settings are set from this assembly's configuration.
		/// </summary>
		private static void ApplySettings(string configPath)
		{
			var settings = PluginSettings;
			foreach (var setting in XDocument.Load(configPath).Descendants("setting"))
			{
				var name = (string)setting.Attribute("name");
				var type = settings.Properties[name].PropertyType;
				var value = setting.Element("value");
				settings[name] = type == typeof(StringCollection)
					? (object)new XmlSerializer(type).Deserialize(value.Elements().First().CreateReader())
					: TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value.Value);
			}
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public UdsService Uds { get; }
		public string DataFolder { get; }
		public Terminal Terminal { get; }
		public IFrontPlugin Plugin { get; }
		public Queue<string> Answers { get; } = new Queue<string>();
		public List<string> Shown { get; } = new List<string>();
		public string UdsDataPath => Path.Combine(DataFolder, "UDSData.json");

		public void WriteUdsData(string url)
			=> File.WriteAllText(UdsDataPath, JsonConvert.SerializeObject(new UDSData { Login = "partner", Password = "secret", Url = url }));

		public void Dispose()
		{
			Plugin.Dispose();
			Uds.Dispose();
			try
			{
				Directory.Delete(DataFolder, true);
			}
			catch (IOException)
			{
				// a background task of the plug-in still writes there
			}
		}
	}

	[CollectionDefinition("plugin")]
	public class PluginCollection : ICollectionFixture<PluginFixture>
	{
	}
}
