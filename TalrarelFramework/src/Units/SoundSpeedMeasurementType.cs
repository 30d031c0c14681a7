using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Speeds of sound in water; the base unit is the meter per second.
    /// </summary>
    public sealed class SoundSpeedMeasurementType : MeasurementType
    {
        private SoundSpeedMeasurementType()
        {
            MetersPerSecondUnit = AddUnit(Lang.Units_Velocity_MetersPerSecond_Abbreviation, "m/s", 1.0);
            AddUnit(Lang.Units_Velocity_FeetPerSecond_Abbreviation, "ft/s", 0.3048);
            BaseUnit = MetersPerSecondUnit;
        }

        public static SoundSpeedMeasurementType Instance { get; } = new SoundSpeedMeasurementType();

        public IUnitOfMeasurement MetersPerSecondUnit { get; }
    }
}
