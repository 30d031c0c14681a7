/*
 * Drives the ribbon buttons that switch the main window between views and that end the current
 * device connection or open file. Whenever the data context becomes an IControlModel, each
 * button's checked state and visibility are recomputed from the view model type and from the
 * AppContextModel's Connection and FilePath. Click handlers resolve MainWindow and AppContextModel
 * through the view model's Resolver, update AppSettings, and then have MainWindow close or open
 * views. Several handlers first change the connection baud rate and refresh its description when
 * that succeeds.
 */
namespace Talrarel.UI.Views
{
    using Talrarel.Framework.UI;
    using System.ComponentModel;
    using System.Windows;
    using Talrarel.UI.Views.DataDownload;
    using Talrarel.Globals.Localization;
    using System.Linq;
    using Talrarel.UI.Views.SystemConfiguration;
    using Talrarel.UI.Views.BeamCheck;
    using Talrarel.UI.Views.DataManagement;
    using Talrarel.UI.Dialogs.StatusCodeLookup;

    /// <summary>
    /// Interaction logic for CommonViewRibbonGroup.xaml
    /// </summary>
    public sealed partial class CommonViewRibbonGroup : MvvmRibbonGroup<IControlModel>
    {
        public CommonViewRibbonGroup()
        {
            InitializeComponent();
            // In the designer no handler is attached, so the buttons keep their XAML state there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                this.DataContextChanged += (sender, e) =>
                {
                    var controlModel = e.NewValue as IControlModel;
                    if (controlModel != null)
                    {
                        var appContextModel = controlModel.Resolver.Resolve<AppContextModel>();

                        // A button is checked when its view model is the current one; the
                        // SystemConfiguration and DataDownload handlers use this to ignore clicks
                        // on the current view.
                        _systemConfigurationButton.IsChecked = controlModel is SystemConfigurationViewModel;
                        _dataDownloadButton.IsChecked = controlModel is DataDownloadViewModel;
                        _dataManagementButton.IsChecked = controlModel is DataManagementViewModel;
                        // Every visibility is reset to its default first because the same control
                        // gets new data contexts; without this, buttons hidden for an earlier view
                        // would stay hidden.
                        _returnToDataViewButton.Visibility = Visibility.Collapsed;
                        _statusCodesButton.Visibility = Visibility.Visible;
                        _dataManagementButton.Visibility = Visibility.Visible;
                        _systemConfigurationButton.Visibility = Visibility.Visible;
                        _dataDownloadButton.Visibility = Visibility.Visible;

                        if (controlModel is BeamCheckViewModel)
                        {
                            _statusCodesButton.Visibility = Visibility.Collapsed;
                            _dataManagementButton.Visibility = Visibility.Collapsed;
                            _returnToDataViewButton.Visibility = Visibility.Visible;
                        }

                        _disconnectButton.Visibility = appContextModel.Connection == null ? Visibility.Collapsed : Visibility.Visible;
                        _doneAndCloseButton.Visibility = appContextModel.FilePath == null ? Visibility.Collapsed : Visibility.Visible;

                        // With a file open the device buttons are hidden. For example, with a
                        // BeamCheckViewModel and a file path, only return, done-and-close and, if
                        // connected, disconnect remain visible among the buttons set here.
                        if (appContextModel.FilePath != null)
                        {
                            _systemConfigurationButton.Visibility = Visibility.Collapsed;
                            _dataDownloadButton.Visibility = Visibility.Collapsed;
                        }
                    }
                };
            }
        }

        private void Disconnect(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();

            // Settings are cleared before TryCloseCurrentView, so they stay cleared even when
            // closing the view is refused and the method returns.
            AppSettings.LastFileSelected = null;
            AppSettings.PreviouslyOpenFiles = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { "" });
            AppSettings.LastDataViewWasDatabase = false;

            if (!mainWindow.TryCloseCurrentView())
            {
                return;
            }

