namespace Talrarel.Framework.Units
{
    /// <summary>
    /// The units in which the program holds values and asks the instrument and the data files for
    /// them.
    /// </summary>
    public static class BaseUnits
    {
        public static IUnitOfMeasurement Length
        {
            get { return LengthMeasurementType.Instance.BaseUnit; }
        }

        public static IUnitOfMeasurement Velocity
        {
            get { return VelocityMeasurementType.Instance.BaseUnit; }
        }

        public static IUnitOfMeasurement Flow
        {
            get { return FlowMeasurementType.Instance.BaseUnit; }
        }

        public static IUnitOfMeasurement Volume
        {
            get { return VolumeMeasurementType.Instance.BaseUnit; }
        }

        /// <summary>
        /// Seconds.
        /// </summary>
        public static IUnitOfMeasurement Time { get; } = new UnitOfMeasurement("s", "s", 1.0);

        /// <summary>
        /// Parts per thousand.
        /// </summary>
        public static IUnitOfMeasurement Salinity { get; } = new UnitOfMeasurement("ppt", "ppt", 1.0);
    }
}
