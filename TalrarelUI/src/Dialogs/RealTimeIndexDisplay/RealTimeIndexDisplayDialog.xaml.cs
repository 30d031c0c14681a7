/*
 * Hosts a real-time indexing chart and the controls that start, stop or abandon an indexing run,
 * with the run itself driven through the view model. The constructor resolves the view model,
 * fills the chart parameter list and attaches the graph before handing the chart to the view
 * model. When indexing is already under way, the constructor also starts the timer. The start,
 * restart and cancel paths each set a deadline in _endTime and start a five-second
 * DispatcherTimer. Each tick compares the clock with that deadline, closes the window once it has
 * passed, and also closes it early if the connection check fails.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Dialogs.RealTimeIndexDisplay
{
    public sealed partial class RealTimeIndexDisplayDialog : MvvmWindow<RealTimeIndexDisplayDialogModel>
    {
        /// <summary>
        /// Created once, either here during construction or on a later selection change, and kept
        /// as a child of the chart.
        /// </summary>
        private RealTimeIndexDisplayDialogGraph _realTimeGraph;
        /// <summary>
        /// Created in the constructor; each start path gives it a five-second interval, and closing
        /// the window stops it.
        /// </summary>
        readonly DispatcherTimer _dispatcherTimer;
        /// <summary>
        /// Deadline the timer checks on each tick: the first tick after this moment stops the timer
        /// and closes the window.
        /// </summary>
        private DateTime _endTime;

        public RealTimeIndexDisplayDialog(IResolver resolver)
        {
            InitializeComponent();
            // The view model must be set before InitializeRealTimeGraph, which writes chart
            // settings to it and passes it to the graph.
            ViewModel = resolver.Resolve<RealTimeIndexDisplayDialogModel>();
            InitializeRealTimeGraph();
            ViewModel.AutoRestart = true;
            ViewModel.SetChart(_realTimeChart);
            _dispatcherTimer = new DispatcherTimer();

            // The timer runs from construction only when CheckIndexingStatus reports true;
            // otherwise it waits for a later start path.
            if (ViewModel.CheckIndexingStatus())
            {
                var timeremaining = ViewModel.TimeRemaining.TotalMinutes;

                // A negative remaining time is replaced by one minute, so the deadline never falls
                // before the current time.
                if (timeremaining < 0.0)
                {
                    timeremaining = 1.0;
                }
               
                
                // Adds a 0.3-minute margin plus two sample intervals; for example, with 5 minutes
                // remaining and an interval of 30, 2*30/60 adds 1, so the deadline is 6.3 minutes
                // from now.
                _endTime = DateTime.Now.AddMinutes(timeremaining + 0.3 + ((2*ViewModel.IndexSampleInterval.Value)/60));

                ViewModel.UpdateInstrumentStatus();

                _dispatcherTimer.Tick += DispatcherTimerTick;
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                _dispatcherTimer.Start();

                _closeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Disposes the view model when the window reports it has closed.
        /// </summary>
        private void WindowClosed(object sender, EventArgs e)
        {
            ViewModel.Dispose();
            Close();
        }

        /// <summary>
        /// The order of the items sets their indexes, and index 2 (amplitude counts) is the one
        /// that gets its own Y label and X range elsewhere.
        /// </summary>
        void InitializeRealTimeGraph()
        {
            _chartLineType.Items.Add(Lang.Parameter_Velocitybeam);
            _chartLineType.Items.Add(Lang.Parameter_VelocityXY);
            _chartLineType.Items.Add(Lang.Parameter_AmplitudeCounts);
            _chartLineType.Items.Add(Lang.Parameter_Standarddeviationvel);
           
            _chartLineType.SelectedIndex = 0;
            ViewModel.SelectedChartParameterIndex = _chartLineType.SelectedIndex;
            ViewModel.ChartYLabel = Lang.Parameter_VelocityGeneral + " (" + PresentationConstants.VelocityUnitAbbreviation + ")"; ;


            if (_realTimeGraph == null)
            {
                _realTimeGraph = new RealTimeIndexDisplayDialogGraph(ViewModel);
                _realTimeChart.Children.Add(_realTimeGraph);
            }
        }

        void StartButton_click(object sender, RoutedEventArgs e)
        {
            // Settings are validated before anything is sent to the instrument.
            if (!ViewModel.CheckIndexSettingsAreValid())
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // With auto restart off, the user must confirm with OK; any other answer abandons the
            // start.
            if (!ViewModel.AutoRestart)
            {
                if (MessageBoxResult.OK != MessageBox.Show(GetWindow(this), Lang.VelocityIndexingDisplay_InstrumentWillNotRestart,
                        "TalteVan SL: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }
            }

            // All three buttons are locked while StartIndexing runs, so the user cannot start
            // twice or close mid-start.
            _closeButton.IsEnabled = false;
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = true;

            if (ViewModel.StartIndexing())
            {
                _closeButton.IsEnabled = true;
                if (ViewModel.CloseWhenFinished)
                {
                    // Same deadline rule as the constructor, but using the full configured index
                    // span instead of the remaining time.
                    _endTime = DateTime.Now.AddMinutes(ViewModel.IndexTimeSpanMinutes.Value + 0.3 + ((2 * ViewModel.IndexSampleInterval.Value) / 60));
                    _dispatcherTimer.Tick += DispatcherTimerTick;
                    _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                    _dispatcherTimer.Start();
                }
                MessageBox.Show(GetWindow(this), Lang.VelocityIndexingDisplay_OkToDisconnect,
                        "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                // On failure, the buttons return to their idle state.
                _closeButton.IsEnabled = true;
                _startButton.IsEnabled = true;
                _stopButton.IsEnabled = false;
                //Check cancel
                if (MessageBoxResult.OK !=
                    MessageBox.Show(GetWindow(this), Lang.VelocityIndexingDisplay_VelocityIndexingDidNotStart,
                        "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Question))
                {
                    // Indexing is interrupted only when the message box returns something other
                    // than OK.
                    ViewModel.InterruptIndexing();
                }
            }
        }

        void StopButton_click(object sender, RoutedEventArgs e)
        {
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;
            ViewModel.InterruptIndexing();
            _closeButton.IsEnabled = true;
            // If the timer is running, the first tick after 15 seconds closes the window.
            _endTime = DateTime.Now.AddMinutes(0.25);
        }

        void DispatcherTimerTick(object sender, EventArgs e)
        {
            if (DateTime.Now > _endTime)
            {
                _dispatcherTimer.Stop();
                Close();
            }

            if (ViewModel != null)
            {
                // Once indexing has finished, start and stop stay disabled even if the dialog
                // remains open.
                if (ViewModel.IsVelocityIndexFinished)
                {
                    _startButton.IsEnabled = false;
                    _stopButton.IsEnabled = false;
                }

                // A failed connection check ends the dialog at once, whatever the deadline.
                if (!ViewModel.CheckConnection())
                {
                   _dispatcherTimer.Stop();
                   MessageBox.Show(GetWindow(this), Lang.VelocityIndxingDisplay_LostConnection, "TalteVan SL: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                        _closeButton.IsEnabled = true;
                        _startButton.IsEnabled = false;
                        _stopButton.IsEnabled = false;
                        Close();
                }
            }
        }

        private void _chartLineType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel.SelectedChartParameterIndex = _chartLineType.SelectedIndex;

            // Index 2 is amplitude counts, which has no velocity unit; every other entry shares
            // the velocity label.
            if (_chartLineType.SelectedIndex == 2)
            {
                ViewModel.ChartYLabel = Lang.Parameter_AmplitudeCounts;
            }
            else
            {
                ViewModel.ChartYLabel = Lang.Parameter_VelocityGeneral + " (" + PresentationConstants.VelocityUnitAbbreviation + ")"; ;
            }

            // The graph computes its content bounds only in its constructor, so when the graph
            // already exists, a selection change updates only the label and the refresh.
            if (_realTimeGraph == null)
            {
                _realTimeGraph = new RealTimeIndexDisplayDialogGraph(ViewModel);
                _realTimeChart.Children.Add(_realTimeGraph);
            }

            if (ViewModel.IsRealTime)
            {
                ViewModel.UpdateRealTimeResults();
            }
        }

        void AutoRestart()
        {
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = true;

            ViewModel.RestartIndexingInProgress();

            if (ViewModel.CloseWhenFinished)
            {
                _dispatcherTimer.Tick += DispatcherTimerTick;
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                _dispatcherTimer.Start();
                // The deadline is measured from the device's configured index start time rather
                // than from now, plus the index span and 15 seconds.
                var start = ViewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexStartTime;
                _endTime = start.AddMinutes(ViewModel.IndexTimeSpanMinutes.Value + 0.25);
            }
        }

        void AutoCancel()
        {
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;

            // Either way the user is told the outcome, and the dialog is then set to close.
            if (!ViewModel.RestoreOrignalSettingsAndClose())
            {
                MessageBox.Show(GetWindow(this), Lang.VelocityIndexingDisplay_ProblemRestoringOriginalSettings,
                    "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                MessageBox.Show(GetWindow(this), Lang.VelocityIndexingDisplay_OriginalSettingsSuccessfullyRestored,
                    "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;

            _dispatcherTimer.Tick += DispatcherTimerTick;
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
            _dispatcherTimer.Start();
            var now = DateTime.Now;
            // With ticks every five seconds, the window closes on the first tick after these ten
            // seconds pass.
            _endTime = now.AddSeconds(10);
        }

        /// <summary>
        /// Stopping the timer here keeps ticks from arriving while the window is closing.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            _dispatcherTimer.Stop();
        }
    }
}
