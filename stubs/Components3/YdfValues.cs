// Replacement for part of Components3, the instrument maker's data-file library: the value
// kinds and unit conversions that its structures (YtsFixedValue) and data files (YdfDataSession)
// share. The type codes are the byte values that callers pass to Get and ReadFieldEx; the unit
// names are those that callers pass to Get, Set, ReadFieldEx and ReadSafeArray.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Components3
{
    /// <summary>
    /// Kind of a stored value, named in the data-file text format.
    /// </summary>
    internal enum YdfValueKind
    {
        Str,
        U8,
        I8,
        I16,
        U16,
        I32,
        U32,
        I64,
        U64,
        F32,
        F64,
        Time
    }

    /// <summary>
    /// Parsing, formatting and conversion of stored values.
    /// </summary>
    /// <remarks>
    /// Type codes (the byte argument of Get/ReadFieldEx/GetAccessor): 0 = the stored kind,
    /// 1 = string, 2 = sbyte, 4 = byte, 5 = short, 6 = ushort, 7 = int, 8 = uint, 9 = long,
    /// 10 = ulong, 11 = float, 12 = double, 13 = DateTime. Times are DateTime values; set as a
    /// number they count microseconds since 2000-01-01 00:00:00.
    /// </remarks>
    internal static class YdfValues
    {
        internal static readonly DateTime TimeBase = new DateTime(2000, 1, 1, 0, 0, 0);

        private static readonly string[] KindNames = { "str", "u8", "i8", "i16", "u16", "i32", "u32", "i64", "u64", "f32", "f64", "time" };

        internal const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.FFFFFFF";

        private static readonly string[] TimeFormats = { "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd" };

        internal static string KindName(YdfValueKind kind)
        {
            return KindNames[(int)kind];
        }

        internal static bool TryParseKind(string name, out YdfValueKind kind)
        {
            int i = Array.IndexOf(KindNames, name.ToLowerInvariant());
            kind = (YdfValueKind)Math.Max(i, 0);
            return i >= 0;
        }

        internal static YdfValueKind KindOfCode(byte code, YdfValueKind native)
        {
            switch (code)
            {
                case 1: return YdfValueKind.Str;
                case 2: return YdfValueKind.I8;
                case 3:
                case 4: return YdfValueKind.U8;
                case 5: return YdfValueKind.I16;
                case 6: return YdfValueKind.U16;
                case 7: return YdfValueKind.I32;
                case 8: return YdfValueKind.U32;
                case 9: return YdfValueKind.I64;
                case 10: return YdfValueKind.U64;
                case 11: return YdfValueKind.F32;
                case 12: return YdfValueKind.F64;
                case 13: return YdfValueKind.Time;
                default: return native;
            }
        }

        internal static YdfValueKind KindOfValue(object value)
        {
            if (value is Enum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            switch (Type.GetTypeCode(value == null ? typeof(string) : value.GetType()))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte: return YdfValueKind.U8;
                case TypeCode.SByte: return YdfValueKind.I8;
                case TypeCode.Int16: return YdfValueKind.I16;
                case TypeCode.UInt16:
                case TypeCode.Char: return YdfValueKind.U16;
                case TypeCode.Int32: return YdfValueKind.I32;
                case TypeCode.UInt32: return YdfValueKind.U32;
                case TypeCode.Int64: return YdfValueKind.I64;
                case TypeCode.UInt64: return YdfValueKind.U64;
                case TypeCode.Single: return YdfValueKind.F32;
                case TypeCode.Double:
                case TypeCode.Decimal: return YdfValueKind.F64;
                case TypeCode.DateTime: return YdfValueKind.Time;
                default: return YdfValueKind.Str;
            }
        }

        internal static bool IsNumeric(YdfValueKind kind)
        {
            return kind != YdfValueKind.Str && kind != YdfValueKind.Time;
        }

        /// <summary>
        /// Converts a value (of any kind) to the given kind. Enums count as their number, times
        /// as microseconds since 2000-01-01.
        /// </summary>
        internal static object ToKind(object value, YdfValueKind kind)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (value is Enum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                value = (bool)value ? (byte)1 : (byte)0;
            }
            if (value is string && kind != YdfValueKind.Str)
            {
                value = Parse((string)value, kind);
            }
            switch (kind)
            {
                case YdfValueKind.Str:
                    return value is string ? value : Format(value);
                case YdfValueKind.Time:
                    if (value is DateTime)
                    {
                        return value;
                    }
                    return TimeBase.AddTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture) * 10);
            }
            if (value is DateTime)
            {
                value = ((DateTime)value - TimeBase).Ticks / 10;
            }
            if (value is char)
            {
                value = (int)(char)value;
            }
            if (!(kind == YdfValueKind.F32 || kind == YdfValueKind.F64) && (value is double || value is float))
            {
                value = Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            IFormatProvider c = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case YdfValueKind.U8: return Convert.ToByte(value, c);
                case YdfValueKind.I8: return Convert.ToSByte(value, c);
                case YdfValueKind.I16: return Convert.ToInt16(value, c);
                case YdfValueKind.U16: return Convert.ToUInt16(value, c);
                case YdfValueKind.I32: return Convert.ToInt32(value, c);
                case YdfValueKind.U32: return Convert.ToUInt32(value, c);
                case YdfValueKind.I64: return Convert.ToInt64(value, c);
                case YdfValueKind.U64: return Convert.ToUInt64(value, c);
                case YdfValueKind.F32: return Convert.ToSingle(value, c);
                default: return Convert.ToDouble(value, c);
            }
        }

        /// <summary>
        /// Reads a value written by <see cref="Format"/>. "NaN" reads as NaN; an empty text in a
        /// number or time field reads as DBNull.
        /// </summary>
        internal static object Parse(string text, YdfValueKind kind)
        {
            if (kind == YdfValueKind.Str)
            {
                return Unescape(text);
            }
            text = text.Trim();
            if (text.Length == 0 || text == "null")
            {
                return DBNull.Value;
            }
            if (kind == YdfValueKind.Time)
            {
                return DateTime.ParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (kind == YdfValueKind.F32 || kind == YdfValueKind.F64)
            {
                double d = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return kind == YdfValueKind.F32 ? (object)(float)d : d;
            }
            return ToKind(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), kind);
        }

        /// <summary>
        /// Writes a value in the invariant culture; doubles round-trip.
        /// </summary>
        internal static string Format(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is string)
            {
                return Escape((string)value);
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(TimeFormat, CultureInfo.InvariantCulture);
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        internal static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0)
            {
                return s;
            }
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a stored value from its stored unit to the unit a caller asks for. An empty
        /// unit on either side means "as stored".
        /// </summary>
        internal static object ConvertUnit(object value, string fromUnit, string toUnit)
        {
            if (value == null || value is DBNull || value is string || value is DateTime
                || !YdfUnits.NeedsConversion(fromUnit, toUnit))
            {
                return value;
            }
            double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return YdfUnits.Convert(d, fromUnit, toUnit);
        }
    }

    /// <summary>
    /// The units the callers name, each as a factor (and offset) to its SI base unit.
    /// </summary>
    internal static class YdfUnits
    {
        private struct Unit
        {
            public string Dimension;
            public double Factor;
            public double Offset;
        }

        private static readonly Dictionary<string, Unit> Units = new Dictionary<string, Unit>(StringComparer.Ordinal);

        static YdfUnits()
        {
            Add("length", 1, "m");
            Add("length", 0.001, "mm");
            Add("length", 0.01, "cm");
            Add("length", 1000, "km");
            Add("length", 0.3048, "ft");
            Add("length", 0.0254, "in");
            Add("length", 0.9144, "yd");
            Add("length", 1.8288, "fathom");
            Add("length", 1609.344, "mi");
            Add("velocity", 1, "m/s");
            Add("velocity", 0.001, "mm/s");
            Add("velocity", 0.01, "cm/s");
            Add("velocity", 1000.0 / 3600, "km/h");
            Add("velocity", 0.3048, "ft/s");
            Add("velocity", 0.0254, "in/s");
            Add("velocity", 0.9144, "yd/s");
            Add("velocity", 1609.344 / 3600, "mph");
            Add("velocity", 1852.0 / 3600, "kn");
            Add("velocity", 201.168 / 1209600, "furlong/fortnight");
            Add("flow", 1, "m3/s");
            Add("flow", 0.001, "L/s", "l/s");
            Add("flow", 1.0 / 3600, "m3/h");
            Add("flow", 1000.0 / 86400, "ML/d");
            Add("flow", 0.028316846592, "cfs", "ft3/s");
            Add("flow", 0.003785411784 / 60, "gpm");
            Add("flow", 0.00454609 / 60, "UKgpm");
            Add("flow", 3785.411784 / 86400, "MGD");
            Add("flow", 4546.09 / 86400, "UKMGD");
            Add("flow", 1233.48183754752 / 86400, "acre-ft/d");
            Add("flow", 1233.48183754752 / 3600, "acre-ft/h");
            Add("volume", 1, "m3");
            Add("volume", 0.001, "L", "l");
            Add("volume", 1000, "ML");
            Add("volume", 1233.48183754752, "acre-ft");
            Add("volume", 0.028316846592, "ft3");
            Add("volume", 0.003785411784, "gal");
            Add("area", 1, "m2");
            Add("area", 0.09290304, "ft2");
            Add("time", 1, "s");
            Add("time", 0.001, "ms");
            Add("time", 0.000001, "us");
            Add("time", 60, "min");
            Add("time", 3600, "h");
            Add("time", 86400, "d");
            Add("temperature", 1, "C", "degC");
            AddWithOffset("temperature", 5.0 / 9.0, -32 * 5.0 / 9.0, "F", "degF");
            AddWithOffset("temperature", 1, -273.15, "K");
            Add("angle", 1, "rad");
            Add("angle", Math.PI / 180, "deg");
            Add("frequency", 1, "Hz");
            Add("frequency", 1000, "kHz");
            Add("frequency", 1000000, "MHz");
            Add("salinity", 1, "ppt", "psu");
            Add("pressure", 1, "dbar", "dBar");
            Add("pressure", 10, "bar");
            Add("pressure", 0.6894757293168361, "psi");
            Add("pressure", 0.0001, "Pa");
            Add("pressure", 0.1, "kPa");
            Add("pressure", 0.980665, "mH2O");
            Add("pressure", 0.980665 * 0.3048, "ftH2O");
            Add("voltage", 1, "V");
            Add("voltage", 0.001, "mV");
            Add("inverse length", 1, "1/m");
            Add("inverse length", 1 / 0.3048, "1/ft");
            Add("count", 1, "counts");
            Add("percent", 1, "%");
            Add("ratio", 1, "dB");
        }

        private static void Add(string dimension, double factor, params string[] names)
        {
            AddWithOffset(dimension, factor, 0, names);
        }

        private static void AddWithOffset(string dimension, double factor, double offset, params string[] names)
        {
            foreach (string name in names)
            {
                Units[name] = new Unit { Dimension = dimension, Factor = factor, Offset = offset };
            }
        }

        internal static bool NeedsConversion(string fromUnit, string toUnit)
        {
            return !string.IsNullOrEmpty(fromUnit) && !string.IsNullOrEmpty(toUnit)
                && !string.Equals(fromUnit.Trim(), toUnit.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts between two units of one dimension; throws for an unknown unit or a mismatch.
        /// </summary>
        internal static double Convert(double value, string fromUnit, string toUnit)
        {
            if (!NeedsConversion(fromUnit, toUnit))
            {
                return value;
            }
            Unit from, to;
            if (!Units.TryGetValue(fromUnit.Trim(), out from) || !Units.TryGetValue(toUnit.Trim(), out to) || from.Dimension != to.Dimension)
            {
                throw new ArgumentException("Cannot convert from '" + fromUnit + "' to '" + toUnit + "'.");
            }
            double si = value * from.Factor + from.Offset;
            return (si - to.Offset) / to.Factor;
        }
    }
}
