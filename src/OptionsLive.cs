/*
 * Holds the live-sync settings in the same registry key as the export settings. Value names that
 * would clash are given a "Live" suffix, so the two setting sets stay separate. Loading applies
 * the same defaults, comma handling and 0.01 to 10 clamp for the facet limit as the export
 * options, and saving writes DWORD flags and a string facet limit.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace LiveSyncForAutoCAD
{
    public class OptionsLive
    {
        public bool CameraSyncOnStart { get; set; }
        public bool ColorAsMaterial { get; set; }
        public bool UseUCS { get; set; }
        public double MaxFacetRes { get; set; }

        public OptionsLive()
        {
            LoadDefaults();
        }

        public void LoadDefaults()
        {
            CameraSyncOnStart = true;
            ColorAsMaterial = true;
            UseUCS = false;
            MaxFacetRes = 1;
        }

        public void LoadFromRegistry()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsGlobal.REG_KEY_NAME);

            CameraSyncOnStart = Convert.ToBoolean(key.GetValue("CameraSyncOnStart", 1), CultureInfo.InvariantCulture);
            // The suffixed name keeps this flag apart from the export option stored under
            // "ColorAsMaterial".
            ColorAsMaterial = Convert.ToBoolean(key.GetValue("ColorAsMaterialLive", 1), CultureInfo.InvariantCulture);
            UseUCS = Convert.ToBoolean(key.GetValue("UseUCSLive", 1), CultureInfo.InvariantCulture);

            string maxFacetResStr = ((string)key.GetValue("MaxFacetResLive", "1.0")).Replace(",", ".");
            // A stored "0,25" becomes 0.25, and any value above 10 is cut down to 10.
            MaxFacetRes = Math.Min(10, Math.Max(0.01, Convert.ToDouble(maxFacetResStr, CultureInfo.InvariantCulture)));

            key.Close();
        }

        public void SaveToRegistry()
        {
            // OpenSubKey does not create the key, so the key must already exist, for example from
            // LoadFromRegistry or OptionsGlobal.LoadDefaults.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(OptionsGlobal.REG_KEY_NAME, true);
            key.SetValue("CameraSyncOnStart", CameraSyncOnStart, RegistryValueKind.DWord);
            key.SetValue("ColorAsMaterialLive", ColorAsMaterial, RegistryValueKind.DWord);
            key.SetValue("UseUCSLive", UseUCS, RegistryValueKind.DWord);
            key.SetValue("MaxFacetResLive", MaxFacetRes.ToString());
            key.Close();
        }
    }
}
