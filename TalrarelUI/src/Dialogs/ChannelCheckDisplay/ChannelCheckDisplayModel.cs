/*
 * Runs a timed channel check on the connected instrument and shows its progress, live readings and
 * a status log with the newest entry first. StartIndexing saves the instrument's current sample
 * settings, writes the index settings together with those saved values into the device
 * configuration, starts the check and starts a one-second DispatcherTimer. The constructor and
 * RestartIndexingInProgress instead restart that timer for a check the instrument is already
 * running. Each tick refreshes either the live readings or the status log until the computed end
 * time passes. StopIndexing and InterruptIndexing stop acquisition and the timer, restore the
 * saved settings and can restart normal sampling, retrying up to ten times.
 */
namespace Talrarel.UI.Dialogs.ChannelCheckDisplay
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Localization = Talrarel.Globals.Localization;
    using Talrarel.Globals.Structures;
    using Talrarel.UI.Utilities.Validation;


    /// <summary>
    /// Dialog model that shares the device configuration snapshot held by the main window's
    /// connection and changes it in place. Dispose stops the display timer, so the owner must
    /// dispose this model when the dialog goes away.
    /// </summary>
    public sealed class ChannelCheckDisplayModel : ControlModelBase, IDisposable
    {
        private bool _reStartSdi12;
        private RealTimeOutputType _velocityIndexingOutputType;
        /// <summary>
        /// Created once in the constructor and reused by every start path; its Tick handler is
        /// DispatcherTimerTick.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer;
        private bool _isRealTime;
        private bool _isOutputTypeBinary;
        private bool _isSideLooking;
        /// <summary>
        /// Starts true so the dialog opens in the finished state; the start paths clear it, and the
        /// stop paths and a tick past _endTime set it again.
        /// </summary>
        private bool _isVelocityIndexFinished;
        /// <summary>
        /// Latched flag: once the computed samples remaining reaches zero or less it stays set, so
        /// the display holds at zero. In the shown code only the constructor's channel-checking
        /// branch clears it.
        /// </summary>
        private bool _isVelocityIndexSampleLessThanZero;
        /// <summary>
        /// Defaults to true. When set, the stop paths and the status refresh add a "window will
        /// close" entry to the log.
        /// </summary>
        private bool _closeWhenFinished;
        /// <summary>
        /// Defaults to true. Normal sampling is restarted after the check only when this is set and
        /// the restored output type is not Sdi12.
        /// </summary>
        private bool _autoRestart;
        /// <summary>
        /// When set, the next status or results refresh cancels the check through
        /// RestoreOrignalSettingsAndClose instead of updating the display.
        /// </summary>
        private bool _autoCancel;
        private int _selectedChartParameterIndex;
        private string _systemInWater;
        private ObservableCollection<string> _instrumentStatus;
        /// <summary>
        /// Start of the check. It comes from the configuration's IndexStartTime when resuming, or
        /// from the clock when StartIndexing begins a new check.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// End of the check, always computed as _startTime plus (time span × 2 + 2 × interval / 60)
        /// minutes. It is the only value the code compares with the clock to decide that the check
        /// has finished.
        /// </summary>
        private DateTime _endTime;
        private TimeSpan _timeRemaining;
        private int _samplesRemaining;
        /// <summary>
        /// Settings captured by StartIndexing before the index settings overwrite them.
        /// ApplyIndexVelocitySettings copies them into the configuration's Original* properties,
        /// which RestoreOriginalConfiguration later reads back.
        /// </summary>
        private int _originalDuration;
        private int _originalInterval;
        private RealTimeOutputType _originalOutputType;
        private AlignSampleToHour _originalAlignSampleSetting;
        private int _originalRecordDiagnosticSampleSetting;
        /// <summary>
        /// Interval of the display timer, so the readings and the log refresh once per second.
        /// </summary>
        private const double TimeBetweenPingsInSeconds = 1;
        
        /// <summary>
        /// Needs a main window with a live connection: it refreshes the device snapshot and reads
        /// its configuration at once. If the instrument is already channel checking, it resumes the
        /// display.
        /// </summary>
        public ChannelCheckDisplayModel(MainWindowModel mainWindowModel)
            : base(mainWindowModel.Resolver)
        {
            this.MainWindow = mainWindowModel;

            // Time span in minutes, allowed from 1 to 65535. Duration and interval are limited to
            // 1–3600, and either one changing runs the cross-check in SampleSettingsChanged.
            this.IndexTimeSpanMinutes = new ValidatedInt32(1, ushort.MaxValue);
            this.IndexSampleDuration = new ValidatedInt32(1, 3600, SampleSettingsChanged);
            this.IndexSampleInterval = new ValidatedInt32(1, 3600, SampleSettingsChanged);

            this.DateTime = new ValidatedDateTime();
            this.SampleNumber = new ValidatedDouble("F0", false);
            // Goes through the property so the binding gets a change notification even before any
            // sample arrives.
            SamplesRemaining = 0;
            this.Temperature = new ValidatedDouble("F2", false);
            this.BatteryVoltage = new ValidatedDouble("F2", false);
            this.ExternalBatteryVoltage = new ValidatedDouble("F2", false);
            this.Pressure = new ValidatedDouble("F2", false);
            this.Pitch = new ValidatedDouble("F1", false);
            this.Roll = new ValidatedDouble("F1", false);
            this.FlowRate = new ValidatedDouble("F2", false);
            this.Stage = new ValidatedDouble("F3", false);
            this.Depth = new ValidatedDouble("F3", false);
            this.SystemStatus = new ValidatedDouble("F0", false);

            this.MeanVelocity = new ValidatedDouble("F2", false);
            this.VelocityX = new ValidatedDouble("F2", false);
            this.VelocityY = new ValidatedDouble("F2", false);
            this.VelocityZ = new ValidatedDouble("F2", false);
            this.VelocityE = new ValidatedDouble("F2", false);
            this.VelocityBeam1 = new ValidatedDouble("F2", false);
            this.VelocityBeam2 = new ValidatedDouble("F2", false);
            this.VelocityBeam3 = new ValidatedDouble("F2", false);
            this.VelocityBeam4 = new ValidatedDouble("F2", false);
            this.Speed = new ValidatedDouble("F2", false);
            this.Direction = new ValidatedDouble("F1", false);
            InstrumentStatus = new ObservableCollection<string>();
            
            // get initial index settings
            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            // Written to the field directly, so no change notification is raised while the object
            // is still being built.
            _isRealTime = this.MainWindow.AppContext.Connection.DeviceInfo.IsRunning;

            this._isSideLooking = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsSideLooking;
            // Defaults that a new dialog starts with: close on finish, finished, auto restart on,
            // first chart parameter selected, and non-binary output, so live readings are not
            // fetched.
            _closeWhenFinished = true;

            _isVelocityIndexFinished = true;
            _autoRestart = true;
            _selectedChartParameterIndex = 0;
            _isOutputTypeBinary = false;

            // get the index settings and start time from the config file
            if (this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsChannelCheckEnabled)
            {
                // Zero or negative values stored in the configuration fall back to 60 for interval
                // and duration and 5 for the time span before the end time is derived from them.
                IndexSampleInterval.Value = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexInterval > 0 ? this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexInterval : 60;
                IndexSampleDuration.Value = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexDuration > 0 ? this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexDuration : 60;
                IndexTimeSpanMinutes.Value = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexTimeSpan > 0 ? this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexTimeSpan : 5;
                // End time for a check already stored in the configuration. Example: time span 5
                // and interval 60 give 5 × 2 + 2 × 60 / 60 = 12 minutes after IndexStartTime.
                _startTime = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexStartTime;
                _endTime = _startTime.AddMinutes((IndexTimeSpanMinutes.Value * 2) + (2.0 * IndexSampleInterval.Value / 60));
                // Measured against the current clock, so it is negative when the stored check has
                // already ended.
                var remaining = _endTime - System.DateTime.Now;
                TimeRemaining = remaining;
            }
            else 
            {
                // With channel checking disabled in the configuration, _startTime and _endTime
                // keep their default values and the remaining time shows zero.
                TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);
            }

            // Created on the constructing thread, so its ticks run on that thread's dispatcher;
            // this must be the UI thread because the ticks change bound collections.
            _dispatcherTimer = new DispatcherTimer();

            // this enables you to display the results and status updates while the system is in velocity indexing 
            if (this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsChannelChecking)
            {
                // Resumes the display for a check the instrument is already running. The end time
                // uses the values read above, or the control defaults when channel checking was
                // not enabled.
                try
                {
                    _endTime = _startTime.AddMinutes((IndexTimeSpanMinutes.Value * 2) + (2.0 * IndexSampleInterval.Value / 60));
                    _dispatcherTimer.Tick += DispatcherTimerTick;
                    _dispatcherTimer.Interval = TimeSpan.FromSeconds(TimeBetweenPingsInSeconds);
                    _dispatcherTimer.Start();
                    IsRealTime = true;
                    IsVelocityIndexFinished = false;
                    _isVelocityIndexSampleLessThanZero = false;
                    // Shows readings at once instead of waiting for the first one-second tick.
                    UpdateRealTimeResults();
                }
                catch (Exception)
                {
                    // If starting the timer or the first refresh throws, the dialog falls back to
                    // the idle, finished state. The timer may already have been started by then.
                    IsRealTime = false;
                    IsVelocityIndexFinished = true;
                }
            }

            // Fills the status log for the first time. With AutoCancel still false this only logs
            // the current state.
            UpdateInstrumentStatus();
        }

        public MainWindowModel MainWindow { get; private set; }
        public ValidatedInt32 IndexTimeSpanMinutes { get; private set; }
        public ValidatedInt32 IndexSampleDuration { get; private set; }
        public ValidatedInt32 IndexSampleInterval { get; private set; }

        public ValidatedDateTime DateTime { get; private set; }
        public ValidatedDouble SampleNumber { get; private set; }
        public ValidatedDouble Temperature { get; private set; }
        public ValidatedDouble BatteryVoltage { get; private set; }
        public ValidatedDouble ExternalBatteryVoltage { get; private set; }
        public ValidatedDouble Pressure { get; private set; }
        public ValidatedDouble Pitch { get; private set; }
        public ValidatedDouble Roll { get; private set; }
        public ValidatedDouble FlowRate { get; private set; }
        public ValidatedDouble Stage { get; private set; }
        public ValidatedDouble Depth { get; private set; }
        public ValidatedDouble SystemStatus { get; private set; }
        public ValidatedDouble MeanVelocity { get; private set; }
        public ValidatedDouble VelocityX { get; private set; }
        public ValidatedDouble VelocityY { get; private set; }
        public ValidatedDouble VelocityZ { get; private set; }
        public ValidatedDouble VelocityE { get; private set; }
        public ValidatedDouble VelocityBeam1 { get; private set; }
        public ValidatedDouble VelocityBeam2 { get; private set; }
        public ValidatedDouble VelocityBeam3 { get; private set; }
        public ValidatedDouble VelocityBeam4 { get; private set; }
        public ValidatedDouble Speed { get; private set; }
        public ValidatedDouble Direction { get; private set; }

        public double[] VelocityCellNumber { get; private set; }
        public double[] VelocityCellX { get; private set; }
        public double[] VelocityCellY { get; private set; }

        #region model bindings

        /// <summary>
        /// Y axis label
        /// </summary>
        private string _chartYlabel;
        /// <summary>
        /// Text for the chart's Y axis. Like the other bound properties here, it raises the
        /// notification only when the value actually changes.
        /// </summary>
        public string ChartYLabel
        {
            get { return _chartYlabel; }
            set
            {
                if (_chartYlabel == value)
                {
                    return;
                }

                _chartYlabel = value;
                this.NotifyPropertyChanged("ChartYLabel");
            }
        }

        /// <summary>
        /// Restart the standard indexing after this indexing finishes
        /// </summary>
        public bool AutoRestart
        {
            get { return _autoRestart; }
            set
            {
                if (_autoRestart == value)
                {
                    return;
                }

                _autoRestart = value;
                this.NotifyPropertyChanged("AutoRestart");
            }
        }
        
        /// <summary>
        /// Cancel the indexing 
        /// </summary>
        public bool AutoCancel
        {
            get { return _autoCancel; }
            set
            {
                if (_autoCancel == value)
                {
                    return;
                }

                _autoCancel = value;
                this.NotifyPropertyChanged("AutoCancel");
            }
        }

        /// <summary>
        /// Restart SDI12 after this index
        /// </summary>
        public bool RestartSdi12
        {
            get { return _reStartSdi12; }
            set
            {
                if (_reStartSdi12 == value)
                {
                    return;
                }

                _reStartSdi12 = value;
                this.NotifyPropertyChanged("RestartSdi12");
            }
        }

        /// <summary>
        /// Output type for velocity indexing.  Can be data only or data speed/direction.
        /// </summary>
        public RealTimeOutputType VelocityIndexingOutputType 
        {
            get { return _velocityIndexingOutputType; }
            set
            {
                if (_velocityIndexingOutputType == value)
                {
                    return;
                }

                _velocityIndexingOutputType = value;
                this.NotifyPropertyChanged("VelocityIndexingOutputType");
            }
        }

        /// <summary>
        /// ComboBox selected parameter for the Chart Parameter to Plot 
        /// </summary>
        public int SelectedChartParameterIndex
        {
            get { return _selectedChartParameterIndex; }
            set
            {
                if (_selectedChartParameterIndex == value)
                {
                    return;
                }

                _selectedChartParameterIndex = value;
                this.NotifyPropertyChanged("SelectedChartParameterIndex");
            }
        }

        public bool IsOutputTypeBinary
        {
            get { return _isOutputTypeBinary; }
            set
            {
                if (_isOutputTypeBinary == value)
                {
                    return;
                }
                _isOutputTypeBinary = value;
                this.NotifyPropertyChanged("IsOutputTypeBinary");
            }
        }

        /// <summary>
        /// Is the indexing finished
        /// </summary>
        public bool IsVelocityIndexFinished
        {
            get { return _isVelocityIndexFinished; }
            set
            {
                if (_isVelocityIndexFinished == value)
                {
                    return;
                }

                _isVelocityIndexFinished = value;
                this.NotifyPropertyChanged("IsVelocityIndexFinished");
            }
        }

        /// <summary>
        /// Should the form be automatically closed when the indexing is finished
        /// </summary>
        public bool CloseWhenFinished
        {
            get { return _closeWhenFinished; }
            set
            {
                if (_closeWhenFinished == value)
                {
                    return;
                }

                _closeWhenFinished = value;
                this.NotifyPropertyChanged("CloseWhenFinished");
            }
        }

        /// <summary>
        /// Time remaining in the indexing
        /// </summary>
        public TimeSpan TimeRemaining
        {
            // Raises the notification on every set, even when the value is unchanged, so each
            // timer tick refreshes the countdown.
            get { return _timeRemaining; }
            set
            {
                _timeRemaining = value;
                this.NotifyPropertyChanged("TimeRemaining");
            }
        }

        /// <summary>
        /// Number of samples remaining in the indexing
        /// </summary>
        public int SamplesRemaining
        {
            // Raises the notification on every set. Some code paths also write _samplesRemaining
            // directly before setting this property.
            get { return _samplesRemaining; }
            set
            {
                _samplesRemaining = value;
                this.NotifyPropertyChanged("SamplesRemaining");
            }
        }

        /// <summary>
        /// Shows whether the instrument is acquiring. The tick sets it from DeviceInfo.IsRunning,
        /// but UpdateInstrumentStatus sets it from DeviceInfo.IsChannelChecking.
        /// </summary>
        public bool IsRealTime
        {
            get { return _isRealTime; }
            set
            {
                if (_isRealTime == value)
                {
                    return;
                }

                _isRealTime = value;
                this.NotifyPropertyChanged("IsRealTime");
            }
        }

        /// <summary>
        /// <see cref="DeviceConfiguration.IsSideLooking"/>
        /// </summary>
        public bool IsSideLooking
        {
            get { return _isSideLooking; }
            set
            {
                if (_isSideLooking == value)
                {
                    return;
                }

                _isSideLooking = value;
                this.NotifyPropertyChanged("IsSideLooking");
            }
        }

        /// <summary>
        /// System In Water
        /// </summary>
        public string SystemInWater
        {
            get { return _systemInWater; }
            set
            {
                if (_systemInWater == value)
                {
                    return;
                }
                _systemInWater = value;
                this.NotifyPropertyChanged("SystemInWater");
            }
        }

        /// <summary>
        /// Instrument status messages, newest first.
        /// </summary>
        public ObservableCollection<string> InstrumentStatus
        {
            // Compared by reference, so replacing the collection with the same instance raises no
            // notification. Entries are inserted at index 0, and the refresh methods trim the list
            // to 12 entries.
            get { return _instrumentStatus; }
            set
            {
                if (ReferenceEquals(_instrumentStatus, value))
                {
                    return;
                }

                _instrumentStatus = value;
                this.NotifyPropertyChanged("InstrumentStatus");
            }
        }

        #endregion

        /// <summary>
        /// Include some cross-validation too.
        /// </summary>
        private void SampleSettingsChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Cross-validation that applies only when both values pass their own range checks.
            // Example: duration 90 and interval 60 put the same error on both fields; duration 30
            // and interval 60 clear it on both.
            string error = IndexSampleDuration.IsValidStandalone && IndexSampleInterval.IsValidStandalone && IndexSampleDuration.Value > IndexSampleInterval.Value ? Localization.Lang.ValidationError_SampleDurationSampleInterval : null;
            this.IndexSampleDuration.SetGlobalErrorMessage(error);
            this.IndexSampleInterval.SetGlobalErrorMessage(error);
        }

        /// <summary>
        /// Check all index settings are valid
        /// </summary>
        public bool CheckIndexSettingsAreValid()
        {
            // Includes the cross-validation error, since IsValid, unlike IsValidStandalone, also
            // covers the shared error set in SampleSettingsChanged.
            return IndexSampleDuration.IsValid && IndexSampleInterval.IsValid && IndexTimeSpanMinutes.IsValid;
        }

        /// <summary>
        /// Starts a new check and returns true only when the instrument accepted it. On false, the
        /// configuration has either been restored or left as the failed start left it. The order
        /// matters: the originals must be captured before ApplyIndexVelocitySettings overwrites the
        /// configuration.
        /// </summary>
        public bool StartIndexing()
        {
            UpdateInstrumentStatus();

            // Each log entry is prefixed with the current time as HH:mm:ss and two spaces; every
            // message added to the log follows this format.
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SavingConfiguration);

            // save current config file to use to restore the original settings afterwards
            DeviceConfiguration deviceConfiguration = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;
            // The configuration is read by reference, so these values must be copied before
            // ApplyIndexVelocitySettings writes the index values into the same object.
            this._originalDuration = deviceConfiguration.SampleDuration;
            this._originalInterval = deviceConfiguration.SampleInterval;
            this._originalOutputType = deviceConfiguration.RealTimeOutputType;
            this._originalAlignSampleSetting = deviceConfiguration.AlignSampleToHour;
            this._originalRecordDiagnosticSampleSetting = deviceConfiguration.RecordBeamCheckProfiles;

            // write the velocity indexing settings
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_IndexingConfiguration);
            // Writes the index settings and the captured originals to the device. The following
            // check reads the same configuration back to confirm that the write took effect.
            ApplyIndexVelocitySettings();
            CheckVelocityIndexingSettingsWithMessages();

            // start velocity indexing
            if (CheckVelocityIndexingSettings())
            {
                // Any exception while starting returns false without restoring the configuration,
                // so the device may be left holding the index settings.
                try
                {
                    InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_StartingSystemPleaseWait);
                    // The status handler collects progress and the first reported error. Its
                    // callback is the main window's progress reporter, which can also abort the
                    // operation.
                    OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                    // Asks the instrument to begin the check; failures show up through
                    // statusHandler rather than through an exception.
                    this.MainWindow.AppContext.StartChannelCheck(statusHandler);

                    // Need to update the device info snapshot so
                    // that it knows we are indexing now.
                    this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();

                    // Tell the user what has happened
                    if (statusHandler.FirstReportedError != null)
                    {
                        // A reported error alone does not cancel the start. It is logged, and the
                        // method gives up only if the instrument is not actually indexing.
                        InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
                        UpdateInstrumentStatus();

                        // Did not start indexing
                        if (!this.MainWindow.AppContext.Connection.IsInstrumentIndexing())
                        {
                            // Returns without restoring the configuration and without starting the
                            // timer, so the dialog stays in its finished state.
                            return false;
                        }
                    }

                    //  Start the sampling time counter and start the display updating timer
                    _startTime = System.DateTime.Now;
                    // The end time is measured from now, not from the configuration's
                    // IndexStartTime. Example: time span 10 and interval 30 give 20 + 1 = 21
                    // minutes.
                    _endTime = _startTime.AddMinutes((IndexTimeSpanMinutes.Value * 2) + (2.0 * IndexSampleInterval.Value / 60));
                    TimeRemaining = _endTime - _startTime;
                    // Adds the tick handler on every start. The same timer is also used by the
                    // constructor and by RestartIndexingInProgress.
                    _dispatcherTimer.Tick += DispatcherTimerTick;
                    _dispatcherTimer.Interval = TimeSpan.FromSeconds(TimeBetweenPingsInSeconds);
                    _dispatcherTimer.Start();
                    UpdateInstrumentStatus();
                    
                    IsRealTime = true;
                    IsVelocityIndexFinished = false;

                    return true;
                }
                catch (Exception)
                {
                    // Exceptions are swallowed and reported only as a false result.
                    return false;
                }
            }
            else
            {
                try
                {
                    // The index settings did not take effect, so the saved settings are written
                    // back at once and the result is logged.
                    RestoreOriginalConfiguration();
                    CheckOriginalSettingsWithMessages();
                    return false;
                }
                catch (Exception)
                {
                	return false;
                }
            }
        }
                
        /// <summary>
        /// Resumes the display for a check that is already running on the instrument. It does not
        /// send a start command: it only recomputes the end time from the stored start time and
        /// restarts the timer.
        /// </summary>
        public void RestartIndexingInProgress()
        {
            // Set the status to appear indexing
            IsRealTime = true;
            // Set before any device call, so the dialog shows an active check even if the
            // connection check below fails.
            IsVelocityIndexFinished = false;
            UpdateInstrumentStatus();
            CheckVelocityIndexingSettingsWithMessages();
            OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);

            // The start time was stored in the device config.
            DeviceConfiguration del = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;
            // Uses the start time stored in the configuration, so the countdown continues from
            // where the instrument's check actually began.
            _startTime = del.IndexStartTime;
            // Uses the current values of the index controls, so it assumes they still match the
            // settings the check was started with.
            _endTime = (_startTime.AddMinutes((IndexTimeSpanMinutes.Value * 2) + (2.0 * IndexSampleInterval.Value / 60)));

            // Restart the display updater
            _dispatcherTimer.Tick += DispatcherTimerTick;
            // The timer starts before the connection check, so ticks continue even when the method
            // returns early.
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(TimeBetweenPingsInSeconds);
            _dispatcherTimer.Start();

            // Refresh the incoming snapshot, as we need to know
            // what the state of the instrument is before starting.
            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();

            // Returns early on a lost connection. The timer keeps running, and the status log is
            // not refreshed.
            if (!this.MainWindow.AppContext.Connection.CheckConnection())
            {
                return;
            }

            // No operation has run on this handler yet, so this branch logs only what the handler
            // already holds.
            if (statusHandler.FirstReportedError != null)
            {
                InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
            }

            UpdateInstrumentStatus();
        }

        // End indexing by successful completion
        public void StopIndexing()
        {
            // Ends a check that completed normally. The flags and countdown are reset first so the
            // UI shows the finished state before the slower device calls.
            IsRealTime = false;
            IsVelocityIndexFinished = true;
            TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);

            // Stop velocity indexing
            this.MainWindow.AppContext.StopDaq();
            // Stopped after StopDaq, so no tick can refresh readings once the stop request has
            // been sent.
            _dispatcherTimer.Stop();

            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDispaly_EndOfVelocityIndexing);
            // Refreshes the snapshot so that RestoreOriginalConfiguration edits the configuration
            // as it is after the stop.
            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();

            // Restore original configuration settings
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_RestoreConfiguration);
            // Writes the Original* values back and strips the check suffix from the file name; the
            // check below then reads the configuration again to confirm it.
            RestoreOriginalConfiguration();
            CheckOriginalSettingsWithMessages();

            // Restart the sampling
            if (AutoRestart && MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType != RealTimeOutputType.Sdi12)
            {
                // The output type tested above is the restored one, so whether sampling restarts
                // depends on the settings from before the check.
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_Restarting);
                OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);

                // Restarts normal acquisition; problems are reported through statusHandler.
                this.MainWindow.AppContext.StartDaq(statusHandler);

                // On a lost connection it returns before the restart check and before the Sdi12
                // and close messages.
                if (!this.MainWindow.AppContext.Connection.CheckConnection())
                {
                    return;
                }

                if (statusHandler.FirstReportedError != null)
                {
                    InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
                }

                // The snapshot must be refreshed before CheckSystemRestart, which reads
                // DeviceInfo.IsRunning.
                this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();

                // Check that the instrument has re-started
                if (!CheckSystemRestart())
                {
                    // Need to start and stop the instrument to try to wake it up properly
                    MainWindow.AppContext.StopDaq();

                    // Restart attempts
                    for (int attemptLoop = 0; attemptLoop < 10; attemptLoop++)
                    {
                        // Each of the ten passes first re-checks IsRunning, and each check adds a
                        // log entry. Only while the instrument is still not running does it start
                        // acquisition again and refresh the snapshot.
                        if (!CheckSystemRestart())
                        {
                            statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                            MainWindow.AppContext.StartDaq(statusHandler);
                            // Errors are logged and the snapshot refreshed only while the
                            // connection is up; a failed connection simply moves on to the next
                            // attempt.
                            if (MainWindow.AppContext.Connection.CheckConnection())
                            {
                                if (statusHandler.FirstReportedError != null)
                                {
                                    InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
                                }
                                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
                            }
                        }
                    }
                }
            }

            // Tell the user what the state is.
            if (MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType == RealTimeOutputType.Sdi12)
            {
                // With Sdi12 output, sampling is not restarted here; the log only states that the
                // Sdi12 restart condition applies.
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSDI12Restart);
            }

            // Only adds a message; closing the window is left to whoever observes
            // CloseWhenFinished.
            if (CloseWhenFinished)
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_WindowWillClose);
            }
        }

        // End indexing by cancellation
        public void InterruptIndexing()
        {
            // The system will have stopped by now so stop the results timer
            IsRealTime = false;
            // Ends a check on cancellation and follows the same restore and restart sequence as
            // StopIndexing. It also handles a missing connection.
            IsVelocityIndexFinished = true;
            TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);

            // Don't know what state "stop" is in so stop it again
            MainWindow.AppContext.StopDaq();
            // StopDaq is sent again whatever state the stop request left the instrument in, and
            // then the display timer is stopped.
            _dispatcherTimer.Stop();

            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_VelocityIndexingCancelled);
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_RestoreConfiguration);
            // Without a connection it only logs the loss and returns. The configuration is not
            // restored and sampling is not restarted.
            if (MainWindow.AppContext.Connection != null)
            {
                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            }
            else
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndxingDisplay_LostConnection);
                return;
            }

            // Reached only with a live connection. The restore uses the snapshot refreshed just
            // above.
            RestoreOriginalConfiguration();
            CheckOriginalSettingsWithMessages();

            // Restart the sampling
            if (AutoRestart && MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType != RealTimeOutputType.Sdi12)
            {
                // As in StopIndexing, the restart depends on the restored output type and on
                // AutoRestart.
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_Restarting);
                OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                this.MainWindow.AppContext.StartDaq(statusHandler);

                if (!this.MainWindow.AppContext.Connection.CheckConnection())
                {
                    return;
                }

                if (statusHandler.FirstReportedError != null)
                {
                    InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
                }

                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();

                // Check that the instrument has re-started
                if (!CheckSystemRestart())
                {
                    // Need to start and stop the instrument to try to wake it up properly
                    this.MainWindow.AppContext.StopDaq();

                    // Restart attempts
                    for (int attemptLoop = 0; attemptLoop < 10; attemptLoop++)
                    {
                        if (!CheckSystemRestart())
                        {
                            statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                            this.MainWindow.AppContext.StartDaq(statusHandler);
                            // Here the snapshot is refreshed after every start attempt, whether or
                            // not the connection check passed.
                            if (this.MainWindow.AppContext.Connection.CheckConnection() && (statusHandler.FirstReportedError != null))
                            {
                                InstrumentStatus.Insert(0, statusHandler.FirstReportedError);
                            }
                            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
                        }
                    }
                }
            }

            // Final log messages, added once the restore and any restart attempts are done.
            if (MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType == RealTimeOutputType.Sdi12)
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSDI12Restart);
            }

            if (CloseWhenFinished)
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_WindowWillClose);
            }
        }

        /// <summary>
        /// Check that the instrument has re-started
        /// </summary>
        private bool CheckSystemRestart()
        {
            // Reads the current snapshot only, so callers refresh it first. It returns true and
            // logs success only when DeviceInfo.IsRunning is set; otherwise it logs a warning.
            bool restart = false;

            if (MainWindow.AppContext.Connection.DeviceInfo.IsRunning)
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemRestartedSuccessfully);
                restart = true;
            }
            else
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemDidNotRestartWarning);
            }

            return restart;
        }

        /// <summary>
        /// Show message about the original config file settings 
        /// </summary>
        private void CheckOriginalSettingsWithMessages()
        {
            // Logs a "checking" entry and then a pass or fail entry, so every call adds two lines
            // to the status log.
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_CheckingSystemSettings);
            if (!CheckOriginalSettings())
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSettingsCheckFailed);
            }
            else
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSettingsCheckOk);
            }
        }

        /// <summary>
        /// Check the original config file settings
        /// </summary>
        /// <returns>True if the check passes</returns>
        public bool CheckOriginalSettings()
        {
            // Builds a new DeviceConfiguration from the real-time session instead of using the
            // cached snapshot, so the check sees the settings the session currently holds.
            DeviceConfiguration device = new DeviceConfiguration(MainWindow.AppContext.Connection.RealTimeSession);

            // Passes only when all five settings equal their saved originals and channel checking
            // is off. Any one difference, or IsChannelChecking still being true, fails the check.
            if ((device.SampleDuration != device.OriginalSampleDuration) ||
                (device.SampleInterval != device.OriginalSampleInterval) ||
                (device.RealTimeOutputType != device.OriginalRealTimeOutputType) ||
                (device.AlignSampleToHour != device.OriginalAlignSampleToHour) ||
                (device.RecordBeamCheckProfiles != device.OriginalBeamCheckInterval) ||
                (device.IsChannelChecking))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same two-entry logging pattern as CheckOriginalSettingsWithMessages, built around the
        /// index-settings check.
        /// </summary>
        private void CheckVelocityIndexingSettingsWithMessages()
        {
            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_CheckingSystemSettings);
            if (!CheckVelocityIndexingSettings())
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSettingsCheckFailed);
            }
            else
            {
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDisplay_SystemSettingsCheckOk);
            }
        }

        /// <returns>True if the check passes</returns>
        public bool CheckVelocityIndexingSettings()
        {
            // Uses the cached snapshot, so a caller that needs fresh values must refresh it before
            // calling.
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            DeviceConfigurationHelper.AreCellSettingsOk(device);

            // Passes when duration and interval equal the index values and alignment to the hour
            // is off, which is what ApplyIndexVelocitySettings writes. Example: duration 60 and
            // interval 60 with DoNotAlign pass; a device still on 30 fails.
            if ((device.SampleDuration != device.IndexDuration) ||
                (device.SampleInterval != device.IndexInterval) ||
                (device.AlignSampleToHour != AlignSampleToHour.DoNotAlign))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restore the settings of the velocity indexing.  To be called by the viewmodel on closing.
        /// </summary>
        public bool RestoreOrignalSettingsAndClose()
        {
            // InterruptIndexing does not call back into UpdateInstrumentStatus, so the AutoCancel
            // path through here cannot recurse. The result reflects only whether the restore took
            // effect.
            InterruptIndexing();

            return CheckOriginalSettings();
        }

        public bool CheckConnection()
        {
            // Passes the connection's own check straight through; there is no null guard here,
            // unlike CheckIndexingStatus.
            return MainWindow.AppContext.Connection.CheckConnection();
        }

        /// <summary>
        /// Refreshes the snapshot and reports the instrument's channel-checking flag. Returns false
        /// when there is no connection or no configuration.
        /// </summary>
        public bool CheckIndexingStatus()
        {
            if (MainWindow.AppContext.Connection != null)
            {
                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
                if (MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration != null)
                {
                    return MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsChannelChecking;
                }
            }

            return false;
        }

        public void RestoreOriginalConfiguration()
        {
            // Edits the snapshot's configuration in place and then sends it to the device. It
            // relies on the Original* values that ApplyIndexVelocitySettings stored.
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            // Set bad parameters back to default
            device.SampleDuration = device.OriginalSampleDuration;
            // Both the indexing and channel-checking flags are cleared, which
            // CheckOriginalSettings requires before it can pass.
            device.SampleInterval = device.OriginalSampleInterval;
            device.RealTimeOutputType = device.OriginalRealTimeOutputType;
            device.AlignSampleToHour = device.OriginalAlignSampleToHour;
            device.RecordBeamCheckProfiles = device.OriginalBeamCheckInterval;
            device.IsIndexing = false;
            device.IsChannelChecking = false;

            // remove the CC that the config file had attached to the end
            string currentFilename = device.FileName;
            // Defaults to the current name, so a name without a known suffix is written back
            // unchanged.
            string newFilename = device.FileName;
            // Longer suffixes are tested first. "Site_CC_CC" must lose six characters; testing
            // "CC_CC" first would leave "Site_".
            if (currentFilename.EndsWith("_CC_CC"))
            {
                newFilename = currentFilename.Substring(0, currentFilename.Length - 6);
            }
            else
            {
                // "SiteCC_CC" loses five characters, leaving "Site".
                if (currentFilename.EndsWith("CC_CC"))
                {
                    newFilename = currentFilename.Substring(0, currentFilename.Length - 5);
                }
                else if (currentFilename.EndsWith("_CC"))
                {
                    // "Site_CC" becomes "Site", and "SiteCC" in the next branch also becomes
                    // "Site". Testing "_CC" before "CC" keeps the underscore from being left
                    // behind.
                    newFilename = currentFilename.Substring(0, currentFilename.Length - 3);
                }
                else if (currentFilename.EndsWith("CC"))
                {
                    newFilename = currentFilename.Substring(0, currentFilename.Length - 2);
                }
            }
            // Only one suffix is removed per call.
            device.FileName = newFilename;

            // Sends the restored configuration and then refreshes the snapshot, so later checks
            // read the result.
            MainWindow.AppContext.Connection.ReplaceDeviceConfiguration(device);
            MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
        }

        /// <summary>
        /// Writes the control values both as index settings and as the active sample settings,
        /// turns off alignment to the hour and sets the channel-checking flag. StartIndexing must
        /// have filled the _original fields first.
        /// </summary>
        private void ApplyIndexVelocitySettings()
        {
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            // The index values are stored so that a reopened dialog or RestartIndexingInProgress
            // can rebuild the end time.
            device.IndexDuration = IndexSampleDuration.Value;
            device.IndexInterval = IndexSampleInterval.Value;
            device.IndexTimeSpan = IndexTimeSpanMinutes.Value;

            // The active settings are set to the same values, which CheckVelocityIndexingSettings
            // compares against the index values.
            device.SampleDuration = IndexSampleDuration.Value;
            device.SampleInterval = IndexSampleInterval.Value;
            device.RealTimeOutputType = VelocityIndexingOutputType;
            device.AlignSampleToHour = AlignSampleToHour.DoNotAlign;

            // Saves the pre-check settings inside the configuration itself, which is where
            // RestoreOriginalConfiguration and CheckOriginalSettings read them back.
            device.OriginalSampleDuration = _originalDuration;
            device.OriginalSampleInterval = _originalInterval;
            device.OriginalRealTimeOutputType = _originalOutputType;
            device.OriginalAlignSampleToHour = _originalAlignSampleSetting;
            device.OriginalBeamCheckInterval = _originalRecordDiagnosticSampleSetting;

            string currentFilename = device.FileName;
            device.FileName = currentFilename;

            device.IsIndexing = false;
            // Only the channel-checking flag is set; IsIndexing stays false.
            device.IsChannelChecking = true;
            // The stored start time is two seconds in the future. StartIndexing still measures its
            // own countdown from the moment the start succeeds.
            device.IndexStartTime = System.DateTime.Now.AddSeconds(2);

            // The snapshot is not refreshed here; StartIndexing reads the same in-memory object in
            // its check.
            MainWindow.AppContext.Connection.ReplaceDeviceConfiguration(device);
        }

        /// <summary>
        /// Refreshes the status log and countdown from the cached snapshot. It adds one or two
        /// entries per call and keeps at most 12.
        /// </summary>
        public void UpdateInstrumentStatus()
        {
            // Without a connection nothing is updated, not even the AutoCancel handling.
            if (MainWindow.AppContext.Connection == null)
            {
                return;
            }

            // Cancellation takes priority over any display update.
            if (AutoCancel)
            {
                RestoreOrignalSettingsAndClose();
                return;
            }

            string serialNumber = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.SerialNumber;
            string iqType = (MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IqType).ToString();
            // IsRealTime is taken from the channel-checking flag here, unlike the tick, which uses
            // IsRunning.
            IsRealTime = MainWindow.AppContext.Connection.DeviceInfo.IsChannelChecking;

            // Update the displays and working with time
            if (MainWindow.AppContext.Connection.IsInstrumentIndexing() && (System.DateTime.Now < _endTime))
            {
                // Update InstrumentStatus only if the system should still be sampling
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + iqType + " " + serialNumber + " " + Localization.Lang.VelocityIndexingDisplay_Sampling);

                // Time left before the computed end; it stays positive in this branch because the
                // condition above requires the clock to be before _endTime.
                TimeSpan remaining = _endTime - System.DateTime.Now;
                TimeRemaining = remaining;
            }
            else
            {
                // velocity indexing has finished 
                TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);
                // The backing field and the property are both set, so the value is zeroed and the
                // notification raised.
                _samplesRemaining = 0;
                SamplesRemaining = 0;

                // See if the system restarted after velocity indexing
                if (MainWindow.AppContext.Connection.DeviceInfo.IsRunning)
                {
                    // Running but no longer indexing means normal sampling has resumed, so the
                    // restart is confirmed in the log.
                    if (!MainWindow.AppContext.Connection.IsInstrumentIndexing())
                    {
                        // Check if the system restarted
                        CheckSystemRestart();

                        if (_closeWhenFinished)
                        {
                            InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + iqType + " " + serialNumber + " " + Localization.Lang.VelocityIndexingDisplay_WindowWillClose);
                        }
                    }

                    // Added whenever the instrument is running, so a resumed instrument shows as
                    // sampling even after the check's time is up.
                    InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + iqType + " " + serialNumber + " " + Localization.Lang.VelocityIndexingDisplay_Sampling);
                }
                else
                {
                    // Instrument not running after the check window: logged as idle.
                    InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + iqType + " " + serialNumber + " " + Localization.Lang.VelocityIndexingDisplay_IdleNotSampline);
                }
            }

            // Keeps only the 12 newest entries. Example: with 15 entries the loop removes indexes
            // 14, 13 and 12, the oldest three.
            if (InstrumentStatus.Count > 12)
            {
                // Counts down from the end, so each RemoveAt takes the last item and the remaining
                // indexes stay valid.
                for (int i = InstrumentStatus.Count; i > 12; i--)
                {
                    InstrumentStatus.RemoveAt(i - 1);
                }
            }
        }

        // Must be run on the UI thread.
        public void UpdateRealTimeResults()
        {
            // Fetches the latest sample when the output type is binary and updates the readings
            // and the samples-remaining count. It also logs a sampling entry while time remains.
            if (MainWindow.AppContext.Connection == null)
            {
                return;
            }

            // Same cancellation rule as in UpdateInstrumentStatus, checked before any reading is
            // taken.
            if (AutoCancel)
            {
                RestoreOrignalSettingsAndClose();
                return;
            }

            // Update the status all the time if the time remaining > 0.
            TimeRemaining = _endTime - System.DateTime.Now;
            // Once the clock passes _endTime the countdown goes negative and no sampling entry is
            // added, but readings are still fetched below.
            if (TimeRemaining.TotalMinutes > 0)
            {
                string serialNumber = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.SerialNumber;
                string iqType = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IqType.ToString();
                InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + iqType + " " + serialNumber + " " + Localization.Lang.VelocityIndexingDisplay_Sampling);
                // Same 12-entry cap as in UpdateInstrumentStatus.
                if (InstrumentStatus.Count > 12)
                {
                    for (int i = InstrumentStatus.Count; i > 12; i--)
                    {
                        InstrumentStatus.RemoveAt(i - 1);
                    }
                }
            }

            // Readings are fetched only for binary output. The constructor sets this flag to
            // false, so it must be turned on through IsOutputTypeBinary before any values appear.
            if (_isOutputTypeBinary)
            {
                RealTimeData lastResults = MainWindow.AppContext.Connection.GetRealTimeResults();

                DateTime.Value = lastResults.Time;
                SampleNumber.Value = lastResults.SampleNumber;
                // Exactly zero is shown as zero without going through the unit conversion, so a
                // conversion with an offset cannot turn a zero reading into a non-zero value. The
                // same rule applies to every converted field below.
                Temperature.Value = lastResults.Temperature == 0 ? 0 : PresentationConstants.DisplayUnits.TemperatureUnits.ConvertFromBaseUnit(lastResults.Temperature);
                BatteryVoltage.Value = lastResults.BatteryVoltage;
                Pressure.Value = lastResults.Pressure == 0 ? 0 : PresentationConstants.DisplayUnits.PressureUnits.ConvertFromBaseUnit(lastResults.Pressure);
                Pitch.Value = lastResults.Pitch;
                Roll.Value = lastResults.Roll;
                FlowRate.Value = lastResults.Flow == 0 ? 0 : PresentationConstants.DisplayUnits.FlowUnits.ConvertFromBaseUnit(lastResults.Flow);
                Stage.Value = lastResults.Stage == 0 ? 0 : PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(lastResults.Stage);
                Depth.Value = lastResults.Depth == 0 ? 0 : PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(lastResults.Depth);
                MeanVelocity.Value = lastResults.MeanVelocity == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.MeanVelocity);
                VelocityX.Value = lastResults.VelocityX == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityX);
                VelocityY.Value = lastResults.VelocityY == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityY);
                VelocityZ.Value = lastResults.VelocityZ == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityZ);
                VelocityE.Value = lastResults.VelocityE == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityE);
                VelocityBeam1.Value = lastResults.VelocityBeam1 == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityBeam1);
                VelocityBeam2.Value = lastResults.VelocityBeam2 == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityBeam2);
                VelocityBeam3.Value = lastResults.VelocityBeam3 == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityBeam3);
                VelocityBeam4.Value = lastResults.VelocityBeam4 == 0 ? 0 : PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(lastResults.VelocityBeam4);
                // Any positive value shows Yes; zero or a negative value shows No.
                SystemInWater = lastResults.SystemInWater > 0 ? Localization.Lang.Common_Yes : Localization.Lang.Common_No;
                SystemStatus.Value = lastResults.SystemStatus;
                // Horizontal speed is computed from the already converted X and Y velocities, so
                // it is in display units. Example: X 3 and Y 4 give 5.
                Speed.Value = Math.Sqrt((VelocityX.Value * VelocityX.Value) + (VelocityY.Value * VelocityY.Value));
                // Math.Atan2 returns radians in the range −π to π, measured from the X axis.
                // Example: X 0 and Y 1 give about 1.571.
                Direction.Value = Math.Atan2(VelocityY.Value, VelocityX.Value);
                VelocityCellNumber = lastResults.VelocityCellNumber;

                // Don't show a negative "samples remaining" value.
                int samples = (IndexTimeSpanMinutes.Value * 2 * 60) / IndexSampleInterval.Value - (int)SampleNumber.Value;
                // Planned samples are time span × 2 × 60 / interval in integer seconds, minus the
                // current sample number. Example: time span 5, interval 60 and sample 7 give 600 /
                // 60 − 7 = 3; interval 7 gives 600 / 7 = 85 before subtraction.
                if (samples <= 0 || _isVelocityIndexSampleLessThanZero)
                {
                    _samplesRemaining = 0;
                    SamplesRemaining = 0;
                    // Latches at zero, so later samples cannot bring back a positive count within
                    // this dialog.
                    _isVelocityIndexSampleLessThanZero = true;
                    return;
                }

                // Show the actual samples remaining.
                SamplesRemaining = samples;
            }
        }

        /// <summary>
        /// Dispatcher timer pointer
        /// </summary>
        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            // Runs once per second on the dispatcher thread. Each tick reads the cached snapshot;
            // this method does not refresh it.
            IsRealTime = MainWindow.AppContext.Connection.DeviceInfo.IsRunning;

            // After the end time only the log is refreshed. The "end" message is added only on the
            // first such tick, because IsVelocityIndexFinished is set right after it. The timer
            // itself keeps running.
            if (System.DateTime.Now > _endTime)
            {
                // set the velocity indexing results to false and call the UI timer to stop the update process.
                if (!IsVelocityIndexFinished)
                {
                    InstrumentStatus.Insert(0, System.DateTime.Now.ToString("HH:mm:ss") + "  " + Localization.Lang.VelocityIndexingDispaly_EndOfVelocityIndexing);
                }
                // Set after the message check so that later ticks past the end time skip the "end"
                // message.
                IsVelocityIndexFinished = true;
                UpdateInstrumentStatus();
            }
            else if (IsRealTime && MainWindow.AppContext.Connection.DeviceInfo.IsIndexing)
            {
                // Live readings are fetched only while the instrument is both running and
                // indexing.
                UpdateRealTimeResults();
            }
            else
            {
                // Otherwise the tick refreshes the status log, which also handles AutoCancel and
                // confirms any restart.
                UpdateInstrumentStatus();
            }
        }

        #region IDisposable Members


        /// <summary>
        /// Makes Dispose idempotent; a second call returns at once.
        /// </summary>
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Stops the ticks so no more device reads or log updates happen after the dialog is
            // disposed.
            if (this._dispatcherTimer != null)
            {
                this._dispatcherTimer.Stop();
            }
        }

        #endregion IDisposable Members
    }
}
