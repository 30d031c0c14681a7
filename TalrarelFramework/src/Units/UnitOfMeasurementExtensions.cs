namespace Talrarel.Framework.Units
{
    public static class UnitOfMeasurementExtensions
    {
        /// <summary>
        /// Converts a base-unit value to the unit; a value without a unit (null) is returned as it is.
        /// </summary>
        public static double ConvertFromBaseUnitOrNoUnit(this IUnitOfMeasurement unit, double value)
        {
            return unit == null ? value : unit.ConvertFromBaseUnit(value);
        }
    }
}
