namespace Talrarel.UI.Dialogs.RealTimeIndexDisplay
{
    using System;
    using System.Linq;
    using System.Windows.Threading;
    using Microsoft.Research.DynamicDataDisplay;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.D3;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// View model for the velocity-indexing dialog. It holds the index settings, the countdown and
    /// the per-cell profile of the chart, and it drives the instrument's start, stop and restore
    /// steps. Velocity indexing runs the instrument's normal data collection with the index sample
    /// settings for the index time span; the settings it replaces are kept on the instrument and
    /// written back afterwards.
    /// </summary>
    public sealed class RealTimeIndexDisplayDialogModel : ControlModelBase, IDisposable
    {
        private readonly DispatcherTimer _dispatcherTimer;
        private bool _isRealTime;
        private bool _isVelocityIndexFinished;
        private bool _closeWhenFinished;
        private bool _autoRestart;
        private int _selectedChartParameterIndex;
        private string _chartYlabel;
        private DateTime _startTime;
        private DateTime _endTime;
        private TimeSpan _timeRemaining;
        private int _originalDuration;
        private int _originalInterval;
        private RealTimeOutputType _originalOutputType;
        private AlignSampleToHour _originalAlignSampleSetting;
        private bool _disposed;

        /// <summary>
        /// Display refresh period in seconds, used as the timer interval. The dialog checks its
        /// own close deadline every 5 seconds too.
        /// </summary>
        private const double TimeBetweenUpdatesInSeconds = 5;

        public RealTimeIndexDisplayDialogModel(MainWindowModel mainWindowModel)
            : base(mainWindowModel.Resolver)
        {
            this.MainWindow = mainWindowModel;

            // The time span is in minutes, from 1 to 65535. Duration and interval are each 1 to
            // 3600 seconds and are cross-checked against each other.
            this.IndexTimeSpanMinutes = new ValidatedInt32(1, ushort.MaxValue);
            this.IndexSampleDuration = new ValidatedInt32(1, 3600, SampleSettingsChanged);
            this.IndexSampleInterval = new ValidatedInt32(1, 3600, SampleSettingsChanged);

            // get initial index settings
            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            DeviceConfiguration device = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            _closeWhenFinished = true;
            _autoRestart = true;
            _isVelocityIndexFinished = true;
            _selectedChartParameterIndex = 0;

            // Zero or negative stored values fall back to 60 s for the interval, 60 s for the
            // duration and 5 minutes for the time span.
            if (device.IsIndexingEnabled)
            {
                IndexSampleInterval.Value = device.IndexInterval > 0 ? device.IndexInterval : 60;
                IndexSampleDuration.Value = device.IndexDuration > 0 ? device.IndexDuration : 60;
                IndexTimeSpanMinutes.Value = device.IndexTimeSpan > 0 ? device.IndexTimeSpan : 5;
                _startTime = device.IndexStartTime;
                _endTime = GetEndTime(_startTime);
                TimeRemaining = _endTime - System.DateTime.Now;
            }
            else
            {
                TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);
            }

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += DispatcherTimerTick;
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(TimeBetweenUpdatesInSeconds);

            // An indexing run already in progress is displayed from its stored start time on.
            if (device.IsIndexing)
            {
                _dispatcherTimer.Start();
                IsRealTime = true;
                IsVelocityIndexFinished = false;
                UpdateRealTimeResults();
            }
        }

        public MainWindowModel MainWindow { get; private set; }
        public ValidatedInt32 IndexTimeSpanMinutes { get; private set; }
        public ValidatedInt32 IndexSampleDuration { get; private set; }
        public ValidatedInt32 IndexSampleInterval { get; private set; }

        /// <summary>
        /// The two per-cell series the chart draws, as chosen by
        /// <see cref="SelectedChartParameterIndex"/>: beam velocities, X and Y velocities, or the
        /// two amplitudes. Null when the latest profile holds no such series.
        /// </summary>
        public double[] VelocityCellX { get; private set; }
        public double[] VelocityCellY { get; private set; }

