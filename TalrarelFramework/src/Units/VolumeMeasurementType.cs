/*
 * Creates the single volume measurement type, registering each unit with its size in cubic meters,
 * and makes the cubic meter the base last. The flow type uses the same volume constants divided by
 * time, for example 0.003785411784 m3 per US gallon here and per US gallon per minute there.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Volumes; the base unit is the cubic meter.
    /// </summary>
    public sealed class VolumeMeasurementType : MeasurementType
    {
        private VolumeMeasurementType()
        {
            CubicMeterUnit = AddUnit(Lang.Units_Volume_CubicMeter_Abbreviation, "m3", 1.0);
            AddUnit(Lang.Units_Volume_Liter_Abbreviation, "L", 0.001);
            AddUnit(Lang.Units_Volume_Megaliter_Abbreviation, "ML", 1000.0);
            // An acre-foot is 1233.48183754752 m3, so 2 acre-ft is about 2466.96 m3.
            AddUnit(Lang.Units_Volume_AcreFoot_Abbreviation, "acre-ft", 1233.48183754752);
            AddUnit(Lang.Units_Volume_CubicFoot_Abbreviation, "ft3", 0.028316846592);
            AddUnit(Lang.Units_Volume_UsGallon_Abbreviation, "gal", 0.003785411784);
            AddUnit(Lang.Units_Volume_UkGallon_Abbreviation, "UKgal", 0.00454609);
            AddUnit(Lang.Units_Volume_MillionUsGallon_Abbreviation, "Mgal", 3785.411784);
            AddUnit(Lang.Units_Volume_MillionUkGallon_Abbreviation, "UKMgal", 4546.09);
            BaseUnit = CubicMeterUnit;
        }

        public static VolumeMeasurementType Instance { get; } = new VolumeMeasurementType();

        public IUnitOfMeasurement CubicMeterUnit { get; }
    }
}
