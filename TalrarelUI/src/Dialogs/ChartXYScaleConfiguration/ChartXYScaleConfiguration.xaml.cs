/*
 * Shows the two-axis scale dialog over a new model copied from the caller's model. OK closes the
 * dialog with a true result only when that copy passes validation; otherwise it shows a warning
 * and the dialog stays open.
 */
namespace Talrarel.UI.Dialogs.ChartXYScaleConfiguration
{
    using System.Windows;

    using global::Talrarel.Framework.Ioc;
    using global::Talrarel.Framework.UI;
    using global::Talrarel.Globals.Localization;

    public sealed partial class ChartXYScaleConfiguration : MvvmWindow<ChartXYScaleConfigurationModel>
    {
        #region Constructors

        public ChartXYScaleConfiguration(IResolver resolver, ChartXYScaleConfigurationModel configModel)
        {
            this.InitializeComponent();
            // Each value is read from the same property it ends up in. The model constructor sends
            // its x arguments to the Yaxis bounds and AutoScaleZAxis, and its y arguments to the
            // Zaxis bounds and AutoScaleYAxis.
            this.ViewModel = new ChartXYScaleConfigurationModel(resolver, configModel.YaxisMinimum.Value, configModel.YaxisMaximum.Value, configModel.ZaxisMinimum.Value, configModel.ZaxisMaximum.Value, configModel.AutoScaleZAxis, configModel.AutoScaleYAxis);
        }
        #endregion

        #region OnEvents

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (!this.ViewModel.CheckIsValid())
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, Lang.Common_ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void AutoXClicked(object sender, RoutedEventArgs e)
        {
            var check = this.ViewModel.AutoScaleYAxis;
        }

        private void AutoYClicked(object sender, RoutedEventArgs e)
        {
            var check = this.ViewModel.AutoScaleZAxis;
        }

        #endregion
    }
}
