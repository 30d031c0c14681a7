// Replacement for Components3's YtsFixedValue, the instrument maker's typed settings record
// (IQSetup, Setup, Info, iqState, ...). Fields are addressed by dotted paths with indices, e.g.
// "flowSetup.sideLookingCellBegin" or "beamInfo[2].snrScale"; paths are matched without regard
// to case. Each field keeps a kind (see YdfValues), a unit and a value. In a data file or a
// stand-in's folder a record is written as lines of the form
//     <path> <kind> [<unit>] = <value>
// e.g. "flowSetup.sideLookingCellBegin f64 m = 0.25" or "basicSetup.siteName str = Creek".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Components3
{
    /// <summary>
    /// Typed record addressed by dotted paths.
    /// </summary>
    public class YtsFixedValue
    {
        private sealed class Field
        {
            public string Path;
            public YdfValueKind Kind;
            public string Unit;
            public object Value;
        }

        private readonly List<Field> _fields = new List<Field>();
        private readonly Dictionary<string, Field> _byPath = new Dictionary<string, Field>(StringComparer.Ordinal);

        public YtsFixedValue()
            : this("")
        {
        }

        public YtsFixedValue(string name)
        {
            Name = name ?? "";
        }

        /// <summary>
        /// Name of the record (IQSetup, Setup, Info, iqState, ...).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The paths held, in the order they were first set.
        /// </summary>
        public IEnumerable<string> Paths
        {
            get { return _fields.Select(f => f.Path); }
        }

        /// <summary>
        /// Reads a field in its stored kind, converted to <paramref name="unit"/>.
        /// </summary>
        public object Get(string path, string unit)
        {
            return Get(path, unit, 0);
        }

        /// <summary>
        /// Reads a field converted to <paramref name="unit"/> ("" = as stored) and returned as
        /// the kind of <paramref name="type"/> (see YdfValues; 0 = as stored). A path that the
        /// record does not hold, or a field without a value, gives DBNull.
        /// </summary>
        public object Get(string path, string unit, byte type)
        {
            Field f;
            if (!_byPath.TryGetValue(Normalize(path), out f) || f.Value is DBNull)
            {
                return DBNull.Value;
            }
            object value = YdfValues.ConvertUnit(f.Value, f.Unit, unit);
            return YdfValues.ToKind(value, YdfValues.KindOfCode(type, f.Kind));
        }

        /// <summary>
        /// Writes a field. A held field keeps its kind and unit: the value is converted from
        /// <paramref name="unit"/> to the stored unit. A new field takes the kind of the value
        /// and <paramref name="unit"/>.
        /// </summary>
        public void Set(string path, string unit, object value)
        {
            string key = Normalize(path);
            Field f;
            if (!_byPath.TryGetValue(key, out f))
            {
                f = new Field { Path = path.Trim(), Kind = YdfValues.KindOfValue(value), Unit = unit ?? "" };
                _fields.Add(f);
                _byPath.Add(key, f);
            }
            else if (value is Enum || YdfValues.IsNumeric(YdfValues.KindOfValue(value)))
            {
                if (YdfValues.IsNumeric(f.Kind) && YdfUnits.NeedsConversion(unit, f.Unit))
                {
                    value = YdfUnits.Convert(Convert.ToDouble(YdfValues.ToKind(value, YdfValueKind.F64), CultureInfo.InvariantCulture), unit, f.Unit);
                }
            }
            f.Value = YdfValues.ToKind(value, f.Kind);
        }

        /// <summary>
        /// A copy that shares nothing with this record.
        /// </summary>
        public YtsFixedValue Clone()
        {
            var copy = new YtsFixedValue(Name);
            foreach (Field f in _fields)
            {
                copy.AddField(f.Path, f.Kind, f.Unit, f.Value);
            }
            return copy;
        }

        /// <summary>
        /// The record as text, one "path kind [unit] = value" line per field.
        /// </summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            foreach (Field f in _fields)
            {
                sb.Append(f.Path).Append(' ').Append(YdfValues.KindName(f.Kind));
                if (f.Unit.Length > 0)
                {
                    sb.Append(' ').Append(f.Unit);
                }
                sb.Append(" = ").Append(YdfValues.Format(f.Value)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a record from text written by <see cref="ToText"/>. Blank lines and lines
        /// starting with '#' are skipped.
        /// </summary>
        public static YtsFixedValue FromText(string name, string text)
        {
            var value = new YtsFixedValue(name);
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        value.ParseLine(line);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Adds one "path kind [unit] = value" line.
        /// </summary>
        internal void ParseLine(string line)
        {
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                throw new FormatException("Structure line without '=': " + line);
            }
            string[] head = line.Substring(0, eq).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            YdfValueKind kind;
            if (head.Length < 2 || head.Length > 3 || !YdfValues.TryParseKind(head[1], out kind))
            {
                throw new FormatException("Bad structure line: " + line);
            }
            string text = line.Substring(eq + 1);
            if (text.StartsWith(" ", StringComparison.Ordinal))
            {
                text = text.Substring(1);
            }
            AddField(head[0], kind, head.Length == 3 ? head[2] : "", YdfValues.Parse(text, kind));
        }

        private void AddField(string path, YdfValueKind kind, string unit, object value)
        {
            string key = Normalize(path);
            Field f;
            if (!_byPath.TryGetValue(key, out f))
            {
                f = new Field { Path = path };
                _fields.Add(f);
                _byPath.Add(key, f);
            }
            f.Kind = kind;
            f.Unit = unit;
            f.Value = value;
        }

        private static string Normalize(string path)
        {
            return new string(path.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }
    }
}
