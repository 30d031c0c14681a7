/*
 * Dialog that collects a sample-number range and a date range for statistics, backed by
 * StatisticsInputEditorModel. The four range properties pass straight through to the model's
 * validated values, so a caller can set initial limits before showing the dialog and read the
 * chosen ones afterwards. OK checks the sample selection and then the date range. If either fails,
 * it shows a warning and leaves the dialog open; otherwise it sets DialogResult to true and
 * closes.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Interaction logic for StatisticsInputEditor.xaml
    /// </summary>
    public sealed partial class StatisticsInputEditor : MvvmWindow<StatisticsInputEditorModel>
    {
        public StatisticsInputEditor(IResolver resolver)
        {
            InitializeComponent();
            ViewModel = new StatisticsInputEditorModel(resolver);
        }

        /// <summary>
        /// Closes without setting DialogResult, so the caller sees the dialog as not confirmed.
        /// </summary>
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // The sample check runs first. When both checks would fail, only one warning is shown
            // before returning.
            if (!ViewModel.CheckIsSamplesSelectedValid())
            {
                MessageBox.Show(
                    this,
                    Lang.Common_FixValidationErrors,
                    "TalteVan SL: Intelligent Flow",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                
                return;
            }

            if (!ViewModel.CheckIsDateRangeSelectedValid())
            {
                MessageBox.Show(
                    this,
                    Lang.Common_FixValidationErrors,
                    "TalteVan SL: Intelligent Flow",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Reached only when both checks pass. This is the only path that confirms the dialog.
            DialogResult = true;
            Close();
        }

        public int MinimumSampleNumber
        {
            get { return ViewModel.MinSampleNumber.Value; }
            set { ViewModel.MinSampleNumber.Value = value; }
        }

        public int MaximumSampleNumber
        {
            get { return ViewModel.MaxSampleNumber.Value; }
            set { ViewModel.MaxSampleNumber.Value = value; }
        }

        public DateTime MinDateTime
        {
            get { return ViewModel.MinDateTime.Value; }
            set { ViewModel.MinDateTime.Value = value; }
        }

        public DateTime MaxDateTime
        {
            get { return ViewModel.MaxDateTime.Value; }
            set { ViewModel.MaxDateTime.Value = value; }
        }
    }
}
