/*
 * Creates the single velocity measurement type, registering each unit with its size in meters per
 * second. Here the base unit is set straight from the first AddUnit call, so there is no separate
 * meters-per-second property. Only millimeters per second is kept in a property.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Water velocities; the base unit is the meter per second.
    /// </summary>
    public sealed class VelocityMeasurementType : MeasurementType
    {
        private VelocityMeasurementType()
        {
            BaseUnit = AddUnit(Lang.Units_Velocity_MetersPerSecond_Abbreviation, "m/s", 1.0);
            AddUnit(Lang.Units_Velocity_CentimetersPerSecond_Abbreviation, "cm/s", 0.01);
            MillimetersPerSecondUnit = AddUnit(Lang.Units_Velocity_MillimetersPerSecond_Abbreviation, "mm/s", 0.001);
            // One km/h is 1000 m over 3600 s, about 0.278 m/s.
            AddUnit(Lang.Units_Velocity_KilometersPerHour_Abbreviation, "km/h", 1000.0 / 3600.0);
            AddUnit(Lang.Units_Velocity_FeetPerSecond_Abbreviation, "ft/s", 0.3048);
            AddUnit(Lang.Units_Velocity_InchesPerSecond_Abbreviation, "in/s", 0.0254);
            AddUnit(Lang.Units_Velocity_YardsPerSecond_Abbreviation, "yd/s", 0.9144);
            AddUnit(Lang.Units_Velocity_MilesPerHour_Abbreviation, "mph", 1609.344 / 3600.0);
            AddUnit(Lang.Units_Velocity_Knots_Abbreviation, "kn", 1852.0 / 3600.0);
            // A fortnight is 14 × 86400 = 1209600 s, so one furlong per fortnight is 201.168 m /
            // 1209600 s, about 0.166 mm/s.
            AddUnit(Lang.Units_Velocity_FurlongsPerFortnight_Abbreviation, "furlong/fortnight", 201.168 / 1209600.0);
        }

        public static VelocityMeasurementType Instance { get; } = new VelocityMeasurementType();

        public IUnitOfMeasurement MillimetersPerSecondUnit { get; }
    }
}
