/*
 * Holds the values shown in the real-time display dialog and refreshes them from the device
 * connection. The constructor fills them once and then starts a 10-second dispatcher timer. On
 * each tick the timer checks whether the device is running. If it is running, full real-time
 * results are read. If not, only sensor parameters are read. Real-time updates also copy the
 * velocity-cell arrays and rebuild the chart layer. The layer rebuild only takes effect after
 * SetChart has attached a chart. Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Research.DynamicDataDisplay;
using System.Linq;
using System.Windows.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Structures;
using Talrarel.UI.Utilities.D3;
using Talrarel.UI.Utilities.Validation;

namespace Talrarel.UI.Dialogs.RealTimeDisplay
{
    /// <summary>
    /// Models the real time display dialog.
    /// </summary>
    public sealed class RealTimeDisplayDialogModel : ControlModelBase, IDisposable
    {
        #region Fields
        /// <summary>
        /// This is the timer interval; each tick polls the connection once.
        /// </summary>
        private const double TimeBetweenPingsInSeconds = 10;
        /// <summary>
        /// The timer is created at the end of the constructor and stopped only by Dispose.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer;
        private bool _isRealTime;
        private bool _isSideLooking;
        private string _systemInWater;
        private IList<string> _errorCodes;
        /// <summary>
        /// Set on the first Dispose call so that later calls return at once.
        /// </summary>
        private bool _disposed;
        #endregion
        #region Constructors and Destructors

        /// <summary>
        /// The validated fields must exist before the first update, because both update methods
        /// write their Value. The first update runs here, before the timer, so the dialog shows
        /// data without waiting 10 seconds for the first tick.
        /// </summary>
        public RealTimeDisplayDialogModel(MainWindowModel mainWindowModel)
            : base(mainWindowModel.Resolver)
        {
            MainWindow = mainWindowModel;
            DateTime = new ValidatedDateTime();
            // The format string sets the display precision. For example, "F0" shows a whole number
            // and "F2" shows two decimals.
            SampleNumber = new ValidatedDouble("F0", false);
            Temperature = new ValidatedDouble("F2", false);
            BatteryVoltage = new ValidatedDouble("F2", false);
            ExternalBatteryVoltage = new ValidatedDouble("F2", false);
            Pressure = new ValidatedDouble("F2", false);
            Pitch = new ValidatedDouble("F1", false);
            Roll = new ValidatedDouble("F1", false);
            FlowRate = new ValidatedDouble("F2", false);
            Stage = new ValidatedDouble("F3", false);
            Depth = new ValidatedDouble("F3", false);
            SystemStatus = new ValidatedDouble("F0", false);
            MeanVelocity = new ValidatedDouble("F2", false);
            VelocityX = new ValidatedDouble("F2", false);
            VelocityY = new ValidatedDouble("F2", false);
            VelocityZ = new ValidatedDouble("F2", false);
            VelocityE = new ValidatedDouble("F2", false);
            VelocityBeam1 = new ValidatedDouble("F2", false);
            VelocityBeam2 = new ValidatedDouble("F2", false);
            VelocityBeam3 = new ValidatedDouble("F2", false);
            VelocityBeam4 = new ValidatedDouble("F2", false); 
            Speed = new ValidatedDouble("F2", false);
            Direction = new ValidatedDouble("F1", false);
            // This flag is set here first. The timer re-reads IsRunning on each tick and
            // updates it.
            _isRealTime = MainWindow.AppContext.Connection.DeviceInfo.IsRunning;
            // The side-looking flag is read only here. The timer tick never refreshes it.
            _isSideLooking = MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsSideLooking;

            // If this update takes the real-time path, its RecreateLayers call does nothing,
            // because no chart is set yet.
            if (_isRealTime)
                UpdateRealTimeResults();
            else
                UpdateResults();

            // A DispatcherTimer raises Tick on the dispatcher thread it was created on, so both
            // update methods run there.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += DispatcherTimerTick;
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(TimeBetweenPingsInSeconds);
            _dispatcherTimer.Start();
        }
        #endregion
        #region Properties

        public MainWindowModel MainWindow { get; private set; }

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

        /// <summary>
        /// The three cell arrays stay null until the first real-time update. After that each update
        /// replaces them, and the graph reads them in its constructor and on each render.
        /// </summary>
        public double[] VelocityCellNumber { get; private set; }

        public double[] VelocityCellX { get; private set; }

        public double[] VelocityCellY { get; private set; }

        /// <summary>
        /// PropertyChanged is raised only when the value actually changes. The same applies to the
        /// setters below.
        /// </summary>
        public bool IsRealTime
        {
            get { return _isRealTime; }
            set
            {
                if (_isRealTime == value) return;
                _isRealTime = value;
                NotifyPropertyChanged("IsRealTime");
            }
        }

        public bool IsSideLooking
        {
            get { return _isSideLooking; }
            set
            {
                if (_isSideLooking == value) return;
                _isSideLooking = value;
                NotifyPropertyChanged("IsSideLooking");
            }
        }


        /// <summary>
        /// On older instruments this is set to an empty string.
        /// </summary>
        public string SystemInWater
        {
            get
            {
                return _systemInWater;
            }
            set
            {
                if (_systemInWater == value) return;
                _systemInWater = value;
                NotifyPropertyChanged("SystemInWater");
            }
        }

        /// <summary>
        /// Comparison is by reference. A new list from each real-time update raises the
        /// notification.
        /// </summary>
        public IList<string> ErrorCodes
        {
            get
            {
                return _errorCodes;
            }
            set
            {
                if (_errorCodes == value) return;
                _errorCodes = value;
                NotifyPropertyChanged("ErrorCodes");
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// This reads sensor parameters only. The timestamp is the local clock, not device time.
        /// Flow, stage, velocities, speed, direction, error codes and the cell arrays keep their
        /// previous values.
        /// </summary>
        public void UpdateResults()
        {
            var ss = MainWindow.AppContext.Connection.GetSensorParameters();

            DateTime.Value = System.DateTime.Now;
            SampleNumber.Value = ss.SampleNumber;
            // A zero reading bypasses unit conversion and shows as 0, even when the unit
            // conversion would map 0 elsewhere. The same pattern is used for the other converted
            // values.
            Temperature.Value = ss.Temperature != 0 ? PresentationConstants.DisplayUnits.TemperatureUnits.ConvertFromBaseUnit(ss.Temperature) : 0;
            BatteryVoltage.Value = ss.BatteryVoltage;
            ExternalBatteryVoltage.Value = ss.ExternalBatteryVoltage;
            Pressure.Value = ss.Pressure != 0 ? PresentationConstants.DisplayUnits.PressureUnits.ConvertFromBaseUnit(ss.Pressure) : 0;
            Pitch.Value = ss.Pitch;
            Roll.Value = ss.Roll;
            // Older instruments cannot read depth directly, so depth and water detection are left blank.
            if (MainWindow.AppContext.Connection.RealTimeSession.sensorInfo.SystemInfo.InstrumentVersion < 48)
            {
                // NaN marks depth as not available, as opposed to a measured 0.
                Depth.Value = Double.NaN;
                SystemInWater = "";
            } else {
                Depth.Value = ss.VerticalBeamDepth != 0.0 ? PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ss.VerticalBeamDepth) : 0;
                // Only exactly 1.0 counts as in water here. The real-time path treats any value
                // above 0 as in water.
                SystemInWater = (ss.SystemInWater == 1.0) ? Lang.Common_Yes : Lang.Common_No;
            }
        }

        /// <summary>
        /// This reads the full real-time record and fills every display value from it. It then
        /// copies the cell arrays and rebuilds the chart layer.
        /// </summary>
        public void UpdateRealTimeResults()
        {
            var rtd = MainWindow.AppContext.Connection.GetRealTimeResults();

            DateTime.Value = rtd.Time;
            SampleNumber.Value = rtd.SampleNumber;
            Temperature.Value = rtd.Temperature != 0 ? PresentationConstants.DisplayUnits.TemperatureUnits.ConvertFromBaseUnit(rtd.Temperature) : 0;
            BatteryVoltage.Value = rtd.BatteryVoltage;
            Pressure.Value = rtd.Pressure != 0 ? PresentationConstants.DisplayUnits.PressureUnits.ConvertFromBaseUnit(rtd.Pressure) : 0;
            Pitch.Value = rtd.Pitch;
            Roll.Value = rtd.Roll;
            FlowRate.Value = rtd.Flow != 0 ? PresentationConstants.DisplayUnits.FlowUnits.ConvertFromBaseUnit(rtd.Flow) : 0;
            Stage.Value = rtd.Stage != 0 ? PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(rtd.Stage) : 0;
            Depth.Value = rtd.Depth != 0 ? PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(rtd.Depth) : 0;
            MeanVelocity.Value = rtd.MeanVelocity != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.MeanVelocity) : 0;
            VelocityX.Value = rtd.VelocityX != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityX) : 0;
            VelocityY.Value = rtd.VelocityY != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityY) : 0;
            VelocityZ.Value = rtd.VelocityZ != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityZ) : 0;
            VelocityE.Value = rtd.VelocityE != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityE) : 0;
            VelocityBeam1.Value = rtd.VelocityBeam1 != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityBeam1) : 0;
            VelocityBeam2.Value = rtd.VelocityBeam2 != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityBeam2) : 0;
            VelocityBeam3.Value = rtd.VelocityBeam3 != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityBeam3) : 0;
            VelocityBeam4.Value = rtd.VelocityBeam4 != 0 ? PresentationConstants.DisplayUnits.VelocityUnits.ConvertFromBaseUnit(rtd.VelocityBeam4) : 0;
            SystemInWater = (rtd.SystemInWater > 0) ? Lang.Common_Yes : Lang.Common_No;
            // The status code is stored as a double and cast back to int below to look up error
            // codes.
            SystemStatus.Value = rtd.SystemStatus;           
            // Speed and direction use values already converted to display units. Direction is the
            // Atan2 angle in degrees, from -180 to 180, measured from X toward Y. Example: X = 1, Y =
            // 1 gives speed 1.414 and direction 45. When both are 0, direction is 0.
            Speed.Value = Math.Sqrt(VelocityX.Value * VelocityX.Value + VelocityY.Value * VelocityY.Value);
            Direction.Value = Math.Atan2(VelocityY.Value, VelocityX.Value) * 180 / Math.PI;
            // The cast truncates the value, so 5.0 looks up code 5.
            ErrorCodes = StatusCodeInterpreter.GetErrorsForCode((int)SystemStatus.Value);

            // The array references are taken directly from the result. A new graph built
            // afterwards uses them for its bounds.
            VelocityCellNumber = rtd.VelocityCellNumber;
            VelocityCellX = rtd.VelocityCellX;
            VelocityCellY = rtd.VelocityCellY;

            // This replaces the graph layer so that the new graph's constructor computes bounds
            // from the arrays just copied.
            RecreateLayers();
        }
        #endregion
        #region Private Methods

        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            //Update results every time the timer ticks
            IsRealTime = MainWindow.AppContext.Connection.DeviceInfo.IsRunning;
            if (IsRealTime)
                UpdateRealTimeResults();
            else
                UpdateResults();
        }

        /// <summary>
        /// Called when the user closes the window.
        /// </summary>
        public void Dispose()
        {
            // Don't want to run more than once.
            if (_disposed)
                return;

            // The flag is set before stopping the timer so that a second call returns early.
            _disposed = true;

            if (_dispatcherTimer != null)
                _dispatcherTimer.Stop();
        }

        /// <summary>
        /// The main chart on the window.
        /// </summary>
        public ChartPlotter Chart { get; private set; }

        /// <summary>
        /// Tells every graph to update, manually (implementing the ICustomGraph interface).
        /// </summary>
        private void ScheduleRefreshChart()
        {
            // With no chart attached there are no graphs to refresh.
            if (Chart == null)
                return;

            foreach (var v in Chart.Children.OfType<ICustomGraph>())
            {
                // Each child that implements ICustomGraph is asked to redraw.
                v.ScheduleRefreshGraph();
            }
        }

        /// <summary>
        /// Called when the window is loaded.
        /// </summary>
        public void SetChart(ChartPlotter chart)
        {
            // Passing null clears the chart, which lets a later non-null call succeed. A second
            // non-null chart without clearing first throws an exception.
            if (chart == null)
                Chart = null;
            else
            {
                if (Chart != null)
                    throw new InvalidOperationException("MapControlModel.Chart already assigned.");

                Chart = chart;
                // The layer is built right away, using whatever cell arrays the model already
                // holds.
                RecreateLayers();
            }
        }

        /// <summary>
        /// Draws the layers again.
        /// </summary>
        private void RecreateLayers()
        {
            // With no chart, real-time updates only change the property values.
            if (Chart == null)
                return;

            // Remove graph layers.
            foreach (var child in Chart.Children.OfType<ICustomGraph>().ToList())
            {
                // The loop runs over a ToList copy, so removing items from Children does not
                // change the collection being enumerated.
                Chart.Children.Remove(child);
            }

            // Exactly one new graph layer is added. It reads this model for its bounds and its
            // data.
            Chart.Children.Add(new RealTimeDisplayDialogGraph(this));
            // The chart's context menu is trimmed to at most four static items on every rebuild.
            // For example, six items become four, with the last two removed.
            while (Chart.DefaultContextMenu.StaticMenuItems.Count > 4)
                Chart.DefaultContextMenu.StaticMenuItems.RemoveAt(Chart.DefaultContextMenu.StaticMenuItems.Count - 1);
            
            // The new layer is scheduled to draw its first frame.
            ScheduleRefreshChart();
        }
        #endregion
    }
}
