using System;
using System.Windows;
using Microsoft.Win32;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Dialogs.FlowDisplayCalibration
{
    /// <summary>
    /// Makes the flow display output its 4, 20 or 12 mA level on all channels, so that the data
    /// logger reading them can be calibrated, and programs new firmware into the display.
    /// </summary>
    public partial class FlowDisplayCalibrationDialog
    {
        /// <summary>
        /// The output levels of the instrument's command, by button.
        /// </summary>
        private const int MinimumOutputRange = 0;
        private const int MaximumOutputRange = 1;
        private const int MeanOutputRange = 2;

        private readonly AppContextModel _appContext;

        public FlowDisplayCalibrationDialog(AppContextModel appContext)
        {
            InitializeComponent();
            _appContext = appContext;
            DataContext = appContext;

            _portsComboBox.ItemsSource = FlowDisplayUpgrade.GetAvailablePorts();
            _portsComboBox.SelectedIndex = 0;
        }

        private void Output4mAButtonClick(object sender, RoutedEventArgs e)
        {
            SetOutput(MinimumOutputRange, Lang.FlowDisplayCalibration_Output4mAButton);
        }

        private void Output20mAButtonClick(object sender, RoutedEventArgs e)
        {
            SetOutput(MaximumOutputRange, Lang.FlowDisplayCalibration_Output20mAButton);
        }

        private void Output12mAButtonClick(object sender, RoutedEventArgs e)
        {
            SetOutput(MeanOutputRange, Lang.FlowDisplayCalibration_Output12mAButton);
        }

        private void SetOutput(int range, string message)
        {
            try
            {
                _appContext.Connection.SetAoValues(range);
                MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Programs a firmware file into the flow display on the chosen port, once the user has put
        /// the display into its upgrade mode.
        /// </summary>
        private void UpgradeButtonClick(object sender, RoutedEventArgs e)
        {
            if (_portsComboBox.SelectedItem == null)
            {
                return;
            }
            var portNumber = (ushort)_portsComboBox.SelectedItem;

            var dialog = new OpenFileDialog { CheckFileExists = true, CheckPathExists = true, Multiselect = false };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            if (MessageBoxResult.OK != MessageBox.Show(this, Lang.FlowDisplayFirmwareUpgrade_Instructions, Lang.FlowDisplayFirmwareUpgrade_Title, MessageBoxButton.OKCancel, MessageBoxImage.Information))
            {
                return;
            }

            var statusHandler = new OperationStatusHandler(ReportProgressAndCheckAbort);
            _appContext.SetBusy(Lang.FlowDisplayFirmwareUpgrade_Title);
            bool upgraded;
            try
            {
                upgraded = FlowDisplayUpgrade.IsPortOpen(portNumber) && FlowDisplayUpgrade.UpgradeFirmware(portNumber, dialog.FileName, statusHandler);
            }
            finally
            {
                _appContext.ClearBusy();
            }

            if (upgraded)
            {
                MessageBox.Show(this, Lang.FlowDisplayFirmwareUpgrade_Close, Lang.FlowDisplayFirmwareUpgrade_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(this, Lang.FlowDisplayFirmwareUpgrade_Failed + " " + statusHandler.FirstReportedError, Lang.FlowDisplayFirmwareUpgrade_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the window draw while the display is programmed; the upgrade cannot be cancelled.
        /// </summary>
        private static bool ReportProgressAndCheckAbort(OperationStatusHandler operationStatusHandler, OperationStatusHandlerReportType reportType)
        {
            UiUtilities.DoEvents();
            return false;
        }
    }
}
