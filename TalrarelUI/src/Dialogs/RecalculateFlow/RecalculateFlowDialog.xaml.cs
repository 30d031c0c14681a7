namespace Talrarel.UI.Dialogs.RecalculateFlow
{
    using System;
    using System.Windows;

    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Recalculates the flow of a recorded file with its current settings, or reverts it to the
    /// settings it was recorded with. The dialog result is true when the file's flow settings
    /// changed, so that the caller reads the file again; Exit closes without changes.
    /// </summary>
    public sealed partial class RecalculateFlowDialog : MvvmWindow<RecalculateFlowDialogModel>
    {
        /// <param name="fileName">The full path of the recorded file.</param>
        public RecalculateFlowDialog(IResolver resolver, string fileName)
        {
            InitializeComponent();
            ViewModel = new RecalculateFlowDialogModel(resolver, fileName);
        }

        private void RecalculateWithNewSettingsClick(object sender, RoutedEventArgs e)
        {
            Apply(ViewModel.RecalculateWithNewSettings);
        }

        private void RevertClick(object sender, RoutedEventArgs e)
        {
            Apply(ViewModel.RevertToOriginal);
        }

        private void Apply(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The dialog stays open after a failure, so the user can try again or exit.
                if (!GlobalUtilities.IsCommonException(ex))
                {
                    throw;
                }
                MessageBox.Show(this, Lang.WarningMessage_ErrorRecalculatingFile + "\r\n" + ex.Message, GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
