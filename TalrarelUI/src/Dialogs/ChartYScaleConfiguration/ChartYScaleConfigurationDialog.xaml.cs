/*
 * Hosts the chart scale and color dialog around a view model built from the chart's model. The
 * edited bounds stay in the view model and only decide whether OK can close the dialog. The
 * selection handlers copy color indices, colors and the beam number straight into the chart model
 * the view model holds, so those choices reach it as soon as they are made.
 */
namespace Talrarel.UI.Dialogs.ChartYScaleConfiguration
{
    using System.Windows;
    using System.Windows.Controls;
    using global::Talrarel.Framework.Ioc;
    using global::Talrarel.Framework.UI;
    using global::Talrarel.Globals.Localization;

    public sealed partial class ChartYScaleConfigurationDialog : MvvmWindow<ChartYScaleConfigurationDialogModel>
    {
        #region Constructors

        public ChartYScaleConfigurationDialog(IResolver resolver, Views.DataManagement.DataChartModel dataChartModel)
        {
            this.InitializeComponent();
            this.ViewModel = new ChartYScaleConfigurationDialogModel(resolver, dataChartModel);
        }

        #endregion

        #region OnEvents

        /// <summary>
        /// Keeps the dialog open with a warning while any bound is invalid; otherwise closes it
        /// with a true result.
        /// </summary>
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

        /// <summary>
        /// Copies both color-map indices and both colors, not just the minimum, so the chart
        /// model's pair stays in step whichever combo changed; ComboBoxMax_SelectionChanged does
        /// the same.
        /// </summary>
        private void ComboBoxMin_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ViewModel.DataChartModel.ColorMapMinColorIndex = this.ViewModel.ColorMapMinColorIndex;
            this.ViewModel.DataChartModel.ColorMapMaxColorIndex = this.ViewModel.ColorMapMaxColorIndex;
            // Colors are looked up from the indices through CommonColorList, so the index and
            // color written here match.
            this.ViewModel.DataChartModel.ColorMapMinColor = CommonColorList.GetColorByIndex(this.ViewModel.ColorMapMinColorIndex);
            this.ViewModel.DataChartModel.ColorMapMaxColor = CommonColorList.GetColorByIndex(this.ViewModel.ColorMapMaxColorIndex);
        }

        private void ComboBoxMax_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ViewModel.DataChartModel.ColorMapMinColorIndex = this.ViewModel.ColorMapMinColorIndex;
            this.ViewModel.DataChartModel.ColorMapMaxColorIndex = this.ViewModel.ColorMapMaxColorIndex;
            this.ViewModel.DataChartModel.ColorMapMinColor = CommonColorList.GetColorByIndex(this.ViewModel.ColorMapMinColorIndex);
            this.ViewModel.DataChartModel.ColorMapMaxColor = CommonColorList.GetColorByIndex(this.ViewModel.ColorMapMaxColorIndex);
        }

        /// <summary>
        /// Copies the view model's beam number to the chart model on each selection change.
        /// </summary>
        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ViewModel.DataChartModel.BeamNumber = this.ViewModel.BeamNumber;
        }

        private void ComboBoxLeftLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index falls back to 0 and the color at 0, so the chart model is never
            // given a negative left line index.
            if (this.ViewModel.LeftLineIndex >= 0)
            {
                this.ViewModel.DataChartModel.ColorLeftIndex = this.ViewModel.LeftLineIndex;
                this.ViewModel.DataChartModel.ColorLeftParameter = CommonColorList.GetColorByIndex(this.ViewModel.LeftLineIndex);
            }
            else
            {
                this.ViewModel.DataChartModel.ColorLeftIndex = 0;
                this.ViewModel.DataChartModel.ColorLeftParameter = CommonColorList.GetColorByIndex(0);
            }
        }

        private void ComboBoxRightLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same fallback as the left line: a negative index stores 0 and the color at index 0.
            if (this.ViewModel.RightLineIndex >= 0)
            {
                this.ViewModel.DataChartModel.ColorRightIndex = this.ViewModel.RightLineIndex;
                this.ViewModel.DataChartModel.ColorRightParameter = CommonColorList.GetColorByIndex(this.ViewModel.RightLineIndex);
            }
            else
            {
                this.ViewModel.DataChartModel.ColorRightIndex = 0;
                this.ViewModel.DataChartModel.ColorRightParameter = CommonColorList.GetColorByIndex(0);
            }
        }



        #endregion
    }
}
