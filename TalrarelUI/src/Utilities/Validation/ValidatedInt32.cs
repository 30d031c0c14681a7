/*
 * Parses and checks the text of a required whole number for the validated-value base class. Empty
 * text is reported as required, text that does not parse as not a number, and a number outside
 * either limit gets a message naming that limit. Parsing and formatting both use the current
 * culture, so the limit in a message is written the same way the user types it.
 */
namespace Talrarel.UI.Utilities.Validation
{
    using System;
    using System.Globalization;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// A required whole number, optionally within limits.
    /// </summary>
    public class ValidatedInt32 : ValidatedValueBase<int>
    {
        private readonly int? _minValue;
        private readonly int? _maxValue;

        /// <summary>
        /// The value starts at 0 until a caller sets it. Either limit may be null, which leaves
        /// that side unbounded.
        /// </summary>
        public ValidatedInt32(int? minValue, int? maxValue, EventHandler<ValidatedValueChangedEventArgs> valueChanged = null)
            : base(0, valueChanged)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        protected override string FormatValue(int value)
        {
            return value.ToString(NumberFormatInfo.CurrentInfo);
        }

        protected override void ValidateText(string text, out int value, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                value = 0;
                errorMessage = Lang.ValidationError_ValueRequired;
                return;
            }

            // NumberStyles.Integer accepts surrounding white space and a leading sign, but not
            // group separators, so "1,000" is reported as not a valid number.
            if (!int.TryParse(text, NumberStyles.Integer, NumberFormatInfo.CurrentInfo, out value))
            {
                errorMessage = Lang.ValidationError_NotValidNumber;
            }
            else if (_minValue.HasValue && value < _minValue.Value)
            {
                // Both limits are inclusive: with a minimum of 10, the input 10 passes and 9
                // fails.
                errorMessage = string.Format(Lang.ValidationError_GreaterThan, FormatValue(_minValue.Value));
            }
            else if (_maxValue.HasValue && value > _maxValue.Value)
            {
                errorMessage = string.Format(Lang.ValidationError_LesserThan, FormatValue(_maxValue.Value));
            }
        }
    }
}
