/*
 * Builds small scenes, runs Start and checks which entities reach the viewer, how their surface
 * names and colours are formed, and where nested blocks place them in metres.
 */
using System.Linq;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>The rules Start rests on: which entities go, their material and colour, their place.</summary>
	public class StartRuleTests
	{
		/// <summary>
		/// Each call starts from a clean session and appends LIVESYNC, Start and a delay, so the
		/// sync has been sent before the output is read.
		/// </summary>
		private static string[] Start(params string[] scene)
		{
			Session.Clean();
			return Session.LastSync(Session.Run("plan.dwg", scene.Concat("LIVESYNC", "Start", "DELAY 500")));
		}

		private static string Surface(string[] sync, string name) => sync.Single(s => s.Contains("surface \"" + name + "\""));

		[Fact]
		public void HiddenLayersAndUnsupportedEntitiesAreLeftOutAndLayerZeroInABlockFollowsTheReference()
		{
			string[] sync = Start(
				"LAYER MAKE Off", "3DFACE 0,0,0 1000,0,0 1000,1000,0", "LAYER OFF Off",
				"LAYER MAKE Frozen", "3DFACE 0,0,0 1000,0,0 1000,1000,0", "LAYER FREEZE Frozen",
				"LAYER MAKE 0", "LINE 0,0,0 1000,1000,1000",
				"3DFACE 0,0,0 1000,0,0 1000,1000,0", "BLOCK B 0,0,0 L",
				"LAYER MAKE Shown", "INSERT B 0,0,0", "LAYER MAKE Hidden", "INSERT B 0,0,0", "LAYER OFF Hidden");
			// The off and frozen layers, the line and the insert on the off layer all drop out,
			// leaving one surface named after the layer the block was inserted on.
			Assert.Equal(2, sync.Length);
			Assert.Contains("surface \"Shown\" color #FFFFFF type DEFAULT texture \"\" vertices 6 triangles 2", sync[1]);
		}

		[Fact]
		public void ColoursResolveByLayerByBlockAndIntoColourMaterials()
		{
			string[] sync = Start(
				"LAYER MAKE Walls", "LAYER COLOR Walls 1", "3DFACE 0,0,0 1,0,0 1,1,0",
				"3DFACE 0,0,0 1,0,0 1,1,0", "CHPROP L COLOR 10,20,30",
				"LAYER MAKE 0", "3DFACE 0,0,0 1,0,0 1,1,0", "CHPROP L COLOR BYBLOCK", "BLOCK B 0,0,0 L",
				"LAYER MAKE Walls", "INSERT B 0,0,0", "CHPROP L COLOR 3");
			Assert.Contains("color #FF0000", Surface(sync, "Walls"));
			// A true colour on a Walls face gets its own material named with the hex, here
			// 10,20,30 as #0A141E; the BYBLOCK face takes the insert's colour 3.
			Assert.Contains("color #0A141E", Surface(sync, "Walls (#0A141E)"));
			Assert.Contains("color #00FF00", Surface(sync, "Walls (Green)"));
		}

		[Fact]
		public void NestedBlocksComposeTheirTransformsAndUnitsBecomeMetres()
		{
			string[] sync = Start(
				"INSUNITS Centimeters",
				"3DFACE 0,0,0 100,0,0 100,100,0", "BLOCK Leaf 0,0,0 L",
				"INSERT Leaf 0,1000,0", "BLOCK Outer 0,0,0 L",
				"INSERT Outer 0,0,500 2 90");
			// Leaf at (0,10 m) in Outer, which is turned 90 degrees, doubled and raised 5 m: x -22..-20, y 0..2, z 5.
			Assert.Contains("box (-22,5,0)-(-20,5,2)", Surface(sync, "0"));
		}
	}
}
