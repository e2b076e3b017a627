// Stand-in of the UDS loyalty service: serves its HTTP API on a loopback address and port, its
// state in memory, seeded from a JSON data file.
using System;
using System.IO;

namespace UdsServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
			var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UdsData.json");
			if (!Uri.TryCreate(prefix, UriKind.Absolute, out var uri) || !uri.IsLoopback)
			{
				Console.Error.WriteLine("UdsServer [http://127.0.0.1:PORT/] [UdsData.json]: the address must be a loopback one.");
				return 2;
			}
			using (var service = new UdsService(UdsState.Load(dataFile)))
			{
				service.Start(prefix);
				Console.WriteLine($"UDS stand-in listening on {service.Prefix}; Ctrl+C stops it.");
				new System.Threading.ManualResetEvent(false).WaitOne();
			}
			return 0;
		}
	}
}