        /// <summary>
        /// The main chart on the window.
        /// </summary>
        public ChartPlotter Chart { get; private set; }

        #region model bindings

        /// <summary>
        /// Y axis label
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
        /// Restart the standard sampling after this indexing finishes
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
        /// Chart parameter to plot: 0 beam velocities, 1 X and Y velocities, 2 amplitudes, 3
        /// velocity standard deviations.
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
            get { return _timeRemaining; }
            set
            {
                _timeRemaining = value;
                this.NotifyPropertyChanged("TimeRemaining");
            }
        }

        /// <summary>
        /// True while an indexing run is displayed.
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

        #endregion

        /// <summary>
        /// A sample duration longer than the interval flags both fields.
        /// </summary>
        private void SampleSettingsChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            string error = IndexSampleDuration.IsValidStandalone && IndexSampleInterval.IsValidStandalone && IndexSampleDuration.Value > IndexSampleInterval.Value ? Lang.ValidationError_SampleDurationSampleInterval : null;
            this.IndexSampleDuration.SetGlobalErrorMessage(error);
            this.IndexSampleInterval.SetGlobalErrorMessage(error);
        }

        /// <summary>
        /// Check all index settings are valid
        /// </summary>
        public bool CheckIndexSettingsAreValid()
        {
            return IndexSampleDuration.IsValid && IndexSampleInterval.IsValid && IndexTimeSpanMinutes.IsValid;
        }

        public bool CheckConnection()
        {
            return MainWindow.AppContext.Connection.CheckConnection();
        }

        /// <summary>
        /// True when the instrument is in velocity indexing mode; false without a connection.
        /// </summary>
        public bool CheckIndexingStatus()
        {
            if (MainWindow.AppContext.Connection != null)
            {
                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
                if (MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration != null)
                {
                    return MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsIndexing;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the current sampling settings on the instrument, switches it to the index
        /// settings and starts data collection. On failure the original settings are written back
        /// and false is returned.
        /// </summary>
        public bool StartIndexing()
        {
            // The settings to restore are captured before the index settings overwrite them.
            DeviceConfiguration deviceConfiguration = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;
            this._originalDuration = deviceConfiguration.SampleDuration;
            this._originalInterval = deviceConfiguration.SampleInterval;
            this._originalOutputType = deviceConfiguration.RealTimeOutputType;
            this._originalAlignSampleSetting = deviceConfiguration.AlignSampleToHour;

            ApplyIndexVelocitySettings();

            if (!CheckVelocityIndexingSettings())
            {
                RestoreOriginalConfiguration();
                return false;
            }

            try
            {
                OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                bool started = this.MainWindow.AppContext.StartDaq(statusHandler);

                // Need to update the device info snapshot so that it knows we are indexing now.
                this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
                if (!started || statusHandler.FirstReportedError != null || !this.MainWindow.AppContext.Connection.DeviceInfo.IsRunning)
                {
                    RestoreOriginalConfiguration();
                    return false;
                }

                // Start the sampling time counter and the display updater.
                _startTime = System.DateTime.Now;
                _endTime = GetEndTime(_startTime);
                TimeRemaining = _endTime - _startTime;
                _dispatcherTimer.Start();

                IsRealTime = true;
                IsVelocityIndexFinished = false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the dialog into its running state for a run already in progress on the instrument,
        /// using the device's stored start time.
        /// </summary>
        public void RestartIndexingInProgress()
        {
            IsRealTime = true;
            IsVelocityIndexFinished = false;

            this.MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            _startTime = this.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexStartTime;
            _endTime = GetEndTime(_startTime);
            TimeRemaining = _endTime - System.DateTime.Now;

            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Ends the run, whether cancelled or completed: data collection stops, the original
        /// settings are written back and, with <see cref="AutoRestart"/>, sampling starts again
        /// (not in SDI-12 mode, where the instrument is controlled externally).
        /// </summary>
        public void InterruptIndexing()
        {
            IsRealTime = false;
            IsVelocityIndexFinished = true;
            TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);
            _dispatcherTimer.Stop();

            if (MainWindow.AppContext.Connection == null)
            {
                return;
            }

            MainWindow.AppContext.StopDaq();
            MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            RestoreOriginalConfiguration();

            if (AutoRestart && MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType != RealTimeOutputType.Sdi12)
            {
                OperationStatusHandler statusHandler = new OperationStatusHandler(this.MainWindow.ReportProgressAndCheckAbort);
                MainWindow.AppContext.StartDaq(statusHandler);
                MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            }
        }

        /// <summary>
        /// Ends the run and reports whether the instrument holds its original settings again.
        /// </summary>
        public bool RestoreOrignalSettingsAndClose()
        {
            InterruptIndexing();

            return CheckOriginalSettings();
        }

        /// <summary>
        /// Refreshes the run state from the instrument: running or not, and the time left.
        /// </summary>
        public void UpdateInstrumentStatus()
        {
            if (MainWindow.AppContext.Connection == null)
            {
                return;
            }

            MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
            IsRealTime = MainWindow.AppContext.Connection.DeviceInfo.IsRunning && MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsIndexing;

            if (IsRealTime && System.DateTime.Now < _endTime)
            {
                TimeRemaining = _endTime - System.DateTime.Now;
            }
            else
            {
                TimeRemaining = new TimeSpan(0, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Reads the latest profile from the instrument and redraws the chart with the series
        /// <see cref="SelectedChartParameterIndex"/> names. Must be run on the UI thread.
        /// </summary>
        public void UpdateRealTimeResults()
        {
            if (MainWindow.AppContext.Connection == null)
            {
                return;
            }

            TimeRemaining = _endTime - System.DateTime.Now;

            var rtd = MainWindow.AppContext.Connection.GetRealTimeResults();
            switch (SelectedChartParameterIndex)
            {
                case 0:
                    VelocityCellX = rtd.VelocityCellBeam1;
                    VelocityCellY = rtd.VelocityCellBeam2;
                    break;
                case 1:
                    VelocityCellX = rtd.VelocityCellX;
                    VelocityCellY = rtd.VelocityCellY;
                    break;
                case 2:
                    VelocityCellX = rtd.VelocityCellAmp1;
                    VelocityCellY = rtd.VelocityCellAmp2;
                    break;
                default:
                    // The instrument's profile holds no standard deviations.
                    VelocityCellX = null;
                    VelocityCellY = null;
                    break;
            }

            RecreateLayers();
        }

        /// <summary>
        /// Called when the window is loaded. Passing null detaches the chart; a chart cannot be
        /// replaced by another without detaching it first.
        /// </summary>
        public void SetChart(ChartPlotter chart)
        {
            if (chart == null)
            {
                Chart = null;
                return;
            }

            if (Chart != null)
                throw new InvalidOperationException("MapControlModel.Chart already assigned.");

            Chart = chart;
            RecreateLayers();
        }

        /// <summary>
        /// Replaces the graph: its bounds are fixed in its constructor from the current series.
        /// </summary>
        private void RecreateLayers()
        {
            if (Chart == null)
                return;

            foreach (var child in Chart.Children.OfType<ICustomGraph>().ToList())
            {
                Chart.Children.Remove(child);
            }

            Chart.Children.Add(new RealTimeIndexDisplayDialogGraph(this));

            foreach (var graph in Chart.Children.OfType<ICustomGraph>())
            {
                graph.ScheduleRefreshGraph();
            }
        }

        /// <summary>
        /// The run lasts the time span plus two sample intervals, in minutes. For example, a 5
        /// minute span with a 60 s interval ends 7 minutes after the start.
        /// </summary>
        private DateTime GetEndTime(DateTime startTime)
        {
            return startTime.AddMinutes(IndexTimeSpanMinutes.Value + (2.0 * IndexSampleInterval.Value / 60));
        }

        /// <summary>
        /// Writes the index settings into both the Index* and the Sample* settings, keeps the
        /// replaced ones in the Original* settings and marks the instrument as indexing.
        /// </summary>
        private void ApplyIndexVelocitySettings()
        {
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            device.IndexDuration = IndexSampleDuration.Value;
            device.IndexInterval = IndexSampleInterval.Value;
            device.IndexTimeSpan = IndexTimeSpanMinutes.Value;

            device.SampleDuration = IndexSampleDuration.Value;
            device.SampleInterval = IndexSampleInterval.Value;
            // Velocity indexing is not possible over SDI-12, so that output changes to ASCII for
            // the run.
            if (device.RealTimeOutputType == RealTimeOutputType.Sdi12)
            {
                device.RealTimeOutputType = RealTimeOutputType.Rs232;
            }
            device.AlignSampleToHour = AlignSampleToHour.DoNotAlign;

            device.OriginalSampleDuration = _originalDuration;
            device.OriginalSampleInterval = _originalInterval;
            device.OriginalRealTimeOutputType = _originalOutputType;
            device.OriginalAlignSampleToHour = _originalAlignSampleSetting;

            device.IsIndexing = true;
            device.IsChannelChecking = false;
            device.IndexStartTime = System.DateTime.Now.AddSeconds(2);

            MainWindow.AppContext.Connection.ReplaceDeviceConfiguration(device);
        }

        /// <returns>True when the instrument holds the index settings</returns>
        private bool CheckVelocityIndexingSettings()
        {
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            return device.SampleDuration == device.IndexDuration &&
                   device.SampleInterval == device.IndexInterval &&
                   device.AlignSampleToHour == AlignSampleToHour.DoNotAlign &&
                   device.IsIndexing;
        }

        /// <summary>
        /// Writes the settings kept in the Original* settings back and leaves indexing mode.
        /// </summary>
        private void RestoreOriginalConfiguration()
        {
            DeviceConfiguration device = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration;

            device.SampleDuration = device.OriginalSampleDuration;
            device.SampleInterval = device.OriginalSampleInterval;
            device.RealTimeOutputType = device.OriginalRealTimeOutputType;
            device.AlignSampleToHour = device.OriginalAlignSampleToHour;
            device.IsIndexing = false;
            device.IsChannelChecking = false;

            MainWindow.AppContext.Connection.ReplaceDeviceConfiguration(device);
            MainWindow.AppContext.Connection.RefreshDeviceInfoSnapshot();
        }

        /// <returns>True when the configuration read from the instrument holds the original
        /// settings and indexing mode is off</returns>
        private bool CheckOriginalSettings()
        {
            DeviceConfiguration device = new DeviceConfiguration(MainWindow.AppContext.Connection.RealTimeSession);

            return device.SampleDuration == device.OriginalSampleDuration &&
                   device.SampleInterval == device.OriginalSampleInterval &&
                   device.RealTimeOutputType == device.OriginalRealTimeOutputType &&
                   device.AlignSampleToHour == device.OriginalAlignSampleToHour &&
                   !device.IsIndexing;
        }

        /// <summary>
        /// Ends the run once its time is up; until then refreshes the chart.
        /// </summary>
        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            if (System.DateTime.Now > _endTime)
            {
                if (!IsVelocityIndexFinished)
                {
                    InterruptIndexing();
                }
            }
            else if (IsRealTime)
            {
                UpdateRealTimeResults();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Safe to call more than once. Only the first call stops the timer.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (this._dispatcherTimer != null)
            {
                this._dispatcherTimer.Stop();
            }
        }

        #endregion IDisposable Members
    }
}
