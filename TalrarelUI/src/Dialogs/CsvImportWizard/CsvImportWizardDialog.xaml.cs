using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Talrarel.Framework.UI;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Structures;

namespace Talrarel.UI.Dialogs.CsvImportWizard
{
    /// <summary>
    /// Lets the user say how the lines of a CSV file make channel points. After ShowDialog,
    /// ResultPositions holds the points in base units, or null when the wizard was cancelled.
    /// </summary>
    public sealed partial class CsvImportWizardDialog : MvvmWindow<CsvImportWizardModel>
    {
        public CsvImportWizardDialog(bool isServiceMode, string[][] csvLines)
        {
            InitializeComponent();
            ViewModel = new CsvImportWizardModel(isServiceMode, csvLines, PresentationConstants.LengthUnit);

            if (ViewModel.IsFileEmpty)
            {
                _okButton.IsEnabled = false;
                Loaded += (sender, e) => MessageBox.Show(this, Lang.CsvImportWizard_EmptyFile, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public IEnumerable<PositionYzz2> ResultPositions { get; private set; }

        /// <summary>
        /// True when the points are those of an irregular pipe (with a top Z).
        /// </summary>
        public bool IsPipeImport
        {
            get { return ViewModel.IsPipeImport; }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            int skippedRowCount;
            var positions = ViewModel.GetPositions(out skippedRowCount);

            if (skippedRowCount > 0 &&
                MessageBoxResult.Yes != MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, Lang.CsvImportWizard_RowsToBeSkippedDueToConversionError, skippedRowCount),
                                                        Title, MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            ResultPositions = positions;
            DialogResult = true;
        }
    }
}
