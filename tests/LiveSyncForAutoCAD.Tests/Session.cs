using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>
	/// Runs typed input through the AutoCAD stand-in with the plug-in loaded as the example loads
	/// it, and gives what was printed: the command line, the windows and the viewer's report.
	/// </summary>
	internal static class Session
	{
		internal static string Folder => Path.Combine(Path.GetTempPath(), "livesync-tests");

		internal static string Run(string drawing, params string[] lines)
		{
			Directory.CreateDirectory(Folder);
			TextWriter saved = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(TextWriter.Synchronized(output));
			try
			{
				AutoCADStandIn.Host.Reset();
				AutoCADStandIn.Host.LoadPlugin(typeof(LorderoPlugin).Assembly);
				AutoCADStandIn.Host.Open(drawing == null ? null : Path.Combine(Folder, drawing));
				AutoCADStandIn.Host.Run(new StringReader(string.Join("\n", lines)), true);
			}
			finally
			{
				Console.SetOut(saved);
			}
			return output.ToString();
		}

		/// <summary>A fresh registry key and viewer: the given viewer version runs, no newer plug-in.</summary>
		internal static void Clean(string viewerVersion = "8.5")
		{
			Registry.CurrentUser.DeleteSubKeyTree(OptionsGlobal.REG_KEY_NAME, false);
			Environment.SetEnvironmentVariable("LIVESYNC_VIEWER_VERSION", viewerVersion);
			Environment.SetEnvironmentVariable("LIVESYNC_VIEWER_RUNNING", null);
			Environment.SetEnvironmentVariable("LIVESYNC_PLUGIN_LATEST", null);
		}

		/// <summary>The viewer's report of the last sync: its surface lines.</summary>
		internal static string[] LastSync(string output)
		{
			int at = output.LastIndexOf("[viewer] sync:", StringComparison.Ordinal);
			Assert.True(at >= 0, "no sync in:\n" + output);
			Match count = Regex.Match(output.Substring(at), @"sync: (\d+) surfaces");
			string[] lines = output.Substring(at).Split('\n');
			string[] surfaces = new string[int.Parse(count.Groups[1].Value)];
			Array.Copy(lines, 1, surfaces, 0, surfaces.Length);
			return surfaces;
		}

		internal static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
	}
}
