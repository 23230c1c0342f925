// The host example: starts the AutoCAD stand-in, loads the plug-in as AutoCAD does (NETLOAD),
// opens the drawing named on the command line (a new unnamed one without), then runs typed
// commands from standard input until QUIT or the end of input.
using System;
using System.IO;
using System.Reflection;

namespace LiveSyncExample
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveSyncForAutoCAD.dll");
			AutoCADStandIn.Host.LoadPlugin(Assembly.LoadFrom(plugin));
			AutoCADStandIn.Host.Open(args.Length > 0 ? args[0] : null);
			AutoCADStandIn.Host.Run(Console.In, Console.IsInputRedirected);
		}
	}
}
