/*
 * Holds a double that is edited as text and checked for presence, number format and an optional
 * range, with NaN standing for no value. ValidateText turns text into a value plus an error
 * message, and FormatValue turns a value back into text using the given format and the current
 * culture. The base class is started with NaN and the optional change handler.
 */
namespace Talrarel.UI.Utilities.Validation
{
    using System;
    using System.Globalization;

    public class ValidatedDouble : ValidatedValueBase<double>
    {
        /// <summary>
        /// Numeric format string used for display; the parameterless constructor passes "R".
        /// </summary>
        private readonly string _stringFormat;
        private readonly bool _isRequired;
        private readonly double? _minValue;
        private readonly double? _maxValue;

        public ValidatedDouble()
            : this("R", true)
        {
        }

        public ValidatedDouble(
            string stringFormat,
            bool isRequired)
            : this(stringFormat, isRequired, null, null)
        {
        }

        public ValidatedDouble(
            string stringFormat,
            bool isRequired,
            double? minValue,
            double? maxValue)
            : this(stringFormat, isRequired, minValue, maxValue, null)
        {
        }

        public ValidatedDouble(
            string stringFormat,
            bool isRequired,
            EventHandler<ValidatedValueChangedEventArgs> valueChangedEventHandler)
            : this(stringFormat, isRequired, double.NaN, double.NaN, valueChangedEventHandler)
        {
        }

        public ValidatedDouble(
            string stringFormat,
            bool isRequired,
            double? minValue,
            double? maxValue,
            EventHandler<ValidatedValueChangedEventArgs> valueChangedEventHandler)
            : base(double.NaN, valueChangedEventHandler)
        {
            _stringFormat = stringFormat;
            _isRequired = isRequired;
            _minValue = minValue;
            _maxValue = maxValue;
        }

        protected override string FormatValue(double value)
        {
            // NaN becomes empty text, so a value that was never set shows as a blank box and reads
            // back as NaN.
            return double.IsNaN(value) ? string.Empty : value.ToString(_stringFormat, NumberFormatInfo.CurrentInfo);
        }

        protected override void ValidateText(string text, out double value, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrEmpty(text))
            {
                if (_isRequired)
                {
                    errorMessage = Talrarel.Globals.Localization.Lang.ValidationError_ValueRequired;
                }

                value = double.NaN;
                return;
            }

            // On a parse failure only the message marks the error; value is left as TryParse set
            // it.
            if (!double.TryParse(text, NumberStyles.Float, NumberFormatInfo.CurrentInfo, out value))
            {
                errorMessage = Talrarel.Globals.Localization.Lang.ValidationError_NotValidNumber;
                return;
            }

            if (!double.IsNaN(value))
            {
                // Rounds the value to what the format can show, so the stored value matches the
                // text. For example, with "F2" the value 3.456 becomes "3.46" and then 3.46, and
                // the range checks below use 3.46.
                value = double.Parse(FormatValue(value), NumberStyles.Float, NumberFormatInfo.CurrentInfo);
            }

            // The lower bound is checked first, so at most one message is set, and a value equal
            // to a bound passes.
            if (_minValue.HasValue && (value < _minValue.GetValueOrDefault()) && _minValue.HasValue)
            {
                errorMessage = string.Format(Talrarel.Globals.Localization.Lang.ValidationError_GreaterThan, FormatValue(_minValue.Value));
            }
            else if (_maxValue.HasValue && (value > _maxValue.GetValueOrDefault()) && _maxValue.HasValue)
            {
                errorMessage = string.Format(Talrarel.Globals.Localization.Lang.ValidationError_LesserThan, FormatValue(_maxValue.Value));
            }
        }
    }
}
