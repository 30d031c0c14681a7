/*
 * Creates the single pressure measurement type with the decibar as base, registering each unit
 * with its size in decibars. 1 bar = 10 dbar and 1 Pa = 0.0001 dbar. A meter of water is 0.980665
 * dbar, so one meter of water column reads close to 1 dbar.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// Water pressures; the base unit is the decibar.
    /// </summary>
    public sealed class PressureMeasurementType : MeasurementType
    {
        private PressureMeasurementType()
        {
            DecibarUnit = AddUnit(Lang.Units_Pressure_Decibar_Abbreviation, "dbar", 1.0);
            AddUnit(Lang.Units_Pressure_Bar_Abbreviation, "bar", 10.0);
            AddUnit(Lang.Units_Pressure_PoundForcePerSquareInch_Abbreviation, "psi", 0.6894757293168361);
            AddUnit(Lang.Units_Pressure_Pascal_Abbreviation, "Pa", 0.0001);
            AddUnit(Lang.Units_Pressure_MeterWater_Abbreviation, "mH2O", 0.980665);
            // A foot of water is a meter of water scaled by 0.3048 m per foot.
            AddUnit(Lang.Units_Pressure_FootWater_Abbreviation, "ftH2O", 0.980665 * 0.3048);
            BaseUnit = DecibarUnit;
        }

        public static PressureMeasurementType Instance { get; } = new PressureMeasurementType();

        public IUnitOfMeasurement DecibarUnit { get; }
    }
}
