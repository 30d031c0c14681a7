/*
 * Parses and checks date text against optional inclusive limits. DateTime.MinValue serves as the
 * empty value both at the start and whenever the box is blank.
 */
namespace Talrarel.UI.Utilities.Validation
{
    using System;
    using System.Globalization;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// A required date and time in the current culture's format, optionally within limits.
    /// DateTime.MinValue stands for no value and shows as an empty box.
    /// </summary>
    public class ValidatedDateTime : ValidatedValueBase<DateTime>
    {
        private readonly DateTime? _minValue;
        private readonly DateTime? _maxValue;

        public ValidatedDateTime(DateTime? minValue = null, DateTime? maxValue = null, EventHandler<ValidatedValueChangedEventArgs> valueChanged = null)
            : base(DateTime.MinValue, valueChanged)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        protected override string FormatValue(DateTime value)
        {
            // MinValue formats as empty, so a new or cleared value shows a blank box rather than a
            // year-one date.
            return value == DateTime.MinValue ? string.Empty : value.ToString(DateTimeFormatInfo.CurrentInfo);
        }

        protected override void ValidateText(string text, out DateTime value, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                value = DateTime.MinValue;
                errorMessage = Lang.ValidationError_ValueRequired;
                return;
            }

            // When the parse fails, TryParse sets value to DateTime.MinValue, the same as for
            // blank text; only the error message differs.
            if (!DateTime.TryParse(text, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.None, out value))
            {
                errorMessage = Lang.ValidationError_NotValidDateTime;
            }
            else if (_minValue.HasValue && value < _minValue.Value)
            {
                // Limits are inclusive: a value equal to a limit passes, since only strictly
                // earlier or later values fail. A null error message means the text was valid.
                errorMessage = string.Format(Lang.ValidationError_GreaterThan, FormatValue(_minValue.Value));
            }
            else if (_maxValue.HasValue && value > _maxValue.Value)
            {
                errorMessage = string.Format(Lang.ValidationError_LesserThan, FormatValue(_maxValue.Value));
            }
        }
    }
}
