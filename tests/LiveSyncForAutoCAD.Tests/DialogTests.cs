/*
 * Drives the live settings dialogs as WinForms forms, then runs fresh drawing sessions to check
 * that what their OK buttons store is what the next LIVESYNC start reads. It also checks that the
 * About window prints the build version and its link labels.
 */
using System.Windows.Forms;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>The settings dialogs (run directly: ShowSettings needs WPF's Keyboard) and About.</summary>
	public class DialogTests
	{
		/// <summary>
		/// Searches child controls at any depth and takes the first match, so a missing name throws
		/// on the index and a control of another type fails the cast.
		/// </summary>
		private static T Control<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

		[Fact]
		public void SettingsDialogsSaveWhatTheNextStartUses()
		{
			Session.Clean();
			OptionsGlobal.LoadDefaults();
			using (DialogOptionsLive dialog = new DialogOptionsLive())
			{
				dialog.Show();
				Control<CheckBox>(dialog, "CameraSyncOnStart").Checked = false;
				Control<Button>(dialog, "buttonOK").PerformClick();
			}
			// The unchecked box must reach a new session as a zero cameraSync value in its output,
			// which shows the OK click stored it.
			Assert.Contains("\"cameraSync\":0", Session.Run("plan.dwg", "LIVESYNC", "Start"));

			using (DialogOptionsLiveEx dialog = new DialogOptionsLiveEx())
			{
				dialog.Show();
				Assert.False(Control<CheckBox>(dialog, "CameraSyncOnStart").Checked);
				Control<CheckBox>(dialog, "ColorAsMaterial").Checked = false;
				dialog.MaxFacetRes.Value = 300;
				Control<Button>(dialog, "buttonOK").PerformClick();
			}
			OptionsLive stored = new OptionsLive();
			stored.LoadFromRegistry();
			// The Ex dialog must open with the box unchecked as the first dialog left it. Its bar
			// value of 300 is stored as 10.0, the top of the facet scale traced in the track-bar
			// test.
			Assert.Equal((false, false, 10.0), (stored.CameraSyncOnStart, stored.ColorAsMaterial, stored.MaxFacetRes));
			string[] sync = Session.LastSync(Session.Run("plan.dwg", "3DFACE 0,0,0 1,0,0 1,1,0", "LIVESYNC", "Start", "DELAY 400"));
			// With ColorAsMaterial off, the face lands in one surface named Default material that
			// keeps the stub's grey, an empty texture and the Generic type.
			Assert.Contains("surface \"Default material\" color #AAAAAA type Generic texture \"\" vertices 6", Assert.Single(sync));
		}

		[Fact]
		public void AboutShowsTheVersionAndLinks()
		{
			Session.Clean();
			string output = Session.Run("plan.dwg", "LIVESYNC", "about", "OK");
			Assert.Contains("[window] About Lordero LiveSync", output);
			Assert.Contains("Version " + LorderoPlugin.AssemblyBuildVersion, output);
			Assert.Contains("Lordero web site", output);
			Assert.Contains("Support", output);
		}
	}
}
