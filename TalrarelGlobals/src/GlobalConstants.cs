using System;
using System.IO;
using System.Windows.Threading;

namespace Talrarel.Globals
{
    /// <summary>
    /// Values shared by every part of the application. All of them are fixed except Dispatcher,
    /// which the program's start sets to the dispatcher of the UI thread.
    /// </summary>
    public static class GlobalConstants
    {
        /// <summary>
        /// Name shown as the caption of message boxes.
        /// </summary>
        public const string ApplicationName = "TalteVan SL: Intelligent Flow";

        /// <summary>
        /// Time in milliseconds that a device listing may take; each reply packet waits a
        /// thirtieth of it.
        /// </summary>
        public const int ConnectionTimeout = 30000;

        /// <summary>
        /// Earliest sample time that the charts accept. The instrument clock counts from this date.
        /// </summary>
        public static readonly DateTime UswMinDate = new DateTime(2000, 1, 1, 0, 0, 0);

        /// <summary>
        /// Latest sample time that the charts accept.
        /// </summary>
        public static readonly DateTime UswMaxDate = new DateTime(2100, 1, 1, 0, 0, 0);

        /// <summary>
        /// Per-user folder of the application's own files: <user>\AppData\Roaming\TalteVan\SL.
        /// </summary>
        public static readonly string MainApplicationDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalteVan", "SL");

        /// <summary>
        /// Folder that holds the program's executable.
        /// </summary>
        public static readonly string MainApplicationExeFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// File that caches the data files the user selected outside the data folder.
        /// </summary>
        public static readonly string MainApplicationSelectedFilesCache =
            Path.Combine(MainApplicationDataFolder, "SelectedFilesCache.dat");

        /// <summary>
        /// Dispatcher of the UI thread; set once when the program starts.
        /// </summary>
        public static Dispatcher Dispatcher { get; set; }
    }
}
