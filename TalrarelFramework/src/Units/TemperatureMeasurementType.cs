/*
 * Creates the single temperature measurement type with Celsius as base; unlike the other types,
 * Fahrenheit and Kelvin pass an offset as well as a factor. Read as base = (value − offset) ×
 * factor, 212 F gives (212 − 32) × 5/9 = 100 C and 273.15 K gives 0 C.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Water temperatures; the base unit is the degree Celsius.
    /// </summary>
    public sealed class TemperatureMeasurementType : MeasurementType
    {
        private TemperatureMeasurementType()
        {
            CelsiusUnit = AddUnit(Lang.Units_Temperature_Celsius_Abbreviation, "C", 1.0);
            AddUnit(Lang.Units_Temperature_Fahrenheit_Abbreviation, "F", 5.0 / 9.0, 32.0);
            AddUnit(Lang.Units_Temperature_Kelvin_Abbreviation, "K", 1.0, 273.15);
            BaseUnit = CelsiusUnit;
        }

        public static TemperatureMeasurementType Instance { get; } = new TemperatureMeasurementType();

        public IUnitOfMeasurement CelsiusUnit { get; }
    }
}
