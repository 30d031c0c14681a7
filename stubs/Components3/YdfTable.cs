// Replacement for Components3's YdfTable (a table of samples in a data file, with per-sample
// burst tables such as the profile cells "Profile-0" or "BeamCheck-1", loaded on demand), and
// for the accessor pair GetAccessor/GetArray with FastArray. The on-disk form is described in
// YdfDataSession.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Components3
{
    /// <summary>
    /// Kind and unit of one field of a table (per sub-sample path).
    /// </summary>
    internal sealed class YdfFieldDef
    {
        public string Path;
        public string Name;
        public YdfValueKind Kind;
        public string Unit;

        /// <summary>
        /// Number of elements (largest sub-index written plus one).
        /// </summary>
        public uint Count;

        public void Grow(uint count)
        {
            if (count > Count)
            {
                Count = count;
            }
        }
    }

    /// <summary>
    /// The fields of a table.
    /// </summary>
    internal sealed class YdfSchema
    {
        private readonly List<YdfFieldDef> _fields = new List<YdfFieldDef>();

        public IEnumerable<YdfFieldDef> Fields
        {
            get { return _fields; }
        }

        public YdfFieldDef Find(string path, string name)
        {
            return _fields.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        public YdfFieldDef Declare(string path, string name, YdfValueKind kind, string unit)
        {
            YdfFieldDef def = Find(path, name);
            if (def == null)
            {
                def = new YdfFieldDef { Path = path, Name = name, Kind = kind, Unit = unit ?? "" };
                _fields.Add(def);
            }
            return def;
        }
    }

    /// <summary>
    /// A table of samples.
    /// </summary>
    public class YdfTable
    {
        private List<YdfSample> _samples = new List<YdfSample>();
        private List<string> _rawRows;
        private readonly YdfSampleCollection _sampleCollection;
        private readonly YdfBurstTableCollection _burstTables = new YdfBurstTableCollection();

        public YdfTable(string name)
        {
            Name = name ?? "";
            Schema = new YdfSchema();
            _sampleCollection = new YdfSampleCollection(this);
        }

        public string Name { get; private set; }

        internal YdfSchema Schema { get; private set; }

        /// <summary>
        /// Number of samples (for a burst table: cells), also while not loaded.
        /// </summary>
        public uint SampleCount
        {
            get { return (uint)(_samples != null ? _samples.Count : _rawRows.Count); }
        }

        /// <summary>
        /// The samples by index.
        /// </summary>
        public YdfSampleCollection Samples
        {
            get { return _sampleCollection; }
        }

        public YdfSample get_Samples(uint index)
        {
            return _sampleCollection[index];
        }

        /// <summary>
        /// Burst tables of this table's samples by name ("Profile-0", "VbProfile", ...); null for
        /// a name the table does not hold.
        /// </summary>
        public YdfBurstTableCollection BurstTables
        {
            get { return _burstTables; }
        }

        /// <summary>
        /// Whether the rows are in memory. A burst table read from a file stays on its text until
        /// <see cref="Load"/> (or the first read) parses it.
        /// </summary>
        public bool Loaded
        {
            get { return _samples != null; }
        }

        public void Load()
        {
            if (_samples != null)
            {
                return;
            }
            var samples = new List<YdfSample>(_rawRows.Count);
            foreach (string row in _rawRows)
            {
                samples.Add(YdfTextFormat.ParseRow(this, row));
            }
            _samples = samples;
        }

        /// <summary>
        /// Releases the rows of a table that came from a file's text; a table built in memory
        /// keeps its rows.
        /// </summary>
        public void Unload()
        {
            if (_rawRows != null)
            {
                _samples = null;
            }
        }

        /// <summary>
        /// Column of one element of a field, or null when the table has no such field.
        /// </summary>
        public YdfColumn GetColumn(string fieldName, int subIndex = 0)
        {
            YdfFieldDef def = FindField(fieldName);
            return def == null ? null : new YdfColumn(this, def, (uint)subIndex);
        }

        /// <summary>
        /// Accessor for bulk reads of a field (of a sample, or of a sub-sample as
        /// "UswFlow.NumberGoodCells") through <see cref="GetArray"/>: element
        /// <paramref name="subIndex"/>, or all elements for -1, converted to
        /// <paramref name="unit"/> and to the kind of type code <paramref name="type"/>. Null
        /// when the table has no such field.
        /// </summary>
        public YdfFastAccessor GetAccessor(string fieldName, int subIndex, string unit, byte type)
        {
            YdfFieldDef def = FindField(fieldName);
            return def == null ? null : new YdfFastAccessor(def, subIndex, unit, type);
        }

        /// <summary>
        /// Reads <paramref name="count"/> samples from <paramref name="start"/> into
        /// <paramref name="target"/> (initialised for at least that many rows); false when the
        /// range is beyond the table or the target.
        /// </summary>
        public bool GetArray(YdfFastAccessor accessor, uint start, uint count, FastArray target)
        {
            if (accessor == null || target == null || (ulong)start + count > SampleCount || count > target.Rows)
            {
                return false;
            }
            for (uint i = 0; i < count; i++)
            {
                YdfSample sample = _sampleCollection[start + i].Navigate(accessor.Field.Path);
                for (uint j = 0; j < Math.Max(target.Columns, 1); j++)
                {
                    uint element = accessor.SubIndex < 0 ? j : (uint)accessor.SubIndex;
                    object value = sample == null ? null : sample.ReadFieldEx(accessor.Field.Name, element, accessor.Unit, accessor.Type);
                    target.SetValue(i, j, value == null || value is DBNull || value.Equals(accessor.TargetBadValue) ? null : value);
                }
            }
            return true;
        }

        /// <summary>
        /// A field of the samples by name, or of a sub-sample by dotted path and name.
        /// </summary>
        private YdfFieldDef FindField(string fieldName)
        {
            YdfFieldDef def = Schema.Find("", fieldName);
            int dot = fieldName.LastIndexOf('.');
            if (def == null && dot > 0)
            {
                def = Schema.Find(fieldName.Substring(0, dot), fieldName.Substring(dot + 1));
            }
            return def;
        }

        /// <summary>
        /// Adds a sample at the end of the table.
        /// </summary>
        public YdfSample AddSample()
        {
            Load();
            var sample = new YdfSample(Schema, "");
            _samples.Add(sample);
            return sample;
        }

        /// <summary>
        /// The burst table <paramref name="burstTableName"/> of sample
        /// <paramref name="sampleIndex"/>, added empty if it is not there yet; its rows are added
        /// with <see cref="AddSample"/>.
        /// </summary>
        public YdfTable AddBurst(string burstTableName, int sampleIndex)
        {
            return _burstTables.GetOrAdd(burstTableName).GetOrAddBurst(sampleIndex);
        }

        internal List<YdfSample> LoadedSamples
        {
            get
            {
                Load();
                return _samples;
            }
        }

        internal void ShareSchema(YdfSchema schema)
        {
            Schema = schema;
        }

        /// <summary>
        /// Keeps the rows as text until the table is loaded.
        /// </summary>
        internal void SetRawRows(List<string> rows)
        {
            _rawRows = rows;
            _samples = null;
        }
    }

    /// <summary>
    /// Samples of a <see cref="YdfTable"/> by index.
    /// </summary>
    public class YdfSampleCollection : IEnumerable<YdfSample>
    {
        private readonly YdfTable _table;

        internal YdfSampleCollection(YdfTable table)
        {
            _table = table;
        }

        public YdfSample this[int index]
        {
            get { return _table.LoadedSamples[index]; }
        }

        public YdfSample this[uint index]
        {
            get { return _table.LoadedSamples[checked((int)index)]; }
        }

        public int Count
        {
            get { return (int)_table.SampleCount; }
        }

        public IEnumerator<YdfSample> GetEnumerator()
        {
            return _table.LoadedSamples.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The burst tables of one name in a table: one per sample that has one.
    /// </summary>
    public class YdfBurstTable
    {
        private readonly Dictionary<int, YdfTable> _bursts = new Dictionary<int, YdfTable>();
        private readonly YdfBurstCollection _burstCollection;

        internal YdfBurstTable(string name)
        {
            Name = name;
            Schema = new YdfSchema();
            _burstCollection = new YdfBurstCollection(this);
        }

        public string Name { get; private set; }

        /// <summary>
        /// Field kinds and units shared by all bursts of this name.
        /// </summary>
        internal YdfSchema Schema { get; private set; }

        /// <summary>
        /// The burst of each sample by sample index; a sample without one gives an empty table.
        /// </summary>
        public YdfBurstCollection Bursts
        {
            get { return _burstCollection; }
        }

        /// <summary>
        /// Indices of the samples that have a burst of this name.
        /// </summary>
        public IEnumerable<int> SampleIndices
        {
            get { return _bursts.Keys.OrderBy(k => k); }
        }

        internal YdfTable GetBurst(int sampleIndex)
        {
            YdfTable table;
            return _bursts.TryGetValue(sampleIndex, out table) ? table : CreateTable();
        }

        internal YdfTable GetOrAddBurst(int sampleIndex)
        {
            YdfTable table;
            if (!_bursts.TryGetValue(sampleIndex, out table))
            {
                table = CreateTable();
                _bursts.Add(sampleIndex, table);
            }
            return table;
        }

        private YdfTable CreateTable()
        {
            var table = new YdfTable(Name);
            table.ShareSchema(Schema);
            return table;
        }
    }

    /// <summary>
    /// Bursts of a <see cref="YdfBurstTable"/> by sample index.
    /// </summary>
    public class YdfBurstCollection
    {
        private readonly YdfBurstTable _owner;

        internal YdfBurstCollection(YdfBurstTable owner)
        {
            _owner = owner;
        }

        public YdfTable this[int sampleIndex]
        {
            get { return _owner.GetBurst(sampleIndex); }
        }

        public YdfTable this[uint sampleIndex]
        {
            get { return _owner.GetBurst(checked((int)sampleIndex)); }
        }
    }

    /// <summary>
    /// Burst tables of a <see cref="YdfTable"/> by name; names match without regard to case.
    /// </summary>
    public class YdfBurstTableCollection : IEnumerable<YdfBurstTable>
    {
        private readonly List<YdfBurstTable> _items = new List<YdfBurstTable>();

        public YdfBurstTable this[string name]
        {
            get { return _items.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        internal YdfBurstTable GetOrAdd(string name)
        {
            YdfBurstTable burst = this[name];
            if (burst == null)
            {
                burst = new YdfBurstTable(name);
                _items.Add(burst);
            }
            return burst;
        }

        public IEnumerator<YdfBurstTable> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A field prepared for bulk reads (see <see cref="YdfTable.GetAccessor"/>).
    /// </summary>
    public class YdfFastAccessor
    {
        internal YdfFastAccessor(YdfFieldDef field, int subIndex, string unit, byte type)
        {
            Field = field;
            SubIndex = subIndex;
            Unit = unit ?? "";
            Type = type;
            YdfValueKind kind = YdfValues.KindOfCode(type, field.Kind);
            TargetBadValue = kind == YdfValueKind.Time ? DateTime.MinValue
                : kind == YdfValueKind.F32 || kind == YdfValueKind.F64 ? double.NaN
                : kind == YdfValueKind.Str ? (object)"" : 32639;
            if (YdfValues.IsNumeric(kind))
            {
                TargetBadValue = YdfValues.ToKind(TargetBadValue, kind);
            }
        }

        internal YdfFieldDef Field { get; private set; }

        internal int SubIndex { get; private set; }

        internal string Unit { get; private set; }

        internal byte Type { get; private set; }

        /// <summary>
        /// The bad-value marker in the requested kind: NaN for floating point, 32639 for
        /// integers, DateTime.MinValue for times.
        /// </summary>
        public object TargetBadValue { get; private set; }
    }

    /// <summary>
    /// Target of <see cref="YdfTable.GetArray"/>: rows (samples) by columns (elements) of one
    /// kind, with bad entries marked.
    /// </summary>
    public class FastArray
    {
        private object[,] _values = new object[0, 0];

        internal uint Rows { get; private set; }

        internal uint Columns { get; private set; }

        private YdfValueKind _kind = YdfValueKind.F64;

        /// <summary>
        /// The bad value given to <see cref="Init"/>.
        /// </summary>
        public object BadValue { get; private set; }

        /// <summary>
        /// Sizes the array: <paramref name="elementCount"/> 0 means one element per row, returned
        /// as a one-dimensional array by <see cref="ToSafeArray"/>.
        /// </summary>
        public void Init(uint sampleCount, uint elementCount, int flags, byte elementType, object badValue)
        {
            Rows = sampleCount;
            Columns = elementCount;
            _kind = YdfValues.KindOfCode(elementType, YdfValueKind.F64);
            BadValue = badValue;
            _values = new object[sampleCount, Math.Max(elementCount, 1)];
        }

        internal void SetValue(uint row, uint column, object value)
        {
            _values[row, column] = value;
        }

        /// <summary>
        /// The values as T[rows] (no element count) or T[rows, elements], T being the element
        /// kind's type; bad entries hold <paramref name="badValue"/>.
        /// </summary>
        public object ToSafeArray(object badValue)
        {
            Type type = YdfValues.ToKind(YdfValues.IsNumeric(_kind) ? (object)0 : _kind == YdfValueKind.Time ? (object)DateTime.MinValue : "", _kind).GetType();
            object bad = badValue == null ? null : YdfValues.ToKind(badValue, _kind);
            int rows = _values.GetLength(0);
            int columns = _values.GetLength(1);
            Array result = Columns == 0 ? Array.CreateInstance(type, rows) : Array.CreateInstance(type, rows, columns);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    object value = _values[i, j] ?? bad;
                    if (Columns == 0)
                    {
                        result.SetValue(value, i);
                    }
                    else
                    {
                        result.SetValue(value, i, j);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// The creatable name of <see cref="FastArray"/>.
    /// </summary>
    public class FastArrayClass : FastArray
    {
    }
}
