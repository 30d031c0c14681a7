/*
 * View model for the statistics range dialog. It holds validated minimum and maximum sample
 * numbers and dates, plus the radio-button states that decide which range applies. A change to
 * either value of a pair re-runs that pair's cross-check, which sets or clears one shared error on
 * both values. StatisticsInputEditor calls the two Check methods when OK is pressed.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    public class StatisticsInputEditorModel : ControlModelBase
    {
        private bool _isSelectedSamplesChecked;
        private bool _isSelectedDateRangeChecked;

        public StatisticsInputEditorModel(IResolver resolver) : base(resolver)
        {
            // Only the minimum sample number gets 1 as its first argument; the other three pass
            // null. Each pair shares one change handler, so editing either end of a pair re-checks
            // both.
            MinSampleNumber = new ValidatedInt32(1, null, MinMaxSampleNumberChanged);
            MaxSampleNumber = new ValidatedInt32(null, null, MinMaxSampleNumberChanged);
            MinDateTime = new ValidatedDateTime(null, null, MinMaxDateTimeChanged);
            MaxDateTime = new ValidatedDateTime(null, null, MinMaxDateTimeChanged);
        }

        public ValidatedInt32 MinSampleNumber { get; private set; }
        public ValidatedInt32 MaxSampleNumber { get; private set; }
        public ValidatedDateTime MinDateTime { get; private set; }
        public ValidatedDateTime MaxDateTime { get; private set; }

        /// <summary>
        /// Plain auto-property with no change notification, unlike the two selection flags below.
        /// </summary>
        public bool IsAllSamplesChecked { get; set; }

        public bool IsSelectedSamplesChecked
        {
            get
            {
                return _isSelectedSamplesChecked;
            }
            set
            {
                // Setting the current value again returns early, so no notification is raised.
                if (_isSelectedSamplesChecked == value)
                {
                    return;
                }

                _isSelectedSamplesChecked = value;
                NotifyPropertyChanged("IsSelectedSamplesChecked");
            }
        }

        public bool IsSelectedDateRangeChecked
        {
            get
            {
                return _isSelectedDateRangeChecked;
            }
            set
            {
                if (_isSelectedDateRangeChecked == value)
                {
                    return;
                }

                _isSelectedDateRangeChecked = value;
                NotifyPropertyChanged("IsSelectedDateRangeChecked");
            }
        }

        private void MinMaxSampleNumberChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            string minMaxError = null;

            // The cross-check runs only when both values pass their own validation. Equal values
            // count as an error: a minimum of 10 with a maximum of 10 is rejected. Otherwise the
            // error is set to null, which clears any earlier one.
            if (MinSampleNumber.IsValidStandalone &&
                MaxSampleNumber.IsValidStandalone &&
                MinSampleNumber.Value >= MaxSampleNumber.Value)
            {
                minMaxError = Lang.ValidationError_MinMaxSampleNumber;
            }

            // The same message goes on both values, so both show the error and both clear
            // together.
            MinSampleNumber.SetGlobalErrorMessage(minMaxError);
            MaxSampleNumber.SetGlobalErrorMessage(minMaxError);
        }

        private void MinMaxDateTimeChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            string minMaxError = null;

            // Same rule as the sample numbers: both must be valid alone, and a minimum equal to or
            // later than the maximum is an error.
            if (MinDateTime.IsValidStandalone &&
                MaxDateTime.IsValidStandalone &&
                MinDateTime.Value >= MaxDateTime.Value)
            {
                minMaxError = Lang.ValidationError_MinMaxDateTime;
            }

            MinDateTime.SetGlobalErrorMessage(minMaxError);
            MaxDateTime.SetGlobalErrorMessage(minMaxError);
        }

        public bool CheckIsSamplesSelectedValid()
        {
            // Invalid values are ignored unless the selected-samples option is checked. In that
            // case both values must be valid, including the shared min/max error.
            if (IsSelectedSamplesChecked)
            {
                if (!MinSampleNumber.IsValid ||
                    !MaxSampleNumber.IsValid)
                {
                    return false;
                }
            }

            return true;
        }

        public bool CheckIsDateRangeSelectedValid()
        {
            // Likewise, the date values matter only when the date-range option is checked.
            if (IsSelectedDateRangeChecked)
            {
                if (!MinDateTime.IsValid ||
                    !MaxDateTime.IsValid)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
