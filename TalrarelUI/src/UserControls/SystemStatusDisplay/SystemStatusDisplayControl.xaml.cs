namespace Talrarel.UI.UserControls.SystemStatusDisplay
{
    using System.Windows;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Dialogs.RealTimeDisplay;

    /// <summary>
    /// Shows the system information of the system configuration view.
    /// </summary>
    public sealed partial class SystemStatusDisplayControl : MvvmUserControl<SystemStatusDisplayControlModel>
    {
        public SystemStatusDisplayControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the real-time display of the connected instrument. The instrument sends its live
        /// data only in the binary output format.
        /// </summary>
        private void ViewLiveDataClick(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            if (mainWindow.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType != RealTimeOutputType.Ycp)
            {
                MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_RealTimeDataView, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new RealTimeDisplayDialog(mainWindow.ViewModel) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }
    }
}
