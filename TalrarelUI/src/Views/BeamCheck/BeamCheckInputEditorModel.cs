namespace Talrarel.UI.Views.BeamCheck
{
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    public class BeamCheckInputEditorModel : ControlModelBase
    {
        public BeamCheckInputEditorModel(IResolver resolver, int sampleCount) : base(resolver)
        {
            // Both numbers lie within the file's samples, and they share one callback, so editing
            // either re-checks the pair.
            FirstSampleNumber = new ValidatedInt32(1, sampleCount, FirstLastSampleNumberChanged);
            LastSampleNumber = new ValidatedInt32(1, sampleCount, FirstLastSampleNumberChanged);
        }

        public ValidatedInt32 FirstSampleNumber { get; private set; }
        public ValidatedInt32 LastSampleNumber { get; private set; }

        private void FirstLastSampleNumberChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            string error = null;

            // A range of one sample is allowed; only a first sample past the last one is not.
            if (FirstSampleNumber.IsValidStandalone &&
                LastSampleNumber.IsValidStandalone &&
                FirstSampleNumber.Value > LastSampleNumber.Value)
            {
                error = Lang.ValidationError_MinMaxSampleNumber;
            }

            FirstSampleNumber.SetGlobalErrorMessage(error);
            LastSampleNumber.SetGlobalErrorMessage(error);
        }

        public bool CheckIsValid()
        {
            return FirstSampleNumber.IsValid && LastSampleNumber.IsValid;
        }
    }
}
