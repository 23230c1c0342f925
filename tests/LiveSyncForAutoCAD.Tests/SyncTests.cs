/*
 * Drives the plug-in through scripted sessions from load to stop and checks prompts, window and
 * toast messages, registry writes and what the viewer receives. Scene is a shared set of faces, a
 * mesh, a line and a block insert, which With extends with commands; ArrayExtensions.Concat builds
 * these string arrays.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>Loading, help, start, stop and the newer-version notice, through the plug-in as the host loads it.</summary>
	public class SyncTests
	{
		/// <summary>
		/// Lengths are read as millimetres, as the expected 5.1 m box shows: the quad and mesh span
		/// 1000, and the block's small face stands upright and is inserted at 5000 along x.
		/// </summary>
		private static readonly string[] Scene =
		{
			"3DFACE 0,0,0 1000,0,0 1000,1000,0 0,1000,0",
			"3DMESH 2 2 0,0,0 1000,0,0 0,1000,0 1000,1000,0",
			"LINE 0,0,0 0,0,9000",
			"3DFACE 0,0,0 100,0,0 100,0,100",
			"BLOCK B 0,0,0 L",
			"INSERT B 5000,0,0",
		};

		private static string[] With(params string[] lines) => Scene.Concat(lines);

		[Fact]
		public void LoadingWritesTheSettingsDefaultsAndLiveSyncAnswers()
		{
			Session.Clean();
			string output = Session.Run("plan.dwg", "LIVESYNC");
			Assert.Contains("Select options:  [Start/stOp/Camera/eXport/Help] <Start>", output);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OptionsGlobal.REG_KEY_NAME))
				Assert.Equal(OptionsGlobal.SETTINGS_VERSION, (int)key.GetValue("SettingsVersion"));
		}

		[Fact]
		public void HelpListsTheCommands()
		{
			Session.Clean();
			string output = Session.Run("plan.dwg", "LIVESYNC", "H");
			Assert.Contains("Available commands:", output);
			Assert.Contains("ExportAUI - Export your project", output);
		}

		[Fact]
		public void StartSendsTheVisibleFacesMeshAndBlockInMetresYUpWithStats()
		{
			Session.Clean();
			// The box shows the Y-up swap: drawing y 1000 becomes z 1, the block face's height 100
			// becomes y 0.1, and the insert at 5000 plus 100 gives x 5.1.
			string output = Session.Run("plan.dwg", With("LIVESYNC", "Start", "DELAY 500"));
			Assert.Contains("[viewer] document opened: ", output);
			Assert.Contains("[viewer] stats: {\"toolName\":\"AutoCAD\"", output);
			Assert.Contains("LiveSync has been started.", output);
			// Face 2 + mesh 2 (drawn both ways by the mesh) + block's triangle 1, each material double-sided; the line is left out.
			Assert.Contains("surface \"0\" color #FFFFFF type DEFAULT texture \"\" vertices 42 triangles 14 box (0,0,0)-(5.1,0.1,1)", output);
		}

		[Fact]
		public void StartNeedsASavedDrawingAndARunningViewer()
		{
			Session.Clean();
			// With no drawing path the save prompt is shown and nothing reaches the viewer.
			string unsaved = Session.Run(null, "LIVESYNC", "Start", "OK");
			Assert.Contains("[window] Lordero LiveSync - Save project first", unsaved);
			Assert.DoesNotContain("[viewer]", unsaved);

			Session.Clean(null);
			string noViewer = Session.Run("plan.dwg", "LIVESYNC", "Start", "No");
			Assert.Contains("[window] Lordero LiveSync - Newer Lordero version required: You need to have Lordero 8.5 or newer", noViewer);
			Assert.DoesNotContain("[viewer]", noViewer);

			Session.Clean();
			// Setting this to 0 makes the viewer look stopped; answering Yes must start it before
			// the first sync, which the InRange check on the two positions requires.
			Environment.SetEnvironmentVariable("LIVESYNC_VIEWER_RUNNING", "0");
			string notRunning = Session.Run("plan.dwg", "LIVESYNC", "Start", "Yes", "DELAY 500");
			Assert.Contains("[window] Lordero LiveSync - Lordero is not running: Lordero 8.5 or newer is not running. Would you like to start Lordero now?", notRunning);
			Assert.InRange(notRunning.IndexOf("[viewer] viewer 8.5 started"), 0, notRunning.IndexOf("[viewer] sync:"));
		}

		[Fact]
		public void StopCloseAndQuitEndTheConnection()
		{
			// Stop, CLOSE and QUIT are each run in a fresh session and must each end the
			// connection exactly once.
			foreach (string[] end in new[] { new[] { "LIVESYNC", "stOp" }, new[] { "CLOSE" }, new[] { "QUIT" } })
			{
				Session.Clean();
				string output = Session.Run("plan.dwg", With("LIVESYNC", "Start").Concat(end));
				Assert.Contains("[viewer] document deleted: ", output);
				Assert.Equal(1, Session.Count(output, "LiveSync has been stopped."));
			}
		}

		[Fact]
		public void ANewerPluginIsAnnouncedOnFirstIdleAndInAbout()
		{
			Session.Clean();
			Environment.SetEnvironmentVariable("LIVESYNC_PLUGIN_LATEST", "99.0");
			// The short delay gives the host an idle moment, where the toast must appear before
			// the LIVESYNC prompt.
			string output = Session.Run("plan.dwg", "DELAY 50", "LIVESYNC", "about", "OK");
			Assert.InRange(output.IndexOf("[toast] New LiveSync For AutoCAD version available!"), 0, output.IndexOf("Select options:"));
			Assert.Contains("A newer version is available: download", output);

			Session.Clean();
			Assert.DoesNotContain("newer version", Session.Run("plan.dwg", "DELAY 50", "LIVESYNC", "about", "OK"));
		}
	}

	internal static class ArrayExtensions
	{
		/// <summary>
		/// Returns a new array holding first followed by second, leaving both inputs unchanged; its
		/// params form lets callers append loose command strings.
		/// </summary>
		internal static string[] Concat(this string[] first, params string[] second)
		{
			string[] all = new string[first.Length + second.Length];
			first.CopyTo(all, 0);
			second.CopyTo(all, first.Length);
			return all;
		}
	}
}
