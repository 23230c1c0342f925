/*
 * Holds the export settings and moves them between memory and a per-user registry key. The
 * constructor applies the built-in defaults, and LoadFromRegistry then overwrites each value with
 * the stored one, falling back to a default for any value that is missing. SaveToRegistry writes
 * the flags as DWORDs and the facet limit as a string. FilePath is neither loaded nor saved.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace LiveSyncForAutoCAD
{
    public class OptionsExporter
    {
        public string FilePath { get; set; }
        public bool CollectTextures { get; set; }
        public bool ExportNodes { get; set; }
        public bool OptimizeGeometry { get; set; }
        public bool ColorAsMaterial { get; set; }
        public bool UseUCS { get; set; }
        public double MaxFacetRes { get; set; }

        public OptionsExporter()
        {
            LoadDefaults();
        }

        public void LoadDefaults()
        {
            CollectTextures = true;
            ExportNodes = true;
            OptimizeGeometry = true;
            ColorAsMaterial = true;
            UseUCS = false;
            MaxFacetRes = 1;
        }

        public void LoadFromRegistry()
        {
            // CreateSubKey opens the key, or creates it if it is absent, so loading on first run
            // finds an empty key rather than failing.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsGlobal.REG_KEY_NAME);
            
            // A missing value falls back to 1, which converts to true.
            CollectTextures = Convert.ToBoolean(key.GetValue("CollectTextures", 1), CultureInfo.InvariantCulture);
            ExportNodes = Convert.ToBoolean(key.GetValue("ExportNodes", 1), CultureInfo.InvariantCulture);
            OptimizeGeometry = Convert.ToBoolean(key.GetValue("OptimizeGeometry", 1), CultureInfo.InvariantCulture);
            ColorAsMaterial = Convert.ToBoolean(key.GetValue("ColorAsMaterial", 1), CultureInfo.InvariantCulture);
            UseUCS = Convert.ToBoolean(key.GetValue("UseUCS", 1), CultureInfo.InvariantCulture);

            // Commas are replaced with dots so that a value saved in a comma-decimal culture still
            // parses under the invariant culture, for example "0,5" becomes 0.5.
            string maxFacetResStr = ((string)key.GetValue("MaxFacetRes", "1.0")).Replace(",", ".");
            // The value is clamped to the range 0.01 to 10. A stored 25 becomes 10, and 0.001
            // becomes 0.01.
            MaxFacetRes = Math.Min(10, Math.Max(0.01, Convert.ToDouble(maxFacetResStr, CultureInfo.InvariantCulture)));

            key.Close();
        }

        public void SaveToRegistry()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsGlobal.REG_KEY_NAME, true);
            // Booleans stored as DWORD become 1 or 0, which is the form the loader converts back.
            key.SetValue("CollectTextures", CollectTextures, RegistryValueKind.DWord);
            key.SetValue("ExportNodes", ExportNodes, RegistryValueKind.DWord);
            key.SetValue("OptimizeGeometry", OptimizeGeometry, RegistryValueKind.DWord);
            key.SetValue("ColorAsMaterial", ColorAsMaterial, RegistryValueKind.DWord);
            key.SetValue("UseUCS", UseUCS, RegistryValueKind.DWord);
            key.SetValue("MaxFacetRes", MaxFacetRes.ToString());
            key.Close();
        }
    }
}
