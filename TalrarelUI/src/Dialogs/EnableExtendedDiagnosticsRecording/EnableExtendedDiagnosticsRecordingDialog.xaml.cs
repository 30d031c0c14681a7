using System.Windows;

namespace Talrarel.UI.Dialogs.EnableExtendedDiagnosticsRecording
{
    /// <summary>
    /// Tells what recording extended diagnostics data means and asks whether to enable it.
    /// ShowDialog returns true when the user accepts.
    /// </summary>
    public partial class EnableExtendedDiagnosticsRecordingDialog
    {
        public EnableExtendedDiagnosticsRecordingDialog()
        {
            InitializeComponent();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
