// Replacement for Components3's YdfColumn: one element of one field of a table, read down the
// samples, and for DoubleArray, the target of YdfColumn.ReadDoubleArray.
using System;
using System.Globalization;

namespace Components3
{
    /// <summary>
    /// One element (sub-index) of a field across the samples of a table.
    /// </summary>
    public class YdfColumn
    {
        private readonly YdfTable _table;
        private readonly YdfFieldDef _field;
        private readonly uint _subIndex;

        internal YdfColumn(YdfTable table, YdfFieldDef field, uint subIndex)
        {
            _table = table;
            _field = field;
            _subIndex = subIndex;
        }

        /// <summary>
        /// Number of samples of the table.
        /// </summary>
        public uint Count
        {
            get { return _table.SampleCount; }
        }

        /// <summary>
        /// The value of one sample as stored (a DateTime for a time field); DBNull for a bad value.
        /// </summary>
        public object this[uint index]
        {
            get { return Read(index); }
        }

        /// <summary>
        /// <paramref name="count"/> values from <paramref name="start"/> as a boxed double[],
        /// converted to <paramref name="unit"/>; bad values are NaN and times are microseconds
        /// since 2000-01-01.
        /// </summary>
        public object ReadSafeArray(uint start, uint count, string unit = "")
        {
            if ((ulong)start + count > Count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            var values = new double[count];
            for (uint i = 0; i < count; i++)
            {
                values[i] = ReadDouble(start + i, unit);
            }
            return values;
        }

        /// <summary>
        /// Reads like <see cref="ReadSafeArray"/> into <paramref name="target"/>, sized to
        /// <paramref name="count"/>; false when the range is beyond the table.
        /// </summary>
        public bool ReadDoubleArray(uint start, uint count, string unit, DoubleArray target)
        {
            if (target == null || (ulong)start + count > Count)
            {
                return false;
            }
            target.Size = count;
            for (uint i = 0; i < count; i++)
            {
                target[i] = ReadDouble(start + i, unit);
            }
            return true;
        }

        private object Read(uint index)
        {
            YdfSample sample = _table.Samples[index].Navigate(_field.Path);
            return sample == null ? DBNull.Value : sample.GetRaw(_field.Name, _subIndex);
        }

        private double ReadDouble(uint index, string unit)
        {
            object value = Read(index);
            if (value is DBNull || value is string)
            {
                return double.NaN;
            }
            if (value is DateTime)
            {
                return ((DateTime)value - YdfValues.TimeBase).Ticks / 10.0;
            }
            return Convert.ToDouble(YdfValues.ConvertUnit(value, _field.Unit, unit), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A resizable array of doubles.
    /// </summary>
    public class DoubleArray
    {
        private double[] _values = new double[0];

        /// <summary>
        /// Number of elements; setting it keeps the elements that still fit.
        /// </summary>
        public uint Size
        {
            get { return (uint)_values.Length; }
            set { Array.Resize(ref _values, checked((int)value)); }
        }

        public double this[uint index]
        {
            get { return _values[index]; }
            set { _values[index] = value; }
        }
    }
}
