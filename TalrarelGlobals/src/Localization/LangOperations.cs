using System;
using System.IO;
using Microsoft.Win32;

namespace Talrarel.Globals.Localization
{
    public static class LangOperations
    {
        /// <summary>
        /// Key under HKEY_CURRENT_USER whose value LanguageFile holds the path of the chosen
        /// language file; the settings (AppSettings.SetLanguageFile) write it.
        /// </summary>
        private const string SettingsRegistryPath = "SOFTWARE\\TalteVan\\SL\\01";

        /// <summary>
        /// Returns the language file that the user chose, or null when none is chosen or the chosen
        /// file no longer exists, in which case the program shows its English texts.
        /// </summary>
        public static string GetBestLanguageFile()
        {
            using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(SettingsRegistryPath))
            {
                string languageFile = settingsKey == null ? null : settingsKey.GetValue("LanguageFile") as string;

                return !String.IsNullOrEmpty(languageFile) && File.Exists(languageFile) ? languageFile : null;
            }
        }
    }
}
