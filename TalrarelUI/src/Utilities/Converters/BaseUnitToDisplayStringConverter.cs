namespace Talrarel.UI.Utilities.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Talrarel.Framework.Units;

    /// <summary>
    /// Shows a value held in the base unit as text in a display unit, with the unit's number
    /// format. A value without a unit is shown as it is held.
    /// </summary>
    public sealed class BaseUnitToDisplayStringConverter : IValueConverter
    {
        private readonly IUnitOfMeasurement _unit;

        public BaseUnitToDisplayStringConverter(IUnitOfMeasurement unit)
        {
            _unit = unit;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Missing values (null, DBNull, NaN) show as empty cells.
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }

            if (!(value is IConvertible) || value is string || value is DateTime || value is bool)
            {
                return value.ToString();
            }

            var number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (double.IsNaN(number))
            {
                return string.Empty;
            }

            return _unit.ConvertFromBaseUnitOrNoUnit(number).ToString(UiUtilities.GetDisplayStringFormat(_unit), culture);
        }

        /// <summary>
        /// The text is shown only (one-way bindings).
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
