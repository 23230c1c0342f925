/*
 * Builds a small scene through scripted sessions: three faces, a textured material and a block
 * insert. It exports the scene as COLLADA both through the LIVESYNC command prompts and through
 * its dialogs, then reads the written .dae files with LINQ to XML. Load checks the header every
 * export shares and Count sums a numeric attribute over elements. The last test checks the
 * facet-limit scale that the dialogs' track bars use.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	/// <summary>The COLLADA export from the command line and through its dialogs.</summary>
	public class ExportTests
	{
		private static readonly XNamespace C = "http://www.collada.org/2005/11/COLLADASchema";

		/// <summary>
		/// Writes the logo resource as a PNG into the session folder, so the Brick material points
		/// at a real file that an export can copy.
		/// </summary>
		private static string Texture()
		{
			Directory.CreateDirectory(Session.Folder);
			string path = Path.Combine(Session.Folder, "brick.png");
			Properties.Resources.logo.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			return path;
		}

		/// <summary>
		/// Scene is a property, so every read writes the texture again. The quad gives 2 triangles
		/// and the second face 1. The third face gets Brick and becomes block B, which is placed
		/// 5000 mm along x.
		/// </summary>
		private static string[] Scene => new[]
		{
			"MATERIAL Brick TEXTURE " + Texture(),
			"3DFACE 0,0,0 1000,0,0 1000,1000,0 0,1000,0", "3DFACE 0,0,0 0,1000,0 0,1000,1000",
			"3DFACE 0,0,0 100,0,0 100,0,100", "CHPROP L MATERIAL Brick", "BLOCK B 0,0,0 L", "INSERT B 5000,0,0",
		};

		private static XDocument Load(string path)
		{
			XDocument dae = XDocument.Load(path);
			Assert.Equal("1.4.1", (string)dae.Root.Attribute("version"));
			Assert.Equal("Y_UP", (string)dae.Descendants(C + "up_axis").Single());
			Assert.Equal("1", (string)dae.Descendants(C + "unit").Single().Attribute("meter"));
			return dae;
		}

		/// <summary>
		/// Every matched element must carry the attribute, since casting a missing one to int
		/// throws.
		/// </summary>
		private static int Count(XDocument dae, string element, string attribute) => dae.Descendants(C + element).Sum(e => (int)e.Attribute(attribute));

		[Fact]
		public void CommandLineExportWritesTheSceneWithNodesTexturesAndWeldingAsAsked()
		{
			Session.Clean();
			string folder = Path.Combine(Session.Folder, "cli");
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
			// The first export is given a file name, all.obj, and the check below looks for
			// all.dae beside it. The second is given only a folder ending in a slash, and its file
			// is named plan.dae, after the drawing.
			string output = Session.Run("plan.dwg", Scene.Concat(
				"LIVESYNC", "eXport", "1", "ON", "1", "1", "1", Path.Combine(folder, "all.obj"),
				"LIVESYNC", "X", "0", "0", "OFF", "1", "1", folder + "/"));

			XDocument all = Load(Path.Combine(folder, "all.dae"));
			XDocument none = Load(Path.Combine(folder, "plan.dae"));
			Assert.Contains("Collada file has been saved: " + Path.Combine(folder, "all.dae"), output);
			// Each of the two exports opens one temporary viewer document and deletes it again.
			Assert.Equal(2, Session.Count(output, "[viewer] document deleted: TemporaryColladaDocument"));
			// Two faces of colour material "0" (2 + 1 triangles) and the block's face in Brick, all double-sided.
			Assert.Equal(new[] { "0", "Brick" }, all.Descendants(C + "material").Select(m => (string)m.Attribute("name")).OrderBy(n => n));
			// The 4 faces' triangles, doubled for their back sides, give 8 in both files.
			Assert.Equal(8, Count(all, "triangles", "count"));
			Assert.Equal(8, Count(none, "triangles", "count"));
			// The first export copies the texture into a folder named after its file and refers to
			// it by relative path. The second refers to the original file by a file URI.
			Assert.Equal("all_textures/brick.png", (string)all.Descendants(C + "init_from").First());
			Assert.True(File.Exists(Path.Combine(folder, "all_textures", "brick.png")));
			Assert.StartsWith("file://", (string)none.Descendants(C + "init_from").First());
			// The first export writes node matrices, 3 of them. The second writes none.
			Assert.Equal(3, all.Descendants(C + "matrix").Count());
			Assert.Empty(none.Descendants(C + "matrix"));
			// The first export welds vertices, so its accessors hold fewer entries than the
			// second's.
			Assert.True(Count(all, "accessor", "count") < Count(none, "accessor", "count"));
			// The block reference's node: translation in the last column, in metres, Y up.
			Assert.Contains(all.Descendants(C + "matrix"), m => ((string)m).Split(' ').Select(float.Parse).SequenceEqual(new float[] { 1, 0, 0, 5, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }));
		}

		[Fact]
		public void DialogExportsKeepTheirChoicesInTheRegistry()
		{
			Session.Clean();
			string file = Path.Combine(Session.Folder, "dialog.dae");
			File.Delete(file);
			// The UCS origin is raised 1000 mm before both dialogs run. The second dialog sets its
			// bar, then its Export is cancelled, so it writes no file and stores nothing.
			string output = Session.Run("plan.dwg", Scene.Concat("UCS 0,0,1000",
				"LIVESYNC", "exportui", "CHECK Export nodes off", "Export", "SET ComboBox1 " + file, "Save",
				"LIVESYNC", "exportaui", "SET MaxFacetRes 250", "Export", "Cancel"));

			Assert.Equal(8, Count(Load(file), "triangles", "count"));
			Assert.Empty(Load(file).Descendants(C + "matrix"));
			// "Use current UCS" (on when never set) exports in the UCS: 1 m lower, Y up.
			float[] heights = Load(file).Descendants(C + "float_array").Where(a => ((string)a.Attribute("id")).StartsWith("positions"))
				.SelectMany(a => ((string)a).Split(' ').Select(float.Parse).Where((v, i) => i % 3 == 1)).ToArray();
			// The faces span z 0 to 1000 mm. Measured from the UCS origin that is -1000 to 0 mm,
			// which becomes -1 to 0 m on the Y axis.
			Assert.Equal((-1f, 0f), (heights.Min(), heights.Max()));
			Assert.Equal(1, Session.Count(output, "Collada file has been saved"));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OptionsGlobal.REG_KEY_NAME))
				Assert.Equal(0, (int)key.GetValue("ExportNodes"));
			OptionsExporter stored = new OptionsExporter();
			stored.LoadFromRegistry();
			// The cancelled second dialog did not store its 250, so the stored value is still 1.
			Assert.Equal(1, stored.MaxFacetRes);

			using (DialogExporterEx dialog = new DialogExporterEx())
			{
				dialog.MaxFacetRes.Value = 250;
				dialog.InitFileDialog("x.dae", Session.Folder);
				// A bar value of 250 lies halfway through the decade from 1 to 10, so it gives 1 +
				// 0.5 × 9 = 5.5.
				Assert.Equal(5.5, dialog.GetExportingOptions().MaxFacetRes, 6);
			}
		}

		[Fact]
		public void TheFacetLimitTrackBarCoversThreeDecades()
		{
			// A TrackBar's default Maximum is 10, so it is raised here to allow the value 300.
			TrackBar bar = new TrackBar { Maximum = 300 };
			// Each 100 steps covers one decade, linear inside it: 0 to 100 covers 0.01 to 0.1, 100
			// to 200 covers 0.1 to 1, and 200 to 300 covers 1 to 10. So 10 gives 0.01 + 0.1 × 0.09
			// = 0.019, and 150 gives 0.1 + 0.5 × 0.9 = 0.55.
			foreach (var (value, limit) in new[] { (0, 0.01), (10, 0.019), (150, 0.55), (200, 1.0), (300, 10.0) })
			{
				bar.Value = value;
				Assert.Equal(limit, DialogOptionsLiveEx.GetFacetResMaxValue(bar), 6);
				// Setting the limit back must return the bar to the same value, so the two
				// mappings invert each other.
				DialogOptionsLiveEx.SetFacetResMaxValue(bar, limit);
				Assert.Equal(value, bar.Value);
			}
		}
	}
}
