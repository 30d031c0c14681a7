/*
 * Code-behind for the battery life dialog. It builds its view model from the system configuration
 * view model, and on Calculate it asks the model to compute, warning the user when validation
 * fails.
 */
using System.Windows;
using Talrarel.Framework.UI;
using Talrarel.Globals.Localization;
using Talrarel.UI.Views.SystemConfiguration;

namespace Talrarel.UI.Dialogs.EstimateBatteryLife
{
    /// <summary>
    /// Estimates how many days a battery powers the instrument with its current schedule and
    /// outputs.
    /// </summary>
    public sealed partial class EstimateBatteryLifeDialog : MvvmWindow<EstimateBatteryLifeDialogModel>
    {
        public EstimateBatteryLifeDialog(SystemConfigurationViewModel systemConfigurationViewModel)
        {
            InitializeComponent();
            ViewModel = new EstimateBatteryLifeDialogModel(systemConfigurationViewModel);
        }

        private void CalculateButtonClick(object sender, RoutedEventArgs e)
        {
            // Calculate returns false when inputs are invalid. On true, nothing more happens in
            // this handler.
            if (!ViewModel.Calculate())
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, App.Caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
