/*
 * Registers the area units once in a private constructor and exposes that single object through
 * Instance. Each factor is square meters per unit, so 10 ft2 is 10 × 0.09290304 = 0.929 m2.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Cross-section areas; the base unit is the square meter.
    /// </summary>
    public sealed class AreaMeasurementType : MeasurementType
    {
        private AreaMeasurementType()
        {
            SquareMeterUnit = AddUnit(Lang.Units_Area_SquareMeter_Abbreviation, "m2", 1.0);
            AddUnit(Lang.Units_Area_SquareFoot_Abbreviation, "ft2", 0.09290304);
            BaseUnit = SquareMeterUnit;
        }

        public static AreaMeasurementType Instance { get; } = new AreaMeasurementType();

        public IUnitOfMeasurement SquareMeterUnit { get; }
    }
}
