// Replacement for Components3's YdfSample: one sample (row) of a data-file table, with its
// fields (each an array addressed by sub-index) and its named sub-samples ("UswFlow",
// "PrfHeader-0", "BeamCheckHdr-1", "VB", "Noise", ...). The kind and unit of every field are kept
// by the table (see YdfTable), per sub-sample path; the on-disk form is described in
// YdfDataSession.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Components3
{
    /// <summary>
    /// One sample of a table, or a sub-sample of a sample.
    /// </summary>
    public class YdfSample
    {
        private readonly Dictionary<string, List<object>> _values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        private readonly YdfSubSampleCollection _subSamples = new YdfSubSampleCollection();

        internal YdfSample(YdfSchema schema, string path)
        {
            Schema = schema;
            Path = path;
        }

        /// <summary>
        /// Field kinds and units of the owning table.
        /// </summary>
        internal YdfSchema Schema { get; private set; }

        /// <summary>
        /// "" for a sample, "UswFlow" (or "A.B" when nested) for a sub-sample.
        /// </summary>
        internal string Path { get; private set; }

        /// <summary>
        /// The sub-samples by name; null for a name that the sample does not hold.
        /// </summary>
        public YdfSubSampleCollection SubSamples
        {
            get { return _subSamples; }
        }

        /// <summary>
        /// Reads element <paramref name="subIndex"/> of a field, converted to
        /// <paramref name="unit"/> ("" = as stored) and returned as the kind of
        /// <paramref name="readMode"/> (a type code, see YdfValues; 0 = as stored). A field the
        /// table does not know gives null; an element without a value (a bad value) gives DBNull.
        /// </summary>
        public object ReadFieldEx(string name, uint subIndex, string unit, byte readMode = 0)
        {
            YdfFieldDef def = Schema.Find(Path, name);
            if (def == null)
            {
                return null;
            }
            object value = GetRaw(name, subIndex);
            if (value is DBNull)
            {
                return value;
            }
            value = YdfValues.ConvertUnit(value, def.Unit, unit);
            return YdfValues.ToKind(value, YdfValues.KindOfCode(readMode, def.Kind));
        }

        /// <summary>
        /// Writes element <paramref name="subIndex"/> of a field; null writes a bad value. For a
        /// field the table knows, the value is converted from <paramref name="unit"/> to the
        /// field's unit and kind; a new field takes the kind of the value and
        /// <paramref name="unit"/>.
        /// </summary>
        public void WriteField(string name, uint subIndex, string unit, object value)
        {
            if (value is DBNull)
            {
                value = null;
            }
            YdfFieldDef def = Schema.Find(Path, name);
            if (def == null)
            {
                def = Schema.Declare(Path, name, value == null ? YdfValueKind.F64 : YdfValues.KindOfValue(value), value == null ? "" : unit ?? "");
            }
            object stored = DBNull.Value;
            if (value != null)
            {
                if (YdfValues.IsNumeric(def.Kind) && !(value is string) && YdfUnits.NeedsConversion(unit, def.Unit))
                {
                    value = YdfUnits.Convert(Convert.ToDouble(YdfValues.ToKind(value, YdfValueKind.F64)), unit, def.Unit);
                }
                stored = YdfValues.ToKind(value, def.Kind);
            }
            SetRaw(name, subIndex, stored);
            def.Grow(subIndex + 1);
        }

        /// <summary>
        /// Adds a sub-sample (or returns the one of that name).
        /// </summary>
        public YdfSample AddSubSample(string name)
        {
            YdfSample sub = _subSamples[name];
            if (sub == null)
            {
                sub = new YdfSample(Schema, Path.Length == 0 ? name : Path + "." + name);
                _subSamples.Add(name, sub);
            }
            return sub;
        }

        /// <summary>
        /// The sub-sample at a dotted path below this sample ("" = this sample), or null.
        /// </summary>
        internal YdfSample Navigate(string path)
        {
            YdfSample sample = this;
            if (path.Length > 0)
            {
                foreach (string name in path.Split('.'))
                {
                    sample = sample.SubSamples[name];
                    if (sample == null)
                    {
                        return null;
                    }
                }
            }
            return sample;
        }

        /// <summary>
        /// The stored element (in the field's kind and unit), or DBNull.
        /// </summary>
        internal object GetRaw(string name, uint subIndex)
        {
            List<object> list;
            if (!_values.TryGetValue(name, out list) || subIndex >= list.Count || list[(int)subIndex] == null)
            {
                return DBNull.Value;
            }
            return list[(int)subIndex];
        }

        /// <summary>
        /// Stores an element already in the field's kind and unit.
        /// </summary>
        internal void SetRaw(string name, uint subIndex, object value)
        {
            List<object> list;
            if (!_values.TryGetValue(name, out list))
            {
                list = new List<object>();
                _values.Add(name, list);
            }
            while (list.Count <= subIndex)
            {
                list.Add(DBNull.Value);
            }
            list[(int)subIndex] = value;
        }

        /// <summary>
        /// Field names and elements held, in the order first written.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, List<object>>> Values
        {
            get { return _values; }
        }
    }

    /// <summary>
    /// Named sub-samples of a <see cref="YdfSample"/>; names match without regard to case.
    /// </summary>
    public class YdfSubSampleCollection : IEnumerable<KeyValuePair<string, YdfSample>>
    {
        private readonly List<KeyValuePair<string, YdfSample>> _items = new List<KeyValuePair<string, YdfSample>>();

        /// <summary>
        /// The sub-sample of that name, or null.
        /// </summary>
        public YdfSample this[string name]
        {
            get
            {
                foreach (var item in _items)
                {
                    if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Value;
                    }
                }
                return null;
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        internal void Add(string name, YdfSample sample)
        {
            _items.Add(new KeyValuePair<string, YdfSample>(name, sample));
        }

        public IEnumerator<KeyValuePair<string, YdfSample>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
