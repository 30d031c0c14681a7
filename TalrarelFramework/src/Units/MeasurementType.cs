using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talrarel.Framework.Units
{
    /// <summary>
    /// One kind of quantity: its base unit, in which the program holds values, and the units it
    /// can be shown in.
    /// </summary>
    public abstract class MeasurementType
    {
        private readonly List<IUnitOfMeasurement> _units = new List<IUnitOfMeasurement>();

        protected MeasurementType()
        {
            Units = _units.AsReadOnly();
        }

        public IUnitOfMeasurement BaseUnit { get; protected set; }

        /// <summary>
        /// Every unit of this kind, the base unit first.
        /// </summary>
        public ReadOnlyCollection<IUnitOfMeasurement> Units { get; }

        /// <param name="size">One of the unit in base units.</param>
        /// <param name="offset">The value of the unit at zero base units.</param>
        protected IUnitOfMeasurement AddUnit(string abbreviation, string unitName, double size, double offset = 0.0)
        {
            var unit = new UnitOfMeasurement(abbreviation, unitName, size, offset);
            _units.Add(unit);
            return unit;
        }
    }
}
