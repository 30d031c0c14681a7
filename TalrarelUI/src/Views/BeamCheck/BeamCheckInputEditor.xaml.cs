namespace Talrarel.UI.Views.BeamCheck
{
    using System.Windows;

    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Asks for the first and last sample of the range a beam check file is averaged over.
    /// </summary>
    public sealed partial class BeamCheckInputEditor : MvvmWindow<BeamCheckInputEditorModel>
    {
        /// <summary>
        /// Sample numbers run from 1 to <paramref name="sampleCount"/>.
        /// </summary>
        public BeamCheckInputEditor(IResolver resolver, int sampleCount)
        {
            InitializeComponent();
            ViewModel = new BeamCheckInputEditorModel(resolver, sampleCount);
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // The dialog stays open while either sample number is invalid.
            if (!ViewModel.CheckIsValid())
            {
                MessageBox.Show(
                    this,
                    Lang.Common_FixValidationErrors,
                    "TalteVan SL: Intelligent Flow",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// These pass through to the validated values the inputs bind to.
        /// </summary>
        public int FirstSampleNumber
        {
            get { return ViewModel.FirstSampleNumber.Value; }
            set { ViewModel.FirstSampleNumber.Value = value; }
        }

        public int LastSampleNumber
        {
            get { return ViewModel.LastSampleNumber.Value; }
            set { ViewModel.LastSampleNumber.Value = value; }
        }
    }
}
