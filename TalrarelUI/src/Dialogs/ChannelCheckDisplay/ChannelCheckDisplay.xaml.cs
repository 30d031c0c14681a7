/*
 * Runs a channel check on a connected instrument through the resolved view model and closes itself
 * once a deadline passes. One DispatcherTimer ticks every five seconds. Every path that starts it
 * (the constructor when indexing is already in progress, a start with close-when-finished,
 * AutoRestart and AutoCancel) also sets _endTime first or right after. Each tick closes the window
 * past that deadline, greys out Start and Stop once the run has finished, and closes the window at
 * once when the connection is lost. Closing stops the timer, and WindowClosed disposes the view
 * model.
 */
namespace Talrarel.UI.Dialogs.ChannelCheckDisplay
{
    using System.Windows;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.UI.Dialogs.ChannelCheckDisplay;
    using Talrarel.Globals.Localization;
    using System;
    using System.ComponentModel;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for ChannelCheckDisplay.xaml
    /// </summary>
    public sealed partial class ChannelCheckDisplay : MvvmWindow<ChannelCheckDisplayModel>
    {
        /// <summary>
        /// Caption used for every message box this dialog shows.
        /// </summary>
        private const string ApplicationTitle = "TalteVan SL: Intelligent Flow";

        /// <summary>
        /// One timer is shared by all deadline paths and is stopped in WindowClosing, so a tick
        /// cannot run against a closing window.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer;