            // The baud rate is set back to 9600 while still connected, before Disconnect; the
            // description is refreshed only when that change succeeded.
            if (mainWindow.ViewModel.AppContext.Connection != null)
            {
                // OK to Ignore if unsuccessful
                if (mainWindow.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    mainWindow.ViewModel.AppContext.ChangeConnectionDescription();
                }

                mainWindow.ViewModel.AppContext.Disconnect();
            }
        }

        private void DoneAndClose(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();

            AppSettings.LastFileSelected = null;
            AppSettings.PreviouslyOpenFiles = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { "" });
            AppSettings.LastDataViewWasDatabase = false;

            if (!mainWindow.TryCloseCurrentView())
            {
                return;
            }

            // The file is closed before the connection is dropped, and both run only after the
            // current view has closed.
            mainWindow.ViewModel.AppContext.CloseFile();
            mainWindow.ViewModel.AppContext.Disconnect();
        }

        private void SystemConfiguration(object sender, RoutedEventArgs e)
        {
            if (_systemConfigurationButton.IsChecked)
            {
                return;
            }

            AppSettings.LastFileSelected = null;
            AppSettings.PreviouslyOpenFiles = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { "" });
            AppSettings.LastDataViewWasDatabase = false;

            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            // If CheckConnection fails, the method returns with the settings above already
            // cleared.
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var appContextModel = ViewModel.Resolver.Resolve<AppContextModel>();

            // OK to Ignore if unsuccessful
            if (appContextModel.Connection.ChangeBaudRateTo9600())
            {
                appContextModel.ChangeConnectionDescription();
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenSystemConfigurationView();
        }

        private void DataDownload(object sender, RoutedEventArgs e)
        {
            if (_dataDownloadButton.IsChecked)
            {
                return;
            }

            AppSettings.LastFileSelected = null;
            AppSettings.PreviouslyOpenFiles = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { "" });
            AppSettings.LastDataViewWasDatabase = false;

            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var appContextModel = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContextModel.Connection == null)
            {
                return;
            }

            // The snapshot is refreshed so NewFiles reflects the device now; with no new files the
            // user is told, and the baud rate and view stay unchanged.
            appContextModel.Connection.RefreshDeviceInfoSnapshot();
            if (appContextModel.Connection.DeviceInfo.NewFiles == null || !appContextModel.Connection.DeviceInfo.NewFiles.Any())
            {
                MessageBox.Show(Window.GetWindow(this), Lang.Common_NoNewData, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // OK to Ignore if unsuccessful
            if (appContextModel.Connection.ChangeBaudRateToOriginalBaudRate())
            {
                appContextModel.ChangeConnectionDescription();
            }

            // Reached only when there are new files. Here the rate goes back to the connection's
            // original rate, while the system configuration path uses 9600.
            ViewModel.Resolver.Resolve<MainWindow>().OpenDataDownload();
        }

        private void DataManagement(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();

            // The flag is set before CloseFile and cleared afterwards only when the ToString text
            // of the clicked element contains the localized selected-files label.
            AppSettings.LastDataViewWasDatabase = true;
            mainWindow.ViewModel.AppContext.CloseFile();

            if (e.OriginalSource.ToString().Contains(Lang.Common_SelectedFiles))
            {
                AppSettings.LastDataViewWasDatabase = false;
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenDataManagement();
        }

        private void StatusCodesButtonClicked(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and owned by this control's window, so the handler returns only
            // after it closes.
            var window = new StatusCodeLookupDialog();
            window.Owner = Window.GetWindow(this);

            window.ShowDialog();
        }

        private void DataManagementSelectedFiles(object sender, RoutedEventArgs e)
        {
            // CloseFile runs while the flag is true; the flag is then set false before the data
            // management view opens.
            AppSettings.LastDataViewWasDatabase = true;
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            mainWindow.ViewModel.AppContext.CloseFile();
            AppSettings.LastDataViewWasDatabase = false;

            var appContext = ViewModel.Resolver.Resolve<AppContextModel>();

            // The match ignores case by lowering the path; for example, a path ending in
            // "Many_Files.dat" is replaced by the fixed text "Selected files".
            if (appContext.FilePath != null &&
                appContext.FilePath.ToLower().Contains("many_files"))
            {
                appContext.FilePath = "Selected files";
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenDataManagement();
        }

        private void DataManagementReturnToPreviousDataView(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            // Unlike the other data management handlers, this one leaves LastDataViewWasDatabase
            // unchanged.
            mainWindow.ViewModel.AppContext.CloseFile();

            ViewModel.Resolver.Resolve<MainWindow>().OpenDataManagement();
        }
    }
}
