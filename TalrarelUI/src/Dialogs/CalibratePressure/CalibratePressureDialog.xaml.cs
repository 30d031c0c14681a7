namespace Talrarel.UI.Dialogs.CalibratePressure
{
    using System.Windows;

    using Talrarel.Globals.Localization;

    /// <summary>
    /// Interaction logic for CalibratePressureDialog.xaml
    /// </summary>
    public partial class CalibratePressureDialog
    {
        /// <summary>
        /// Standard consructor
        /// </summary>
        /// <param name="message">warning message to display</param>
        /// <param name="bRepeat">set to true if repeated dialog</param>
        public CalibratePressureDialog(string message, bool bRepeat)
        {
            InitializeComponent();
            _textCalibratePressure.Text = message;
            // A repeated prompt offers Repeat and Exit instead of Calibrate and Do Not Calibrate.
            // Either way, the first button returns true and the second returns false.
            if (bRepeat)
            {
                _buttonCalibrate.Content = Lang.CalibratePressure_Repeat;
                _buttonDoNotCalibrate.Content = Lang.CalibratePressure_Exit;
            }
            else
            {
                _buttonCalibrate.Content = Lang.CalibratePressure_Calibrate;
                _buttonDoNotCalibrate.Content = Lang.CalibratePressure_DoNotCalibrate;
            }
        }

        /// <summary>
        /// Calibrate pressure button click event
        /// </summary>
        /// <param name="sender">calibrate button</param>
        /// <param name="e">given routed events</param>
        private void CalibratePressureSensorButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog. On a window
            // opened with Show it throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Do not calibrate button click event
        /// </summary>
        /// <param name="sender">Do not calibrate button</param>
        /// <param name="e">given routed events</param>
        private void DoNotCalibrateButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Window closed event
        /// </summary>
        /// <param name="sender">sender the window</param>
        /// <param name="e">given routed events</param>
        private void WindowClosed(object sender, System.EventArgs e)
        {
            // close the window
            Close();  
        }
    }
}
