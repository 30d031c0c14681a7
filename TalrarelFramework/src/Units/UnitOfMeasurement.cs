namespace Talrarel.Framework.Units
{
    /// <summary>
    /// A unit that is a fixed multiple of the base unit, shifted by an offset for temperatures:
    /// value = base value / size + offset.
    /// </summary>
    internal sealed class UnitOfMeasurement : IUnitOfMeasurement
    {
        private readonly double _size;
        private readonly double _offset;

        /// <param name="abbreviation">The short name shown beside values.</param>
        /// <param name="unitName">The unit name that the data-file library and the instrument use.</param>
        /// <param name="size">One of this unit in base units.</param>
        /// <param name="offset">The value of this unit at zero base units.</param>
        public UnitOfMeasurement(string abbreviation, string unitName, double size, double offset = 0.0)
        {
            Abbreviation = abbreviation;
            IqUnitName = unitName;
            _size = size;
            _offset = offset;
        }

        public string Abbreviation { get; }

        public string ConversionString
        {
            get { return IqUnitName; }
        }

        public string IqUnitName { get; }

        public double ConvertFromBaseUnit(double value)
        {
            return value / _size + _offset;
        }

        public double ConvertToBaseUnit(double value)
        {
            return (value - _offset) * _size;
        }
    }
}
