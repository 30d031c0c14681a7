/*
 * Builds the single flow measurement type, registering each unit with its number of cubic meters
 * per second, then makes the cubic meter per second the base. The factors are built from volume
 * and time: m3/h is 1/3600, and ML/d is 1000 m3 over 86400 s, about 0.01157.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Flow rates; the base unit is the cubic meter per second.
    /// </summary>
    public sealed class FlowMeasurementType : MeasurementType
    {
        private FlowMeasurementType()
        {
            CubicMetersPerSecondUnit = AddUnit(Lang.Units_Flow_CubicMetersPerSecond_Abbreviation, "m3/s", 1.0);
            AddUnit(Lang.Units_Flow_LitersPerSecond_Abbreviation, "L/s", 0.001);
            AddUnit(Lang.Units_Flow_CubicMetersPerHour_Abbreviation, "m3/h", 1.0 / 3600.0);
            AddUnit(Lang.Units_Flow_MegalitersPerDay_Abbreviation, "ML/d", 1000.0 / 86400.0);
            AddUnit(Lang.Units_Flow_CubicFeetPerSecond_Abbreviation, "cfs", 0.028316846592);
            // Gallon factors are the gallon in cubic meters divided by 60 seconds per minute. The
            // million-gallon-per-day units below divide a million gallons, for example 3785.411784
            // m3, by 86400.
            AddUnit(Lang.Units_Flow_UsGallonsPerMinute_Abbreviation, "gpm", 0.003785411784 / 60.0);
            AddUnit(Lang.Units_Flow_UkGallonsPerMinute_Abbreviation, "UKgpm", 0.00454609 / 60.0);
            AddUnit(Lang.Units_Flow_MillionUsGallonsPerDay_Abbreviation, "MGD", 3785.411784 / 86400.0);
            AddUnit(Lang.Units_Flow_MillionUkGallonsPerDay_Abbreviation, "UKMGD", 4546.09 / 86400.0);
            AddUnit(Lang.Units_Flow_AcreFeetPerDay_Abbreviation, "acre-ft/d", 1233.48183754752 / 86400.0);
            AddUnit(Lang.Units_Flow_AcreFeetPerHour_Abbreviation, "acre-ft/h", 1233.48183754752 / 3600.0);
            BaseUnit = CubicMetersPerSecondUnit;
        }

        public static FlowMeasurementType Instance { get; } = new FlowMeasurementType();

        public IUnitOfMeasurement CubicMetersPerSecondUnit { get; }
    }
}
