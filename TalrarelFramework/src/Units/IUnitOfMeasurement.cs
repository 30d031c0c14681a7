namespace Talrarel.Framework.Units
{
    /// <summary>
    /// A unit of one kind of quantity, with its conversions to and from the base unit of that
    /// kind (BaseUnits, the *MeasurementType classes).
    /// </summary>
    public interface IUnitOfMeasurement
    {
        /// <summary>
        /// The short name shown beside values.
        /// </summary>
        string Abbreviation { get; }

        /// <summary>
        /// The unit name that the data-file library converts recorded values to, as in "m3/s".
        /// </summary>
        string ConversionString { get; }

        /// <summary>
        /// The unit name that the instrument's structures and samples take for their values.
        /// </summary>
        string IqUnitName { get; }

        double ConvertFromBaseUnit(double value);

        double ConvertToBaseUnit(double value);
    }
}
