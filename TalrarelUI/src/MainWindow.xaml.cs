namespace Talrarel.UI
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using Microsoft.Win32;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Dialogs.CalibratePressure;
    using Talrarel.UI.Dialogs.ChannelCheckDisplay;
    using Talrarel.UI.Dialogs.ChannelShapeCheck;
    using Talrarel.UI.Dialogs.ComportList;
    using Talrarel.UI.Dialogs.ModifySystemConfiguration;
    using Talrarel.UI.Views;
    using Talrarel.UI.Views.BeamCheck;
    using Talrarel.UI.Views.ChannelCheck;
    using Talrarel.UI.Views.DataDownload;
    using Talrarel.UI.Views.DataManagement;
    using Talrarel.UI.Views.SystemConfiguration;

    /// <summary>
    /// The main window: the ribbon and the view of the active screen, and the busy state of the
    /// application context. It switches the screens, connects to the instrument and carries out
    /// the instrument functions that several screens share.
    /// </summary>
    [Component]
    public sealed partial class MainWindow : MvvmWindow<MainWindowModel>
    {
        #region Constants

        /// <summary>
        /// The release notes of this software, installed beside the program.
        /// </summary>
        private const string SoftwareReleaseNotesFileName = "SL Software Release Notes.pdf";

        /// <summary>
        /// The baud rate at which a connection starts; the program leaves the instrument at this
        /// rate after each operation and before it disconnects.
        /// </summary>
        private const ushort ConnectionStartBaudRate = 9600;

        /// <summary>
        /// A pressure calibration older than this many days is offered again after connecting.
        /// </summary>
        private const double MaximumPressureCalibrationAgeInDays = 1.0;

        #endregion Constants

        #region Fields

        private IViewControl _currentView;

        #endregion Fields

        #region Constructor

        public MainWindow(MainWindowModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            AppSettings.MainWindowConfiguration.ApplyTo(this);

            ViewModel.AppContext.PropertyChanged += AppContextPropertyChanged;
            ShowStartRibbon();
        }

        #endregion Constructor

        #region Views

        /// <summary>
        /// Closes the active view; false when the view refuses (e.g. while it is busy). With no
        /// view open there is nothing to refuse.
        /// </summary>
        public bool TryCloseCurrentView()
        {
            return _currentView == null || _currentView.TryCloseView();
        }

        /// <summary>
        /// Takes the active view out of the window; the views call it when they close.
        /// </summary>
        public void RemoveCurrentView()
        {
            _currentView = null;
            _viewHost.Content = null;
            ViewModel.AppContext.ActiveViewModel = null;
            ShowStartRibbon();
        }

        public void OpenSystemConfigurationView()
        {
            OpenView<SystemConfigurationViewModel, SystemConfigurationView, SystemConfigurationRibbonTab>();
        }

        public void OpenDataDownload()
        {
            OpenView<DataDownloadViewModel, DataDownloadView, DataDownloadRibbonTab>();
        }

        public void OpenDataManagement()
        {
            OpenView<DataManagementViewModel, DataManagementView, DataManagementRibbonTab>();
        }

        /// <summary>
        /// Opens the beam check: live on the connected instrument, or on the file that is open.
        /// </summary>
        public void OpenBeamCheck()
        {
            OpenView<BeamCheckViewModel, BeamCheckView, BeamCheckRibbonTab>();
        }

        /// <summary>
        /// Opens the channel check on the files that are open; on the connected instrument, the
        /// channel check run (settings, start, stop) is shown over it.
        /// </summary>
        public void OpenChannelCheck()
        {
            if (OpenView<ChannelCheckViewModel, ChannelCheckView, ChannelCheckRibbonTab>() && ViewModel.AppContext.IsConnected)
            {
                new ChannelCheckDisplay(ViewModel.Resolver) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// Asks for a recorded beam check file (.bng) and shows it in the beam check.
        /// </summary>
        public void OpenBeamCheckFileDialog()
        {
            var dialog = new OpenFileDialog
                             {
                                 Title = Lang.Main_OpenBeamCheckFile,
                                 Filter = Lang.Common_BeamCheckFile + " (*.bng)|*.bng",
                                 InitialDirectory = AppSettings.DownloadedFilesFolder,
                                 CheckFileExists = true,
                                 CheckPathExists = true
                             };
            if (!(dialog.ShowDialog(this) ?? false))
            {
                return;
            }

            OpenFiles(dialog.FileNames, OpenView<BeamCheckViewModel, BeamCheckView, BeamCheckRibbonTab>);
        }

        /// <summary>
        /// Asks for one or more recorded files (.sl, .bng) and shows them in the channel check.
        /// </summary>
        public void OpenChannelCheckFileDialog()
        {
            var dialog = new OpenFileDialog
                             {
                                 Title = Lang.Main_OpenChannelCheckFile,
                                 Filter = Lang.Common_SlDataFile + " (*.sl)|*.sl|" + Lang.Common_BeamCheckFile + " (*.bng)|*.bng",
                                 InitialDirectory = AppSettings.DownloadedFilesFolder,
                                 Multiselect = true,
                                 CheckFileExists = true,
                                 CheckPathExists = true
                             };
            if (!(dialog.ShowDialog(this) ?? false))
            {
                return;
            }

            OpenFiles(dialog.FileNames, OpenView<ChannelCheckViewModel, ChannelCheckView, ChannelCheckRibbonTab>);
        }

        /// <summary>
        /// Shows the beam check profiles recorded in a data file.
        /// </summary>
        public void ViewDiagnosticData(string filePath)
        {
            OpenFiles(new[] { filePath }, OpenView<BeamCheckViewModel, BeamCheckView, BeamCheckRibbonTab>);
        }

        /// <summary>
        /// Each view gets a new view model, which its ribbon tab shares; the tab starts with the
        /// common group. A view model that cannot be made (e.g. the instrument or the file cannot
        /// be read) is reported to the user and leaves no view open.
        /// </summary>
        /// <returns>Whether the view is shown.</returns>
        private bool OpenView<TViewModel, TView, TRibbonTab>()
            where TViewModel : class, IControlModel
            where TView : ViewControlBase<TViewModel>, new()
            where TRibbonTab : MvvmRibbonTab<TViewModel>, new()
        {
            if (!TryCloseCurrentView())
            {
                return false;
            }

            TViewModel viewModel;
            try
            {
                viewModel = ViewModel.Resolver.Resolve<TViewModel>();
            }
            catch (Exception ex)
            {
                // The resolver gives the reason a view model failed to build as the inner
                // exception.
                if (!this.HandleCommonExceptionTypes(ex.InnerException ?? ex))
                {
                    throw;
                }

                return false;
            }

            var ribbonTab = new TRibbonTab { ViewModel = viewModel };
            ribbonTab.Items.Insert(0, new CommonViewRibbonGroup());
            var view = new TView { ViewModel = viewModel };

            _currentView = view;
            _viewHost.Content = view;
            _ribbonHost.Content = ribbonTab;
            ViewModel.AppContext.ActiveViewModel = viewModel;
            return true;
        }

        /// <summary>
        /// Opens files for a view: the first is the file path, and all of them are the file names
        /// when there are several. A view that cannot read them leaves no file open.
        /// </summary>
        private void OpenFiles(string[] filePaths, Func<bool> openView)
        {
            if (!TryCloseCurrentView())
            {
                return;
            }

            var appContext = ViewModel.AppContext;
            appContext.CloseFile();
            appContext.OpenFile(filePaths[0]);
            if (filePaths.Length > 1)
            {
                appContext.OpenFile(filePaths);
            }

            var isShown = false;
            try
            {
                isShown = openView();
            }
            finally
            {
                if (!isShown)
                {
                    appContext.CloseFile();
                }
            }
        }

        /// <summary>
        /// With no view open, the ribbon holds the common group alone, made for the state of the
        /// application context as it is now.
        /// </summary>
        private void ShowStartRibbon()
        {
            _ribbonHost.Content = new CommonViewRibbonGroup { ViewModel = ViewModel };
        }

        private void AppContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_currentView == null && (e.PropertyName == "Connection" || e.PropertyName == "FilePath"))
            {
                ShowStartRibbon();
            }
        }

        #endregion Views

        #region Connection

        /// <summary>
        /// True when the instrument is connected and answers. When none is connected, the user
        /// may choose a port to connect to; when the connected one no longer answers, the user
        /// is told.
        /// </summary>
        public bool CheckConnection()
        {
            var appContext = ViewModel.AppContext;
            if (appContext.Connection == null)
            {
                var ports = FlowDisplayUpgrade.GetAvailablePorts();
                if (ports.Count == 0)
                {
                    MessageBox.Show(this, Lang.Main_Status_NoComPortAvailable, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var dialog = new ComportListDialog(ports) { Owner = this };
                if (!(dialog.ShowDialog() ?? false))
                {
                    return false;
                }

                Connect(dialog.SelectedPort, true, true);
                return appContext.Connection != null;
            }

            if (appContext.Connection.CheckConnection())
            {
                return true;
            }

            MessageBox.Show(this, Lang.WarningMessage_ConnecionLost, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Connects to the instrument on the port, through the application context, which then
        /// shows what is connected. Errors are shown to the user and leave no connection.
        /// </summary>
        /// <param name="comPortNumber">The number of the serial port.</param>
        /// <param name="detectSystemInYBoot">Whether an instrument found waiting in its boot
        /// loader (y-boot, no firmware answering) gets its firmware started.</param>
        /// <param name="runAutomaticSystemFunctionalityCheck">Whether the checks of the clock, the
        /// site memory and the pressure calibration follow; a reconnection after an operation
        /// skips them.</param>
        public void Connect(ushort comPortNumber, bool detectSystemInYBoot, bool runAutomaticSystemFunctionalityCheck)
        {
            var appContext = ViewModel.AppContext;
            try
            {
                var connectionInfo = new ConnectionInfo { ComportNumber = comPortNumber, BaudRate = ConnectionStartBaudRate };
                connectionInfo.SerialNumber = ReadSerialNumber(connectionInfo, detectSystemInYBoot);
                if (connectionInfo.SerialNumber == null)
                {
                    MessageBox.Show(this, Lang.WarningMessage_FirmwareVersionNotDetected, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The connection proper reads the configuration, the recorder and its files.
                appContext.Connect(connectionInfo, false);
            }
            catch (Exception ex)
            {
                appContext.Disconnect();
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }

                return;
            }

            if (runAutomaticSystemFunctionalityCheck)
            {
                AutomaticSystemFunctionalityCheck();
            }
        }

        /// <summary>
        /// Whether the connected instrument is collecting data.
        /// </summary>
        public bool IsRunning()
        {
            var connection = ViewModel.AppContext.Connection;
            return connection != null && connection.RealTimeSession != null && !connection.RealTimeSession.IsDaqStopped;
        }


        /// <summary>
        /// The instrument's serial number, read on a link that reads nothing else; the connection
        /// checks it on every later read of the instrument. Null when no firmware answers: an
        /// instrument waiting in its boot loader (y-boot) then gets its firmware started when
        /// <paramref name="detectSystemInYBoot"/> is set.
        /// </summary>
        private string ReadSerialNumber(ConnectionInfo connectionInfo, bool detectSystemInYBoot)
        {
            var appContext = ViewModel.AppContext;
            appContext.SetBusy(Lang.BusyMessage_Communicating);
            try
            {
                using (var connection = new Connection(AppSettings.DownloadedFilesFolder, connectionInfo, AppSettings.ConnectionMaxBaudRate, true, true))
                {
                    if (connection.RealTimeSession == null)
                    {
                        throw new NonfatalApplicationException(Lang.Exceptions_Cannotconnect);
                    }

                    var systemInfo = connection.RealTimeSession.ycp.SystemInfo;
                    if (systemInfo != null)
                    {
                        return systemInfo.SerialNumber;
                    }

                    if (detectSystemInYBoot)
                    {
                        appContext.BusyMessage = Lang.BusyMessage_Startingfirmware;
                        connection.StartFirmware();
                    }

                    return null;
                }
            }
            finally
            {
                appContext.ClearBusy();
            }
        }

        #endregion Connection

        #region Instrument functions

        /// <summary>
        /// After connecting, as the settings ask: offers to set the clock when it differs from the
        /// PC clock by more than the maximum time difference (minutes), to reset the site memory
        /// when the instrument has been idle longer than the maximum idle time (days), and to
        /// calibrate the pressure sensor when it was not calibrated within a day. Nothing is
        /// offered while the instrument collects data.
        /// </summary>
        public void AutomaticSystemFunctionalityCheck()
        {
            var connection = ViewModel.AppContext.Connection;
            if (connection == null || connection.DeviceInfo == null || connection.DeviceInfo.IsRunning)
            {
                return;
            }

            try
            {
                DateTime instrumentTime;
                var isInstrumentTimeRead = connection.GetIqTime(out instrumentTime);

                if (AppSettings.IsVerifySystemClockChecked && isInstrumentTimeRead &&
                    Math.Abs((instrumentTime - DateTime.Now).TotalMinutes) > AppSettings.MaximumTimeDifference)
                {
                    SetSystemClock();
                }

                var iqState = connection.DeviceInfo.DeviceConfiguration.IqState;
                if (AppSettings.IsVerifySiteMemoryChecked && IsValidDataInIqState())
                {
                    var idleDays = (instrumentTime - iqState.FlowSampleTime).TotalDays;
                    if (idleDays > AppSettings.MaximumIdleTime)
                    {
                        ResetSiteMemory(string.Format(Lang.ResetSiteMemory_DiffMessage, Math.Floor(idleDays)));
                    }
                }

                if (AppSettings.IsCheckPressureCalibrationChecked && iqState != null)
                {
                    if (iqState.LastPressAdjustTime <= GlobalConstants.UswMinDate)
                    {
                        CalibratePressure(Lang.CalibratePressure_NotCalibrated, false);
                    }
                    else
                    {
                        var calibrationAgeInDays = (instrumentTime - iqState.LastPressAdjustTime).TotalDays;
                        if (calibrationAgeInDays > MaximumPressureCalibrationAgeInDays)
                        {
                            CalibratePressure(string.Format(Lang.CalibratePressure_DiffMessage, Math.Floor(calibrationAgeInDays)), false);
                        }
                    }
                }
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
        /// Before data collection starts: warns of a recorder that is disabled, in error, full or
        /// nearly full (under 5 %). When <paramref name="isStartingDataCollection"/> is set, the
        /// user chooses whether to start anyway.
        /// </summary>
        /// <returns>False when the user chose not to go on.</returns>
        public bool AutomaticRecorderCheck(bool isStartingDataCollection)
        {
            var connection = ViewModel.AppContext.Connection;
            if (connection == null || connection.DeviceInfo == null)
            {
                return true;
            }

            var deviceInfo = connection.DeviceInfo;
            string warning = null;
            if (!deviceInfo.DeviceConfiguration.IsRecorderEnabled)
            {
                warning = Lang.WarningMessage_RecorderIsDisabled;
            }
            else if (deviceInfo.IsRecorderErrorDetected)
            {
                warning = Lang.WarningMessage_RecorderErrorPresent;
            }
            else if (deviceInfo.FreeMemoryPercent < 0.1)
            {
                warning = Lang.WarningMessage_RecorderSpaceFull;
            }
            else if (deviceInfo.FreeMemoryPercent < 5)
            {
                warning = string.Format(Lang.WarningMessage_RecorderSpaceUnder5Percent, deviceInfo.FreeMemoryDays.ToString("F1"));
            }

            if (warning == null)
            {
                return true;
            }

            if (!isStartingDataCollection)
            {
                MessageBox.Show(this, warning, Lang.RecorderCheck_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            return MessageBoxResult.OK ==
                   MessageBox.Show(this, warning, Lang.RecorderCheck_Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Whether the site memory holds what the instrument learned at its site (flow samples
        /// were computed); only then is there something to reset.
        /// </summary>
        public bool IsValidDataInIqState()
        {
            var connection = ViewModel.AppContext.Connection;
            var iqState = connection == null || connection.DeviceInfo == null ? null : connection.DeviceInfo.DeviceConfiguration.IqState;
            return iqState != null && iqState.FlowSampleNumber > 0 && iqState.FlowSampleTime > GlobalConstants.UswMinDate;
        }

        /// <summary>
        /// Before data collection starts: when the instrument has no valid channel shape, asks
        /// whether to start without flow calculations.
        /// </summary>
        /// <returns>True to go on.</returns>
        public bool ChannelShapeCheck(string message)
        {
            var deviceConfiguration = ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration;
            if (IsChannelShapeValid(deviceConfiguration))
            {
                return true;
            }

            var dialog = new ChannelShapeCheckDialog(message) { Owner = this, Title = Lang.ChannelShapeCheck_Title };
            return dialog.ShowDialog() ?? false;
        }

        /// <summary>
        /// Shows the difference between the instrument clock and the PC clock and, when the user
        /// agrees, sets the instrument clock to the PC clock.
        /// </summary>
        public void SetSystemClock()
        {
            var appContext = ViewModel.AppContext;
            if (appContext.Connection == null)
            {
                return;
            }

            try
            {
                DateTime instrumentTime;
                appContext.Connection.GetIqTime(out instrumentTime);
                var difference = (instrumentTime - DateTime.Now).Duration();
                var time = new TimeSpan(difference.Hours, difference.Minutes, difference.Seconds).ToString();
                var message = difference.Days > 0
                                  ? string.Format(Lang.SetSystemClock_DifferByDays, difference.Days, time)
                                  : string.Format(Lang.SetSystemClock_DifferByTime, time);
                if (MessageBoxResult.Yes != MessageBox.Show(this, message, Lang.SetClockEditor_Title, MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return;
                }

                bool isSet;
                appContext.SetBusy(Lang.BusyMessage_Communicating);
                try
                {
                    isSet = appContext.Connection.SetIqTime(DateTime.Now);
                }
                finally
                {
                    appContext.ClearBusy();
                }

                MessageBox.Show(this, isSet ? Lang.SetSystemClock_Success : Lang.SetSystemClock_Failed, Lang.SetClockEditor_Title,
                                MessageBoxButton.OK, isSet ? MessageBoxImage.Information : MessageBoxImage.Warning);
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
        /// Shows the message and, when the user agrees, resets the site memory (the flow
        /// conditions and volumes the instrument learned at its site).
        /// </summary>
        public void ResetSiteMemory(string message)
        {
            var appContext = ViewModel.AppContext;
            if (appContext.Connection == null ||
                MessageBoxResult.Yes != MessageBox.Show(this, message, Lang.ResetSiteMemory_Title, MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            try
            {
                bool isReset;
                appContext.SetBusy(Lang.BusyMessage_Communicating);
                try
                {
                    isReset = appContext.Connection.InitializeSiteMemory();
                }
                finally
                {
                    appContext.ClearBusy();
                }

                MessageBox.Show(this, isReset ? Lang.ResetSiteMemory_Success : Lang.WarningMessage_SendCommandFailed, Lang.ResetSiteMemory_Title,
                                MessageBoxButton.OK, isReset ? MessageBoxImage.Information : MessageBoxImage.Warning);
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
        /// Shows the message and, when the user agrees, calibrates the pressure sensor (in air, or
        /// in stable water). A failed calibration is offered again with the reason.
        /// </summary>
        /// <param name="message">What the user is asked.</param>
        /// <param name="isRepeat">Whether this offers to repeat a failed calibration.</param>
        public void CalibratePressure(string message, bool isRepeat)
        {
            var appContext = ViewModel.AppContext;
            if (appContext.Connection == null)
            {
                return;
            }

            var dialog = new CalibratePressureDialog(message, isRepeat) { Owner = this, Title = Lang.CalibratePressure_Title };
            if (!(dialog.ShowDialog() ?? false))
            {
                return;
            }

            bool isAnswered;
            string response;
            try
            {
                appContext.SetBusy(Lang.BusyMessage_Calibratingpressuresensor);
                try
                {
                    isAnswered = appContext.Connection.AdjustPressureInAir(appContext.Connection.DeviceInfo.DeviceConfiguration.InstrumentVersion, out response);
                }
                finally
                {
                    appContext.ClearBusy();
                }
            }
            catch (Exception ex)
            {
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }

                return;
            }

            // The instrument answers with the outcome, "Success: ..." or "Error: ..." and the
            // reason.
            if (isAnswered && !response.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, string.IsNullOrEmpty(response) ? Lang.CalibratePressure_Success : response, Lang.CalibratePressure_Title,
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CalibratePressure(string.IsNullOrEmpty(response) ? Lang.CalibratePressure_FailedResponse : response + "\n\n" + Lang.CalibratePressure_FailedResponse, true);
        }

        /// <summary>
        /// Resets the instrument (restarts its firmware).
        /// </summary>
        /// <returns>Whether the reset succeeded.</returns>
        public bool ResetSystem()
        {
            if (!CheckConnection())
            {
                return false;
            }

            var appContext = ViewModel.AppContext;
            try
            {
                appContext.SetBusy(Lang.BusyMessage_Resettingdevice);
                try
                {
                    return appContext.Connection.ResetSystem();
                }
                finally
                {
                    appContext.ClearBusy();
                }
            }
            catch (Exception ex)
            {
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns all system configuration settings to the factory defaults. The instrument then
        /// restarts its firmware, so the user is asked to reconnect.
        /// </summary>
        /// <returns>Whether the reset succeeded.</returns>
        public bool ResetToFactoryDefaults()
        {
            if (!CheckConnection())
            {
                return false;
            }

            var appContext = ViewModel.AppContext;
            bool isReset;
            try
            {
                appContext.SetBusy(Lang.BusyMessage_Resettingfactorydefaults);
                try
                {
                    isReset = appContext.Connection.ResetToFactoryDefaults();
                }
                finally
                {
                    appContext.ClearBusy();
                }
            }
            catch (Exception ex)
            {
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }

                return false;
            }

            if (isReset)
            {
                MessageBox.Show(this, Lang.WarningMessage_FirmwareFactoryDefaultsSuccessful, App.Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return isReset;
        }

        /// <summary>
        /// Edits the system settings that only service should change (after a warning) and sends
        /// them to the instrument.
        /// </summary>
        public void OpenModifySystemConfigurationDialog()
        {
            if (!CheckConnection())
            {
                return;
            }

            if (MessageBoxResult.OK != MessageBox.Show(this, Lang.ModifySystemConfigurationSettings_Warning, Lang.ModifySystemConfigurationSettings_Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning))
            {
                return;
            }

            var appContext = ViewModel.AppContext;
            var deviceConfiguration = appContext.Connection.DeviceInfo.DeviceConfiguration.Clone();
            var dialog = new ModifySystemConfigurationDialog(deviceConfiguration) { Owner = this };
            if (!(dialog.ShowDialog() ?? false))
            {
                MessageBox.Show(this, Lang.ModifySystemConfigurationSettings_Cancel, Lang.ModifySystemConfigurationSettings_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                appContext.SetBusy(Lang.BusyMessage_Communicating);
                try
                {
                    appContext.Connection.ReplaceDeviceConfiguration(deviceConfiguration);
                }
                finally
                {
                    appContext.ClearBusy();
                }
            }
            catch (Exception ex)
            {
                if (!this.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }

                return;
            }

            MessageBox.Show(this, Lang.ModifySystemConfigurationSettings_Success, Lang.ModifySystemConfigurationSettings_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Opens the release notes of this software in the program that shows such documents.
        /// </summary>
        public void ShowSoftwareReleaseNotesDocument()
        {
            var filePath = Path.Combine(GlobalConstants.MainApplicationExeFolder, SoftwareReleaseNotesFileName);
            if (!File.Exists(filePath))
            {
                MessageBox.Show(this, Lang.Common_ErrorReadingFile + ": " + filePath, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Process.Start(filePath);
        }

        /// <summary>
        /// Whether the channel shape lets the instrument compute flow: a shape is chosen, its
        /// dimensions or equations are valid, and the instrument lies inside it.
        /// </summary>
        private static bool IsChannelShapeValid(DeviceConfiguration deviceConfiguration)
        {
            switch (deviceConfiguration.ChannelShapeConfiguration.ChannelType)
            {
                case ChannelType.None:
                    return false;
                case ChannelType.Equation:
                    return DeviceConfigurationHelper.CheckAreaEquations(deviceConfiguration) == null;
                case ChannelType.Irregular:
                case ChannelType.IrregularPipe:
                    return DeviceConfigurationHelper.CheckIrregularChannelSize(deviceConfiguration) == null &&
                           DeviceConfigurationHelper.CheckInstrumentInsideIrregularShapedChannel(deviceConfiguration);
                default:
                    return DeviceConfigurationHelper.CheckInstrumentInsideRegularShapedChannel(deviceConfiguration);
            }
        }

        #endregion Instrument functions

        #region Closing

        /// <summary>
        /// Closing the window closes the view (a busy view keeps it open), leaves the instrument
        /// at the start baud rate, disconnects and saves the settings with the window's place.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel)
            {
                return;
            }

            if (!TryCloseCurrentView())
            {
                e.Cancel = true;
                return;
            }

            var appContext = ViewModel.AppContext;
            try
            {
                if (appContext.Connection != null)
                {
                    appContext.Connection.ChangeBaudRateTo9600();
                }

                appContext.Disconnect();
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.IsCommonException(ex))
                {
                    throw;
                }
            }

            AppSettings.MainWindowConfiguration = new WindowConfiguration(this);
            AppSettings.Save();
        }

        #endregion Closing
    }
}
