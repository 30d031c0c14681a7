/*
 * Runs file downloads and memory formatting for the connected device, driving progress and
 * cancellation through DataDownloadViewModel. The download-selected, download-all and double-click
 * handlers all funnel into Download, which fetches each file in turn through AppContext.Connection
 * and removes those that succeed from the list. Download and FormatClicked both give
 * ReportProgressAndCheckAbort to the connection as their status callback. That callback turns
 * reported percentages into overall progress and returns IsCanceling, so a Cancel click can stop
 * the work. The three private fields carry byte totals and the current file between Download and
 * that callback, so they must be set before each connection call.
 */
namespace Talrarel.UI.Views.DataDownload
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Collections.Generic;
    using Framework.UI;
    using BusinessLogic.Devices;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Interaction logic for DataDownloadView.xaml
    /// </summary>
    public sealed partial class DataDownloadView : ViewControlBase<DataDownloadViewModel>
    {
        /// <summary>
        /// Sum of BytesLeftToDownload over every file in the current batch, used as the denominator
        /// of the overall progress percentage.
        /// </summary>
        private long _downloadingTotalBytes;
        /// <summary>
        /// Bytes left in the files already processed in this batch; it is added after each file
        /// whether that file succeeded, failed or was canceled.
        /// </summary>
        private long _downloadingBytesDownloaded;
        /// <summary>
        /// File whose transfer is under way; while it is null, progress reports leave the
        /// percentage unchanged.
        /// </summary>
        private DeviceFileInfo _downloadingCurrentFileInfo;

        public DataDownloadView()
        {
            this.InitializeComponent();
        }

        private void DownloadSelected(object sender, RoutedEventArgs e)
        {
            // ToList copies the selection so Download can remove finished files from Files without
            // disturbing its own loop.
            Download(this.ViewModel.Files.Where(f => f.IsSelected).ToList());
        }

        private void DonloadAll(object sender, RoutedEventArgs e)
        {
            Download(this.ViewModel.Files.ToList());
        }

        private void DataGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Download(this.ViewModel.Files.Where(f => f.IsSelected).ToList());
        }

        private void FormatClicked(object sender, EventArgs e)
        {
            var mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();

            if (!mainWindow.CheckConnection())
            {
                return;
            }

            // Formatting while data collection runs requires the user to agree to stop it first;
            // choosing Cancel leaves everything untouched.
            if (mainWindow.IsRunning())
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan SL: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                this.ViewModel.AppContext.StopDaq();
            }

            if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FormatRecorder, "TalteVan SL: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
            {
                return;
            }

            var operationStatusHandler = new OperationStatusHandler(ReportProgressAndCheckAbort);

            // Cleared so a cancel left over from an earlier download does not abort the format at
            // the first status report.
            this.ViewModel.IsCanceling = false;
            this.ViewModel.AppContext.IsRibbonDisabled = true;

            // The nested finally blocks clear the busy message and re-enable the ribbon even if
            // formatting throws.
            try
            {
                this.ViewModel.AppContext.SetBusy(Lang.BusyMessage_Formatting);

                try
                {
                    if (this.ViewModel.AppContext.Connection.FormatMemory(operationStatusHandler))
                    {
                        MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                        // reload system configuration
                        this.ViewModel.Resolver.Resolve<MainWindow>().OpenSystemConfigurationView();

                        // The connection description is refreshed only when the baud rate change
                        // reports success.
                        if (this.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                        {
                            this.ViewModel.AppContext.ChangeConnectionDescription();
                        }
                    }
                    else
                    {
                        MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                finally
                {
                    this.ViewModel.AppContext.ClearBusy();
                }
            }
            finally
            {
                this.ViewModel.AppContext.IsRibbonDisabled = false;
            }
        }

        private void Download(List<FileModel> files)
        {
            bool hasError = false;

            this.ViewModel.IsCanceling = false;
            this.ViewModel.OperationProgressPercentage = 0;
            this.ViewModel.IsBusy = true;
            this.ViewModel.AppContext.IsRibbonDisabled = true;

            try
            {
                this.ViewModel.DownloadingNumberOfFiles = files.Count;
                // Example: files with 300 and 700 bytes left give a total of 1000.
                _downloadingTotalBytes = files.Sum(f => f.DeviceFileInfo.BytesLeftToDownload);
                _downloadingBytesDownloaded = 0;

                for (int i = 0; i < files.Count; i++)
                {
                    this.ViewModel.DownloadingCurrentFile = i + 1;
                    _downloadingCurrentFileInfo = files[i].DeviceFileInfo;

                    // Read before the transfer so the running total adds what this file had left
                    // at its start.
                    long bytesLeftToDownload = files[i].DeviceFileInfo.BytesLeftToDownload;

                    // Gives the UI a chance to process pending work, which is how a Cancel click
                    // can set IsCanceling while this loop runs.
                    UiUtilities.DoEvents();

                    var operationStatusHandler = new OperationStatusHandler(ReportProgressAndCheckAbort);

                    // A successful file leaves the list; a failed one stays with an error note
                    // unless the failure came from canceling.
                    if (this.ViewModel.AppContext.Connection.DownloadFile(files[i].DeviceFileInfo, operationStatusHandler))
                    {
                        // Cleared before removal so the view model's selection tracking can see
                        // the change while the item is still in Files.
                        files[i].IsSelected = false;
                        this.ViewModel.Files.Remove(files[i]);
                    }
                    else if (!this.ViewModel.IsCanceling)
                    {
                        files[i].Notes = Lang.DataDownload_Error + " " + operationStatusHandler.FirstReportedError;

                        hasError = true;
                    }

                    _downloadingBytesDownloaded += bytesLeftToDownload;

                    UiUtilities.DoEvents();

                    // Cancel is honored between files here, while a transfer already in progress
                    // is stopped through the callback's return value.
                    if (this.ViewModel.IsCanceling)
                    {
                        break;
                    }
                }

                // Set to 100 even after a cancel, since the batch has ended either way.
                this.ViewModel.OperationProgressPercentage = 100;
            }
            finally
            {
                this.ViewModel.IsBusy = false;
                this.ViewModel.AppContext.IsRibbonDisabled = false;
            }

            UiUtilities.DoEvents();

            if (hasError)
            {
                MessageBox.Show(Window.GetWindow(this), Lang.DataDownload_Errorsoccured, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // The success message appears only when no files remain, which includes starting a
            // download-all with an empty list.
            if (this.ViewModel.Files.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), Lang.DataDownload_Success, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Status callback for the connection; returning true asks it to abort.
        /// ReportedProgressPercent is treated as progress of the whole current file, so the share
        /// already downloaded before this batch is subtracted. Example: 300 bytes done earlier in
        /// the batch, a current file of 400 bytes with 100 already downloaded, a total of 1000, and
        /// a report of 50 percent give (0.5 - 0.25) * 400 = 100, so progress is 100 * (300 + 100) /
        /// 1000 = 40.
        /// </summary>
        private bool ReportProgressAndCheckAbort(OperationStatusHandler operationStatusHandler, OperationStatusHandlerReportType reportType)
        {
            try
            {
                switch (reportType)
                {
                    case OperationStatusHandlerReportType.ReportProgress:

                        if (_downloadingCurrentFileInfo != null)
                        {
                            this.ViewModel.OperationProgressPercentage = 100 * (_downloadingBytesDownloaded + ((operationStatusHandler.ReportedProgressPercent / 100.0 - (double)_downloadingCurrentFileInfo.BytesAlreadyDownloaded / _downloadingCurrentFileInfo.Size) * _downloadingCurrentFileInfo.Size)) / _downloadingTotalBytes;
                        }

                        break;
                }

                return this.ViewModel.IsCanceling;
            }
            finally
            {
                // Runs on every exit so the UI is refreshed after each report.
                UiUtilities.DoEvents();
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.ViewModel.IsCanceling = true;
        }

        public override bool TryCloseView()
        {
            // Only Download sets IsBusy, so this blocks closing during a download but not during a
            // format.
            if (this.ViewModel.IsBusy)
            {
                return false;
            }

            return base.TryCloseView();
        }
    }
}
