using System;
using System.Windows;
using Divelements.SandRibbon;
using Talrarel.Framework.UI;
using Microsoft.Win32;
using System.Windows.Controls;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// Beam check ribbon tab interface code
    /// </summary>
    public sealed partial class BeamCheckRibbonTab : MvvmRibbonTab<BeamCheckViewModel>
    {
        /// <summary>
        /// New page
        /// </summary>
        public BeamCheckRibbonTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start button handler
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">event arguments</param>
        private void Start(object sender, RoutedEventArgs e)
        {
            ViewModel.Start();
        }

        /// <summary>
        /// Stop button handler
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Stop(object sender, RoutedEventArgs e)
        {
            ViewModel.Stop();
            // Stopping also ends any recording in progress and unchecks the record button, so the
            // button state never shows a recording that has ended.
            if (_recordButton.IsChecked)
            {
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
            }
            _startButton.Text = Lang.BeamCheck_Start;

        }

        /// <summary>
        /// Pause button handler
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event args</param>
        private void Pause(object sender, RoutedEventArgs e)
        {
            ViewModel.Pause();
            // Pausing ends the recording too, so resuming does not record until Record is pressed
            // again.
            if (_recordButton.IsChecked)
            {
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
            }
            // After a pause the start button reads Resume. A stop sets it back to Start.
            _startButton.Text = Lang.BeamCheck_Resume;
        }

        /// <summary>
        /// Record button handler
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Record(object sender, RoutedEventArgs e)
        {
            //If already running then just stop recording.
            if (_recordButton.IsChecked)
            {
                // Record acts as a toggle: pressing it while checked only stops recording and
                // shows no dialog.
                ViewModel.StopRecording();
                _recordButton.IsChecked = false;
                return;
            }

            //Show Dialog for where to save file.
            var dialog = new SaveFileDialog { Filter = " (*.bng)|*.bng" };
            // The default name is the sensor serial number plus the local time to the second, so
            // two recordings started in the same second get the same suggested name.
            var fileName = ViewModel.AppContext.Connection.RealTimeSession.sensorInfo.SystemInfo.SerialNumber + "_" +
                           DateTime.Now.ToString("yyyyMMddHHmmss");
            dialog.FileName = fileName;
            dialog.InitialDirectory = AppSettings.DownloadedFilesFolder;
            bool? ok = dialog.ShowDialog(Window.GetWindow(this));
            // A closed or cancelled dialog starts nothing and leaves the button unchecked.
            if (ok == null || ok == false)
                return;
            
            // Verify that file has .bng extension
            var filePath = dialog.FileName;
            // The comparison is case-sensitive, so a name ending in ".BNG" is rejected.
            if (!filePath.EndsWith(".bng"))
            {
                MessageBox.Show(Window.GetWindow(this), Lang.BeamCheck_FailedstartfileBadName + " " + filePath,
                    "TalteVan SL: Intelligent Flow",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                _recordButton.IsChecked = false;
                ViewModel.StopRecording();
                return;
            }

            if (!ViewModel.StartRecording(filePath))
            {
                MessageBox.Show(Window.GetWindow(this), Lang.BeamCheck_Failedstartfile + " " +  filePath,"TalteVan SL: Intelligent Flow",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                _recordButton.IsChecked = false;
                ViewModel.StopRecording();
                return;
            }
            // The button is checked only after StartRecording reports success.
            _recordButton.IsChecked = true;
        }

        /// <summary>
        /// Handle the select range button pressed event
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void SelectRange(object sender, RoutedEventArgs e)
        {
            // The view model holds sample numbers as unsigned values, but the editor takes ints,
            // hence the casts both ways.
            var dialog = new BeamCheckInputEditor(ViewModel.Resolver, (int)ViewModel.SampleCount) { Owner = Window.GetWindow(this) };
            dialog.FirstSampleNumber = (int)ViewModel.FirstAverageSample;
            dialog.LastSampleNumber = (int)ViewModel.LastAverageSample;
            bool? ok = dialog.ShowDialog();
            if (ok != null && ok == false)
                return;

            ViewModel.FirstAverageSample=(uint)dialog.FirstSampleNumber;
            ViewModel.LastAverageSample=(uint)dialog.LastSampleNumber;
            // Redraw so the averages reflect the new sample range.
            ViewModel.UpdateChart();
        }

        /// <summary>
        /// Handle the Open Beam Check File button press event
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void OpenBeamCheckFile(object sender, RoutedEventArgs e)
        {
            // Get the main window
            MainWindow mainWin = ViewModel.Resolver.Resolve<MainWindow>();
            // Close the current view
            mainWin.TryCloseCurrentView();

            // Disconnect or close the file, then open a BNG file
            if (mainWin.ViewModel.AppContext.Connection != null)
            {
                // If the baud rate is not 9600, change it.
                if (mainWin.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    mainWin.ViewModel.AppContext.ChangeConnectionDescription();
                }

                // The baud rate is changed above while the connection is still open, before it is
                // dropped here.
                ViewModel.AppContext.Disconnect();
            }
            else
            {
                // Without a connection, the open file is closed instead, so only one source is
                // active when the new file is chosen.
                ViewModel.AppContext.CloseFile();
            }

            mainWin.OpenBeamCheckFileDialog();
        }

        /// <summary>
        /// Update the beam selector grid to show the correct picture.
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void UpdateBeamSelector(object sender, RoutedEventArgs e)
        {
            var sideLooking = ViewModel.IsSideLooking;
            // Side-looking sensors show the SL beam diagram with its beam check boxes.
            if(sideLooking)
            {
                SL_Beam_Controller.Visibility = Visibility.Visible;
                IQ_Beam_Controller.Visibility = Visibility.Collapsed;
            }
            else
            {
                SL_Beam_Controller.Visibility = Visibility.Collapsed;
                IQ_Beam_Controller.Visibility = Visibility.Visible;
            }
        }
    }
}
