/*
 * Runs scripted drawing sessions and checks the surface line the viewer receives for each
 * material: colour as hex, kind, texture path and vertex counts. Reading the sync before and after
 * a MARK shows a colour change being resent. Other tests turn colour-as-material off and map a
 * second database's materials by name.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>The drawing's materials as MaterialManager sends them.</summary>
	public class MaterialTests
	{
		/// <summary>
		/// Picks the one sync line for a named surface; Single fails the test if the name appears
		/// on no line or on several.
		/// </summary>
		private static string Surface(string[] sync, string name) => sync.Single(s => s.Contains("surface \"" + name + "\""));

		[Fact]
		public void ADrawingsMaterialReachesTheViewerWithItsColourTextureAndKindBeforeAndAfterAChange()
		{
			Session.Clean();
			Directory.CreateDirectory(Session.Folder);
			Properties.Resources.logo.Save(Path.Combine(Session.Folder, "oak.png"), System.Drawing.Imaging.ImageFormat.Png);
			string output = Session.Run("plan.dwg",
				"MATERIAL Oak TEXTURE oak.png", "MATERIAL Clear-Glass COLOR 0,128,255", "MATERIAL Pool_Water COLOR 0,0,200",
				"3DFACE 0,0,0 1,0,0 1,1,0", "CHPROP L MATERIAL Oak",
				"LAYER MAKE Glazing", "LAYER MATERIAL Glazing Clear-Glass", "3DFACE 0,0,0 1,0,0 1,1,0",
				"LIVESYNC", "Start", "DELAY 400", "MARK", "MATERIAL Pool_Water COLOR 0,200,0", "MATERIAL Clear-Glass COLOR 255,0,0", "DELAY 400");

			// Only output before the MARK is searched, so this is the sync sent before the two
			// colour changes; each COLOR triple becomes hex, e.g. 0,128,255 gives #0080FF.
			string[] before = Session.LastSync(output.Substring(0, output.IndexOf("Command: MARK")));
			// A textured material is white so that its texture is not tinted; the texture is found beside the drawing.
			Assert.Matches("surface \"Oak\" color #FFFFFF type DEFAULT texture \".*oak.png\" vertices 6 triangles 2", Surface(before, "Oak"));
			Assert.Contains("color #0080FF type CLEAR texture \"\" vertices 6", Surface(before, "Clear-Glass"));
			// Pool_Water stays DEFAULT because an underscore does not separate words, while the
			// hyphen in Clear-Glass lets it be CLEAR.
			Assert.Contains("color #0000C8 type DEFAULT", Surface(before, "Pool_Water"));
			string[] after = Session.LastSync(output);
			Assert.Contains("color #FF0000 type CLEAR texture \"\" vertices 6", Surface(after, "Clear-Glass"));

			Session.Clean();
			// A hyphenated water name with no colour given arrives as WATER with grey #B4B4B4.
			string water = string.Join("\n", Session.LastSync(Session.Run("plan.dwg", "MATERIAL Pool-Water", "LIVESYNC", "Start", "DELAY 400")));
			Assert.Contains("surface \"Pool-Water\" color #B4B4B4 type WATER", water);
		}

		[Fact]
		public void WithoutColourAsMaterialGeometryGoesToTheDefaultMaterial()
		{
			Session.Clean();
			OptionsGlobal.LoadDefaults();
			// Defaults are loaded first so only these two live options differ; with
			// ColorAsMaterial off, the red face is not split into a colour material.
			new OptionsLive { ColorAsMaterial = false, UseUCS = false }.SaveToRegistry();
			string[] sync = Session.LastSync(Session.Run("plan.dwg", "3DFACE 0,0,0 1,0,0 1,1,0", "CHPROP L COLOR 1", "LIVESYNC", "Start", "DELAY 400"));
			Assert.Contains("surface \"Default material\" color #AAAAAA type Generic texture \"\" vertices 6 triangles 2", Assert.Single(sync));
		}

		[Fact]
		public void AnotherDatabasesMaterialsMapByName()
		{
			Session.Clean();
			AutoCADStandIn.Host.Reset();
			Document doc = AutoCADStandIn.Host.Open(null);
			doc.Database.AddMaterial(new Material { Name = "Brick" });
			Database xref = new Database(true, true);
			ObjectId brick = xref.AddMaterial(new Material { Name = "Brick" });
			ObjectId stone = xref.AddMaterial(new Material { Name = "Stone" });

			MaterialManager manager = new MaterialManager();
			// Init comes before SetCurrentDataBase; the lookups then use the second database's
			// ObjectId hashes, cast to ulong, as keys.
			manager.Init(doc, null, true);
			manager.SetCurrentDataBase(xref);

			Assert.Equal("Brick", manager.GetMaterial((ulong)brick.GetHashCode()).Name);
			Assert.Equal(manager.GetMaterial("Brick").materialID, manager.ResolveXrefMaterial((ulong)brick.GetHashCode()));
			Assert.False(manager.HasMaterial((ulong)stone.GetHashCode()));
			Assert.True(manager.IsByLayer((ulong)xref.ByLayerMaterial.GetHashCode()));
		}
	}
}