        /// <summary>
        /// Moment after which the next tick closes the window; only read by the tick handler.
        /// </summary>
        private DateTime _endTime;

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="resovler">resolver</param>
        public ChannelCheckDisplay(IResolver resovler)
        {
            InitializeComponent();
            ViewModel = resovler.Resolve<ChannelCheckDisplayModel>();
            _dispatcherTimer = new DispatcherTimer();
            // When indexing is already in progress, the dialog arms the close deadline from the
            // remaining time and enables Close; otherwise it waits for Start.
            if (ViewModel.CheckIndexingStatus())
            {
                double remainMinutes = ViewModel.TimeRemaining.TotalMinutes;
                // An overdue run (negative remaining time) is given one minute, so the deadline
                // still lies ahead; with 10 minutes left and an interval value of 60 the deadline
                // is 10 + 0.3 + 2 = 12.3 minutes away.
                if (remainMinutes < 0)
                {
                    remainMinutes = 1;
                }

                _endTime = DateTime.Now.AddMinutes(remainMinutes + 0.3 + 2 * ViewModel.IndexSampleInterval.Value / 60);
              
                ViewModel.UpdateInstrumentStatus();
                _dispatcherTimer.Tick += DispatcherTimerTick;
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                _dispatcherTimer.Start();
                _closeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// close the velocity indexing
        /// </summary>
        /// <param name="sender">form</param>
        /// <param name="e">given routed events</param>
        private void WindowClosed(object sender, System.EventArgs e)
        {
            ViewModel.Dispose();
            Close();
        }

        /// <summary>
        /// start the velocity indexing
        /// </summary>
        /// <param name="sender">start button</param>
        /// <param name="e">given routed events</param>
        private void StartButton_click(object sender, RoutedEventArgs e)
        {
            // Validation runs before any button state changes, so a rejected start leaves the
            // dialog untouched.
            if (!ViewModel.CheckIndexSettingsAreValid())
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Without auto restart the user must confirm with OK; any other answer returns before
            // the buttons change.
            if (!ViewModel.AutoRestart)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.ChannelCheck_InstrumentWillNotRestart, ApplicationTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }
            }


            // Close and Start are disabled while StartIndexing runs; Stop is enabled so the run
            // can be interrupted.
            _closeButton.IsEnabled = false;
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = true;
            if (ViewModel.StartIndexing())
            {
                _closeButton.IsEnabled = true;
                if (ViewModel.CloseWhenFinished)
                {
                    // The deadline allows twice the index span plus margin; a span of 15 with an
                    // interval value of 60 gives 30 + 0.3 + 2 = 32.3 minutes.
                    _endTime = DateTime.Now.AddMinutes(ViewModel.IndexTimeSpanMinutes.Value * 2 + 0.3 + 2 * ViewModel.IndexSampleInterval.Value / 60);

                    _dispatcherTimer.Tick += DispatcherTimerTick;
                    _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                    _dispatcherTimer.Start();
                }
                MessageBox.Show(Window.GetWindow(this), Lang.ChannelCheckDisplay_OkToDisconnect, ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);

            }
            else
            {
                // A failed start restores the button states from before the attempt.
                _closeButton.IsEnabled = true;
                _startButton.IsEnabled = true;
                _stopButton.IsEnabled = false;
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.ChannelCheckDisplay_ChannelCheckDidNotStart, ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Question))
                {
                    ViewModel.InterruptIndexing();
                }
            }
        }

        /// <summary>
        /// stop the velocity indexing
        /// </summary>
        /// <param name="sender">stop button</param>
        /// <param name="e">given routed events</param>
        private void StopButton_click(object sender, RoutedEventArgs e)
        {
            // After an interrupt neither Start nor Stop is offered again; only Close remains.
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;

            ViewModel.InterruptIndexing();
            _closeButton.IsEnabled = true;
            // Moves the deadline to 15 seconds ahead; it closes the window only if the timer is
            // already running.
            _endTime = DateTime.Now.AddMinutes(.25);
        }

        /// <summary>
        /// Updates the status every 5 seconds.
        /// </summary>
        /// <param name="sender">dispatch timer</param>
        /// <param name="e">given routed events</param>
        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            // The deadline check comes first; the checks below still run on this same tick.
            if (DateTime.Now > _endTime)
            {
                _dispatcherTimer.Stop();
                Close();
            }

            if (ViewModel != null)
            {
                // A finished run leaves only Close usable.
                if (ViewModel.IsVelocityIndexFinished)
                {
                    _startButton.IsEnabled = false;
                    _stopButton.IsEnabled = false;
                }

                // Connection state is polled on every tick, so a loss is noticed within about five
                // seconds.
                if (!ViewModel.CheckConnection())
                {
                    // The window closes whichever button the user chooses. The timer stops
                    // first, so no further tick opens another box while this one is open.
                    _dispatcherTimer.Stop();
                    MessageBox.Show(Window.GetWindow(this), Lang.ChannelCheck_LostConnection ,  ApplicationTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    _closeButton.IsEnabled = true;
                    _startButton.IsEnabled = false;
                    _stopButton.IsEnabled = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// automatially restart
        /// </summary>
        private void AutoRestart()
        {
            // Resumes a run that is already in progress; Stop is enabled so it can still be
            // interrupted.
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = true;
            ViewModel.RestartIndexingInProgress();

            if (ViewModel.CloseWhenFinished)
            {
                _dispatcherTimer.Tick += DispatcherTimerTick;
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
                _dispatcherTimer.Start();
                // This deadline counts from the device's recorded start time, not from now; a
                // start at 10:00 with a span of 30 closes the window at 10:30:15.
                DateTime start = ViewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.IndexStartTime;
                _endTime = start.AddMinutes(ViewModel.IndexTimeSpanMinutes.Value + 0.25);
            }
        }

        /// <summary>
        /// cancel this operation 
        /// </summary>
        private void AutoCancel()
        {
            // Both buttons are disabled before the settings are restored, and the outcome is
            // reported either way.
            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;
            if (!ViewModel.RestoreOrignalSettingsAndClose())
            {
                MessageBox.Show(Window.GetWindow(this), Lang.VelocityIndexingDisplay_ProblemRestoringOriginalSettings, ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                MessageBox.Show(Window.GetWindow(this), Lang.VelocityIndexingDisplay_OriginalSettingsSuccessfullyRestored, ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            _startButton.IsEnabled = false;
            _stopButton.IsEnabled = false;
            // The timer is armed regardless of the restore result, so the window closes on the
            // first tick after ten seconds.
            _dispatcherTimer.Tick += DispatcherTimerTick;
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
            _dispatcherTimer.Start();

            DateTime start = DateTime.Now;
            _endTime = start.AddSeconds(10);
        }

        /// <summary>
        /// Window is closing
        /// </summary>
        /// <param name="sender">Window</param>
        /// <param name="e">arguments</param>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // stop the display timer
            _dispatcherTimer.Stop();
        }
    }
}
