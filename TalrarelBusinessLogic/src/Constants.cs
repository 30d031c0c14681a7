using System.IO;
using Talrarel.Globals;

namespace Talrarel.BusinessLogic
{
    /// <summary>
    /// Contains constant values used throughout the product.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The name of the application.
        /// </summary>
        public const string ApplicationName = "TalteVan SL: Intelligent Flow";

        /// <summary>
        /// Registry path for the application settings.
        /// </summary>
        public const string SettingsRegistryPath = "SOFTWARE\\TalteVan\\SL\\01";

        /// <summary>
        /// Primary application folder where custom logos and templates et al are stored
        /// </summary>
        public static readonly string ApplicationDataFolder = GlobalConstants.MainApplicationDataFolder;

        /// <summary>
        /// Location of folder where the CPP executables reside.
        /// </summary>
        public static readonly string ApplicationExeFolder = GlobalConstants.MainApplicationExeFolder;

        /// <summary>
        /// Path containing available languages
        /// </summary>
        public static readonly string LanguagesFolder = Path.Combine(ApplicationExeFolder, "Languages");

        /// <summary>
        /// Default folder that will be used when retreiving user defined langauges
        /// </summary>
	    public static readonly string CustomLanguagesFolder = Path.Combine(ApplicationDataFolder, "Custom Languages");

        /// <summary>
        /// Hyperlink to User's Manual.
        /// </summary>
        public static readonly string UsersHelpFilePath = "https://apps.taltevan.example/software/sl/sl-manual.pdf";

        /// <summary>
        /// Hyperlink to Software Release Notes.
        /// </summary>
        public static readonly string SoftwareReleaseNotesPath = "https://apps.taltevan.example/software/sl/sl-software-release-notes.pdf";

        /// <summary>
        /// Path to the translator application.
        /// </summary>
        public static readonly string TranslatorApplicationPath = Path.Combine(ApplicationExeFolder, "Talrarel.Translator.exe");
    }
}
