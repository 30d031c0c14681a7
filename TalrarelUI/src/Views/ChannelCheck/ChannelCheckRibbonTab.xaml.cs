/*
 * Code-behind for a ribbon tab that forwards button clicks to its view model. The clicks start,
 * pause and stop a check, record to a .bng file, and open check files. Stop and pause each end any
 * active recording and uncheck the record toggle. They also set the start button's label to Start
 * or Resume.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talrarel.UI.Views.ChannelCheck
{
    /// <summary>
    /// Interaction logic for ChannelCheckRibbonTab.xaml
    /// </summary>
    public sealed partial class ChannelCheckRibbonTab
    {
        public ChannelCheckRibbonTab()
        {
            InitializeComponent();
        }

        private void Start(object sender, RoutedEventArgs e)
        {
            ViewModel.Start();
        }

        private void Stop(object sender, RoutedEventArgs e)
        {
            ViewModel.Stop();
            // Any active recording ends here, so the record toggle never stays checked while
            // stopped.
            if (_recordButton.IsChecked)
            {
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
            }

            _startButton.Text = Globals.Localization.Lang.BeamCheck_Start;
        }

        private void Pause(object sender, RoutedEventArgs e)
        {
            ViewModel.Pause();
            if (_recordButton.IsChecked)
            {
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
            }
            // After a pause the start button reads Resume; Stop sets it back to Start.
            _startButton.Text = Globals.Localization.Lang.BeamCheck_Resume;
        }

        private void Record(object sender, RoutedEventArgs e)
        {
            // A checked toggle means a recording is running, so a click ends it; otherwise the
            // user picks a file to record into.
            if (_recordButton.IsChecked)
            {
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
            }
            else
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = @" (*.bng)|*.bng" };
                var serialnum = ViewModel.AppContext.Connection.RealTimeSession.sensorInfo.SystemInfo.SerialNumber;
                // The suggested name is the sensor serial number, an underscore, then the local
                // time as 14 digits from year to second.
                serialnum += @"_" + System.DateTime.Now.ToString("yyyyMMddHHmmss");
                dialog.FileName = serialnum;
                dialog.InitialDirectory = AppSettings.DownloadedFilesFolder;

                var result = dialog.ShowDialog(Window.GetWindow(this));
                // A cancelled or closed dialog returns without changing the toggle or the
                // recording.
                if (!result.GetValueOrDefault() || !result.HasValue) return;
                var s = dialog.FileName;
                // The default culture-sensitive comparison is case-sensitive, so a name ending in
                // ".BNG" is rejected.
                if (!s.EndsWith(@".bng"))
                {
                    MessageBox.Show(Window.GetWindow(this),
                        Globals.Localization.Lang.BeamCheck_FailedstartfileBadName + @" " + s,
                        @"TalteVan SL: Intelligent Flow",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    _recordButton.IsChecked = false;
                    ViewModel.StopRecording();
                    return;
                }

                if (!ViewModel.StartRecording(s))
                {
                    MessageBox.Show(Window.GetWindow(this),
                        Globals.Localization.Lang.BeamCheck_Failedstartfile + @" " + s,
                        @"TalteVan SL: Intelligent Flow",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    _recordButton.IsChecked = false;
                    ViewModel.StopRecording();
                    return;
                }
                // The toggle is checked only once StartRecording has reported success.
                _recordButton.IsChecked = true;
            }
        }

        private void OpenBeamCheckFile(object sender, RoutedEventArgs e)
        {
            var mainViewModel = ViewModel.Resolver.Resolve<MainWindow>();
            mainViewModel.TryCloseCurrentView();
            // With a live connection, the baud rate is switched to 9600. The connection
            // description is refreshed only if that switch succeeds, and the connection is then
            // dropped either way. Without a connection, the open file is closed instead.
            if (mainViewModel.ViewModel.AppContext.Connection != null)
            {
                if (mainViewModel.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    mainViewModel.ViewModel.AppContext.ChangeConnectionDescription();
                }
                ViewModel.AppContext.Disconnect();
            }
            else
            {
                ViewModel.AppContext.CloseFile();
            }
            mainViewModel.OpenBeamCheckFileDialog();
        }

        private void UpdateBeamSelector(object sender, RoutedEventArgs e)
        {
            var isSideLooking = ViewModel.IsSideLooking;
            // The side-looking beam selector is shown only when the view model reports a
            // side-looking sensor.
            SL_Beam_Controller.Visibility = isSideLooking ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenChannelCheckFile(object sender, RoutedEventArgs e)
        {
            var mainViewModel = ViewModel.Resolver.Resolve<MainWindow>();
            // Unlike OpenBeamCheckFile, this neither closes the current view nor touches a live
            // connection.
            ViewModel.AppContext.CloseFile();
            mainViewModel.OpenChannelCheckFileDialog();

        }
    }
}
