/*
 * Creates the single length measurement type, where each AddUnit call registers a unit with its
 * length in meters and the meter becomes the base once all units are added. The meter, centimeter,
 * millimeter and kilometer are kept in properties. The imperial units are registered but get no
 * property of their own.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Lengths and depths; the base unit is the meter.
    /// </summary>
    public sealed class LengthMeasurementType : MeasurementType
    {
        private LengthMeasurementType()
        {
            MeterUnit = AddUnit(Lang.Units_Length_Meter_Abbreviation, "m", 1.0);
            CentimeterUnit = AddUnit(Lang.Units_Length_Centimeter_Abbreviation, "cm", 0.01);
            MillimeterUnit = AddUnit(Lang.Units_Length_Millimeter_Abbreviation, "mm", 0.001);
            KilometerUnit = AddUnit(Lang.Units_Length_Kilometer_Abbreviation, "km", 1000.0);
            // The imperial factors are exact definitions: 1 ft = 0.3048 m, so 12 in = 12 × 0.0254
            // = 0.3048 m, and 1 mi = 5280 ft = 1609.344 m.
            AddUnit(Lang.Units_Length_Foot_Abbreviation, "ft", 0.3048);
            AddUnit(Lang.Units_Length_Inch_Abbreviation, "in", 0.0254);
            AddUnit(Lang.Units_Length_Yard_Abbreviation, "yd", 0.9144);
            AddUnit(Lang.Units_Length_Fathom_Abbreviation, "fathom", 1.8288);
            AddUnit(Lang.Units_Length_Mile_Abbreviation, "mi", 1609.344);
            BaseUnit = MeterUnit;
        }

        public static LengthMeasurementType Instance { get; } = new LengthMeasurementType();

        public IUnitOfMeasurement MeterUnit { get; }
        public IUnitOfMeasurement CentimeterUnit { get; }
        public IUnitOfMeasurement MillimeterUnit { get; }
        public IUnitOfMeasurement KilometerUnit { get; }
    }
}
