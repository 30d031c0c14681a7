namespace Talrarel.UI
{
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using Talrarel.Framework.Ioc;
    using Talrarel.Globals;

    /// <summary>
    /// The program's start: sets up the shared parts and shows the main window.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Caption of the program's message boxes.
        /// </summary>
        public static string Caption
        {
            get { return GlobalConstants.ApplicationName; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Models created from now on check that they run on this (the UI) thread.
            GlobalConstants.Dispatcher = Dispatcher;

            // The settings are read now, so that everything after this sees them.
            RuntimeHelpers.RunClassConstructor(typeof(AppSettings).TypeHandle);

            // Downloaded files go to the data folder of the user's application data until
            // another one is chosen.
            if (AppSettings.DownloadedFilesFolder == null)
            {
                var downloadedFilesFolder = Path.Combine(GlobalConstants.MainApplicationDataFolder, "DownloadedFiles");
                Directory.CreateDirectory(downloadedFilesFolder);
                AppSettings.UpdateDownloadedFilesFolder(downloadedFilesFolder);
                AppSettings.Save();
            }

            // The resolver shares one instance of each [Component] class of the program (the
            // application context, the main window and its model) and builds the view models.
            var resolver = new Resolver(typeof(App).Assembly);

            var mainWindow = resolver.Resolve<MainWindow>();
            MainWindow = mainWindow;
            mainWindow.Show();
        }
    }
}
