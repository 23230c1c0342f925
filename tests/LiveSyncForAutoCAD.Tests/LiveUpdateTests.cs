/*
 * Each test runs a scripted session and reads the last "[viewer] sync" report to see the surfaces
 * the viewer holds after edits, pauses, block edits, redraws and view changes. The DELAY lines
 * give the live sync time to send. Sizes in the drawing are in millimetres and arrive in metres,
 * with CAD z as the viewer's Y.
 */
using System.Linq;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>Live updates, pause and resume, camera sync.</summary>
	public class LiveUpdateTests
	{
		/// <summary>
		/// Starts every session from a clean state with one 1 m triangle on the Walls layer,
		/// already synced, and then appends the test's own lines.
		/// </summary>
		private static string Live(params string[] lines)
		{
			Session.Clean();
			return Session.Run("plan.dwg", new[] { "LAYER MAKE Walls", "3DFACE 0,0,0 1000,0,0 1000,1000,0", "LIVESYNC", "Start", "DELAY 400" }.Concat(lines));
		}

		/// <summary>
		/// Single requires exactly one reported surface whose line contains the quoted name Walls.
		/// </summary>
		private static string Walls(string output) => Session.LastSync(output).Single(s => s.Contains("\"Walls\""));

		[Fact]
		public void AddedMovedErasedAndLayerChangesReachTheViewer()
		{
			string added = Live("3DFACE 0,0,0 0,1000,0 0,1000,1000", "DELAY 400");
			// The first face spans (0,0,0) to (1,0,1) in the viewer and the second spans (0,0,0)
			// to (0,1,1), so the box is (0,0,0) to (1,1,1). Two faces give 4 triangles with their
			// back sides.
			Assert.Contains("triangles 4 box (0,0,0)-(1,1,1)", Walls(added));

			// A moved entity is removed, then loaded once.
			string moved = Live("MOVE L 0,0,3000", "DELAY 400");
			// Raising the face by 3000 mm gives Y = 3. There are still 2 triangles, so the old
			// copy is gone.
			Assert.Contains("triangles 2 box (0,3,0)-(1,3,1)", Walls(moved));

			string erased = Live("3DFACE 0,0,0 0,1000,0 0,1000,1000", "ERASE L", "DELAY 400");
			// The erased face leaves only the first face's box.
			Assert.Contains("triangles 2 box (0,0,0)-(1,0,1)", Walls(erased));

			string layerOff = Live("LAYER MAKE Other", "3DFACE 0,0,0 1,0,0 1,1,0", "DELAY 400", "LAYER OFF Walls", "LAYER COLOR Other 5", "DELAY 400");
			// Turning the Walls layer off keeps its surface but empties it, while the other
			// layer's colour 5 arrives as blue.
			Assert.Contains("triangles 0 box empty", Walls(layerOff));
			Assert.Contains("surface \"Other\" color #0000FF", string.Join("\n", Session.LastSync(layerOff)));
		}

		[Fact]
		public void ChangesMadeWhilePausedArriveOnResume()
		{
			string paused = Live("LIVESYNC", "pause", "3DFACE 0,0,0 0,1000,0 0,1000,1000", "DELAY 400");
			// The face added while paused is not sent, so Walls still has 2 triangles.
			Assert.Contains("triangles 2 ", Walls(paused));
			Assert.Contains("LiveSync has been paused.", paused);

			string resumed = Live("LIVESYNC", "pause", "3DFACE 0,0,0 0,1000,0 0,1000,1000", "DELAY 400", "LIVESYNC", "resume", "DELAY 400");
			Assert.Contains("triangles 4 ", Walls(resumed));

			// Running Start while paused resumes the sync and sends the face added in the
			// meantime.
			string startAgain = Live("LIVESYNC", "pause", "3DFACE 0,0,0 0,1000,0 0,1000,1000", "LIVESYNC", "Start", "DELAY 400");
			Assert.Contains("LiveSync has been resumed.", startAgain);
			Assert.Contains("triangles 4 ", Walls(startAgain));
		}

		[Fact]
		public void BlockEditsArriveWhenTheEditorClosesAndAUcsChangeReloadsAll()
		{
			Session.Clean();
			string output = Session.Run("plan.dwg",
				"3DFACE 0,0,0 100,0,0 100,100,0", "BLOCK B 0,0,0 L", "INSERT B 1000,0,0", "LIVESYNC", "Start", "DELAY 400",
				"BEDIT B", "3DFACE 0,0,0 0,100,0 0,100,100", "DELAY 400", "MARK", "BCLOSE", "DELAY 400",
				"UCS 0,0,2000", "DELAY 400");
			// The output before MARK holds the sync made while the block editor was still open.
			// The block's copy sits at x = 1 from the insert at 1000 mm and does not yet show the
			// new face.
			string held = output.Substring(0, output.IndexOf("Command: MARK"));
			Assert.Contains("triangles 2 box (1,0,0)-(1.1,0,0.1)", Session.LastSync(held)[1]);
			string closed = output.Substring(0, output.IndexOf("Command: UCS"));
			// After BCLOSE the block's copy gains the face, which brings it to 4 triangles and a Y
			// extent of 0.1.
			Assert.Contains("triangles 4 box (1,0,0)-(1.1,0.1,0.1)", Session.LastSync(closed)[1]);
			// Moving the UCS origin 2000 mm up reloads everything 2 m lower.
			Assert.Contains("triangles 4 box (1,-2,0)-(1.1,-1.9,0.1)", Session.LastSync(output)[1]);
		}

		[Fact]
		public void ARedrawThroughTheOverruleReloadsTheDrawnEntities()
		{
			string output = Live("MARK", "REGEN", "DELAY 400");
			// The REGEN after MARK must cause exactly one sync.
			Assert.Equal(1, Session.Count(output.Substring(output.IndexOf("Command: MARK")), "[viewer] sync:"));
			Assert.Contains("triangles 2 ", Walls(output));
		}

		[Fact]
		public void CameraSyncSendsPerspectiveAndParallelViewsOnceAndReleasesWhenOff()
		{
			string output = Live(
				"VIEW PERSPECTIVE 10000,0,0 0,0,0 10000", "VIEW PERSPECTIVE 10000,0,0 0,0,0 10000",
				"VIEW PARALLEL 0,0,10000 0,0,0 3000 4000",
				"LIVESYNC", "Camera", "VIEW PARALLEL 0,0,5000 0,0,0 3000 4000");
			// The same perspective view is set twice but reported once, in metres, with the
			// direction running from the eye to the target.
			Assert.Equal(1, Session.Count(output, "[viewer] camera set: perspective position (10,0,0) direction (-10,0,0) up (0,1,0) fov 53.13"));
			Assert.Contains("[viewer] camera set: parallel position (0,10,0) direction (0,-10,0) up (0,0,1) near 0 far 1000 width 4 height 3", output);
			Assert.Contains("LiveSync: Camera sync has been stopped.", output);
			// Once the Camera option turns camera sync off, the camera is released before the next
			// view is drawn, and that view is not sent.
			Assert.EndsWith("[viewer] camera released", output.Substring(0, output.IndexOf("View parallel from (0,0,5000)")).Trim());
		}
	}
}
