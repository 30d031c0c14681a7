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
            LiterUnit = AddUnit(Lang.Units_Volume_Liter_Abbreviation, "L", 0.001);
            MegaliterUnit = AddUnit(Lang.Units_Volume_Megaliter_Abbreviation, "ML", 1000.0);
            AcreFootUnit = AddUnit(Lang.Units_Volume_AcreFoot_Abbreviation, "acre-ft", 1233.48183754752);
            CubicFootUnit = AddUnit(Lang.Units_Volume_CubicFoot_Abbreviation, "ft3", 0.028316846592);
            UsGallonUnit = AddUnit(Lang.Units_Volume_UsGallon_Abbreviation, "gal", 0.003785411784);
            UkGallonUnit = AddUnit(Lang.Units_Volume_UkGallon_Abbreviation, "UKgal", 0.00454609);
            MillionUsGallonUnit = AddUnit(Lang.Units_Volume_MillionUsGallon_Abbreviation, "Mgal", 3785.411784);
            MillionUkGallonUnit = AddUnit(Lang.Units_Volume_MillionUkGallon_Abbreviation, "UKMgal", 4546.09);
            BaseUnit = CubicMeterUnit;
        }

        public static VolumeMeasurementType Instance { get; } = new VolumeMeasurementType();

        public IUnitOfMeasurement CubicMeterUnit { get; }
        public IUnitOfMeasurement LiterUnit { get; }
        public IUnitOfMeasurement MegaliterUnit { get; }
        public IUnitOfMeasurement AcreFootUnit { get; }
        public IUnitOfMeasurement CubicFootUnit { get; }
        public IUnitOfMeasurement UsGallonUnit { get; }
        public IUnitOfMeasurement UkGallonUnit { get; }
        public IUnitOfMeasurement MillionUsGallonUnit { get; }
        public IUnitOfMeasurement MillionUkGallonUnit { get; }
    }
}
