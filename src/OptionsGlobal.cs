/*
 * Holds the shared registry key path and the settings version. LoadDefaults creates the key if it
 * is needed and raises a stored SettingsVersion below 350 to 350, while a higher stored value is
 * left unchanged.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace LiveSyncForAutoCAD
{
    public class OptionsGlobal
    {
        public const string REG_KEY_NAME = @"Software\ElraLor\PluginForAutoCAD";
        public const int SETTINGS_VERSION = 350;

        public static void LoadDefaults()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_KEY_NAME, true);

            int settingsVersion = Convert.ToInt32(key.GetValue("SettingsVersion", 0), CultureInfo.InvariantCulture);
            if (settingsVersion < SETTINGS_VERSION)
            {
                key.SetValue("SettingsVersion", SETTINGS_VERSION, RegistryValueKind.DWord);
            }

            key.Close();
        }
    }
}
