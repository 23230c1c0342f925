/*
 * Checks that live and exporter options survive a save and load through the current user's
 * registry key, and that hand-written facet limits are parsed and clamped.
 */
using Microsoft.Win32;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	public class OptionsTests
	{
		/// <summary>
		/// Writes a raw value straight into the settings key, bypassing SaveToRegistry, so that
		/// loading can be tested on strings.
		/// </summary>
		private static void SetValue(string name, object value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsGlobal.REG_KEY_NAME)) key.SetValue(name, value);
		}

		[Fact]
		public void LiveOptionsRoundTripThroughTheRegistryAndClampTheFacetLimit()
		{
			Session.Clean();
			OptionsLive options = new OptionsLive();
			options.LoadFromRegistry();
			// A missing UseUCSLive reads as on, unlike the defaults.
			Assert.True(options.UseUCS);
			options.CameraSyncOnStart = false;
			options.ColorAsMaterial = false;
			options.UseUCS = false;
			options.MaxFacetRes = 2.5;
			options.SaveToRegistry();

			OptionsLive read = new OptionsLive();
			read.LoadFromRegistry();
			Assert.Equal((false, false, false, 2.5), (read.CameraSyncOnStart, read.ColorAsMaterial, read.UseUCS, read.MaxFacetRes));

			// A string of 25 is above the range and reads back clamped to 10.
			SetValue("MaxFacetResLive", "25");
			read.LoadFromRegistry();
			Assert.Equal(10, read.MaxFacetRes);
		}

		[Fact]
		public void ExporterOptionsRoundTripAndReadCommaDecimals()
		{
			Session.Clean();
			OptionsExporter options = new OptionsExporter { CollectTextures = false, ExportNodes = false, OptimizeGeometry = false, ColorAsMaterial = false, UseUCS = true, MaxFacetRes = 0.5 };
			options.SaveToRegistry();

			OptionsExporter read = new OptionsExporter();
			read.LoadFromRegistry();
			Assert.Equal((false, false, false, false, true, 0.5), (read.CollectTextures, read.ExportNodes, read.OptimizeGeometry, read.ColorAsMaterial, read.UseUCS, read.MaxFacetRes));

			// A comma decimal is accepted: 0,005 parses as 0.005, which is below the minimum, so
			// it rises to 0.01.
			SetValue("MaxFacetRes", "0,005");
			read.LoadFromRegistry();
			Assert.Equal(0.01, read.MaxFacetRes);
		}
	}
}
