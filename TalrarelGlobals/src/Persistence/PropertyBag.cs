using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Talrarel.Globals.Structures;

namespace Talrarel.Globals.Persistence
{
    /// <summary>
    /// Named values, kept in the order they were first added, stored as plain text with one value
    /// a line. It holds the settings file, .taltevan_system_config files, .wsp workspace files and
    /// the file caches. For example:
    /// <code>
    /// IqType=SL3000
    /// Comments=First line\nSecond line
    /// ChannelShapeConfiguration={
    ///     ChannelType=CustomChannel
    ///     ChannelInstrumentPosition=1.5;0;0
    ///     ChannelCustomShape=[
    ///         0;2;0
    ///         3;0;0
    ///     ]
    /// }
    /// BeamInfo=[
    ///     {
    ///         SystemFrequency=3000000
    ///     }
    /// ]
    /// </code>
    /// A line "name=value" holds one value as text: numbers in the invariant culture, Booleans as
    /// True or False, enum members by name, a PositionYzz2 as "Y;Z;Z2". "name={" opens a nested
    /// bag that a line "}" closes. "name=[" opens a list that a line "]" closes, with one item a
    /// line, where a line "{" opens a bag item. Leading tabs only indent, and empty lines between
    /// values are skipped. Inside a value a backslash, tab, carriage return and line feed are
    /// written \\, \t, \r and \n, and a value that reads as a bracket line gets a leading
    /// backslash. A null string is stored as an empty one.
    /// </summary>
    public class PropertyBag
    {
        #region Fields

        private delegate bool TryParseHandler<T>(string text, out T value);

        /// <summary>
        /// Names in the order they were first added; SerializeToString writes them in this order.
        /// </summary>
        private readonly List<string> _names = new List<string>();

        /// <summary>
        /// Each value is a string (a single value as text), a PropertyBag, or a List&lt;object&gt;
        /// of strings and PropertyBags.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        #endregion

        #region Adding values

        public void AddValue(string name, string value)
        {
            SetValue(name, value ?? "");
        }

        public void AddValue(string name, bool value)
        {
            SetValue(name, value.ToString());
        }

        public void AddValue(string name, int value)
        {
            SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddValue(string name, double value)
        {
            SetValue(name, FormatDouble(value));
        }

        /// <summary>
        /// Stores an enum member by its name, so renaming a member makes older files unreadable.
        /// </summary>
        public void AddValue<T>(string name, T value) where T : struct, Enum
        {
            SetValue(name, value.ToString());
        }

        public void AddValue(string name, PositionYzz2 value)
        {
            SetValue(name, FormatPosition(value));
        }

        public void AddValue(string name, PropertyBag value)
        {
            SetValue(name, value);
        }

        public void AddValue(string name, IEnumerable<PropertyBag> values)
        {
            SetValue(name, values.Cast<object>().ToList());
        }

        public void AddValue(string name, IEnumerable<bool> values)
        {
            SetValue(name, values.Select(v => (object)v.ToString()).ToList());
        }

        public void AddValue(string name, IEnumerable<int> values)
        {
            SetValue(name, values.Select(v => (object)v.ToString(CultureInfo.InvariantCulture)).ToList());
        }

        public void AddValue(string name, IEnumerable<string> values)
        {
            SetValue(name, values.Select(v => (object)(v ?? "")).ToList());
        }

        public void AddValue(string name, IEnumerable<PositionYzz2> values)
        {
            SetValue(name, values.Select(v => (object)FormatPosition(v)).ToList());
        }

        #endregion

        #region Reading values

        // The overloads without a default throw PersistenceException when the name is missing;
        // the others return the default then. Both throw it for a value of another kind.

        public string GetString(string name)
        {
            return Read<string>(name, TryParseString);
        }

        public string GetString(string name, string defaultValue)
        {
            return _values.ContainsKey(name) ? GetString(name) : defaultValue;
        }

        public bool GetBoolean(string name)
        {
            return Read<bool>(name, bool.TryParse);
        }

        public bool GetBoolean(string name, bool defaultValue)
        {
            return _values.ContainsKey(name) ? GetBoolean(name) : defaultValue;
        }

        public int GetInt32(string name)
        {
            return Read<int>(name, TryParseInt32);
        }

        public int GetInt32(string name, int defaultValue)
        {
            return _values.ContainsKey(name) ? GetInt32(name) : defaultValue;
        }

        public double GetDouble(string name)
        {
            return Read<double>(name, TryParseDouble);
        }

        public double GetDouble(string name, double defaultValue)
        {
            return _values.ContainsKey(name) ? GetDouble(name) : defaultValue;
        }

        public T GetEnum<T>(string name) where T : struct, Enum
        {
            return Read<T>(name, Enum.TryParse);
        }

        public T GetEnum<T>(string name, T defaultValue) where T : struct, Enum
        {
            return _values.ContainsKey(name) ? GetEnum<T>(name) : defaultValue;
        }

        public PositionYzz2 GetPositionYzz2(string name)
        {
            return Read<PositionYzz2>(name, TryParsePosition);
        }

        public PropertyBag GetPropertyBag(string name)
        {
            var bag = GetStoredValue(name) as PropertyBag;
            if (bag == null)
            {
                throw InvalidValue(name);
            }

            return bag;
        }

        public PropertyBag GetPropertyBag(string name, PropertyBag defaultValue)
        {
            return _values.ContainsKey(name) ? GetPropertyBag(name) : defaultValue;
        }

        public IList<PropertyBag> GetPropertyBagList(string name)
        {
            var items = GetStoredList(name);
            if (items.Any(item => !(item is PropertyBag)))
            {
                throw InvalidValue(name);
            }

            return items.Cast<PropertyBag>().ToList();
        }

        public IList<PropertyBag> GetPropertyBagList(string name, IList<PropertyBag> defaultValue)
        {
            return _values.ContainsKey(name) ? GetPropertyBagList(name) : defaultValue;
        }

        public IList<bool> GetBooleanList(string name, IList<bool> defaultValue)
        {
            return _values.ContainsKey(name) ? ReadList<bool>(name, bool.TryParse) : defaultValue;
        }

        public int[] GetIntArray(string name)
        {
            return ReadList<int>(name, TryParseInt32).ToArray();
        }

        public int[] GetIntArray(string name, int[] defaultValue)
        {
            return _values.ContainsKey(name) ? GetIntArray(name) : defaultValue;
        }

        public IList<string> GetStringList(string name, IList<string> defaultValue)
        {
            return _values.ContainsKey(name) ? ReadList<string>(name, TryParseString) : defaultValue;
        }

        public IList<PositionYzz2> GetPositionYzz2List(string name)
        {
            return ReadList<PositionYzz2>(name, TryParsePosition);
        }

        #endregion

        #region Comparing, saving and loading

        /// <summary>
        /// True when both bags hold the same names with the same values, nested bags and lists
        /// included, whatever the order the names were added in. Values compare as stored text,
        /// so NaN equals NaN.
        /// </summary>
        public bool ContentsEqual(PropertyBag other)
        {
            return _names.Count == other._names.Count &&
                   _names.All(name => other._values.ContainsKey(name) && ValuesEqual(_values[name], other._values[name]));
        }

        public string SerializeToString()
        {
            var text = new StringBuilder();
            WriteValues(text, 0);

            return text.ToString();
        }

        /// <summary>
        /// Reads text written by SerializeToString. An empty text gives an empty bag; text that is
        /// not a PropertyBag throws PersistenceException.
        /// </summary>
        public static PropertyBag DeserializeFromString(string text)
        {
            var lines = text.Split('\n').Select(line => line.TrimEnd('\r').TrimStart('\t')).ToList();
            int lineIndex = 0;

            return ReadBag(lines, ref lineIndex, false);
        }

        public void SaveToFile(string filePath)
        {
            File.WriteAllText(filePath, SerializeToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads a file written by SaveToFile. A missing file throws FileNotFoundException, a file
        /// that is not a PropertyBag throws PersistenceException.
        /// </summary>
        public static PropertyBag OpenExisting(string filePath)
        {
            return DeserializeFromString(File.ReadAllText(filePath, Encoding.UTF8));
        }

        #endregion

        #region Helpers

        private void SetValue(string name, object value)
        {
            if (!_values.ContainsKey(name))
            {
                _names.Add(name);
            }

            _values[name] = value;
        }

        private object GetStoredValue(string name)
        {
            object value;
            if (!_values.TryGetValue(name, out value))
            {
                throw new PersistenceException("The value \"" + name + "\" is missing.");
            }

            return value;
        }

        private List<object> GetStoredList(string name)
        {
            var items = GetStoredValue(name) as List<object>;
            if (items == null)
            {
                throw InvalidValue(name);
            }

            return items;
        }

        private T Read<T>(string name, TryParseHandler<T> tryParse)
        {
            T value;
            var text = GetStoredValue(name) as string;
            if (text == null || !tryParse(text, out value))
            {
                throw InvalidValue(name);
            }

            return value;
        }

        private IList<T> ReadList<T>(string name, TryParseHandler<T> tryParse)
        {
            var result = new List<T>();
            foreach (var item in GetStoredList(name))
            {
                T value;
                var text = item as string;
                if (text == null || !tryParse(text, out value))
                {
                    throw InvalidValue(name);
                }

                result.Add(value);
            }

            return result;
        }

        private static PersistenceException InvalidValue(string name)
        {
            return new PersistenceException("The value \"" + name + "\" is not valid.");
        }

        private static PersistenceException NotAPropertyBag()
        {
            return new PersistenceException("The data is not a valid settings file.");
        }

        private static bool TryParseString(string text, out string value)
        {
            value = text;
            return true;
        }

        private static bool TryParseInt32(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParsePosition(string text, out PositionYzz2 value)
        {
            value = default(PositionYzz2);
            var parts = text.Split(';');
            double y, z, z2;
            if (parts.Length != 3 || !TryParseDouble(parts[0], out y) || !TryParseDouble(parts[1], out z) || !TryParseDouble(parts[2], out z2))
            {
                return false;
            }

            value = new PositionYzz2(y, z, z2);
            return true;
        }

        private static string FormatDouble(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string FormatPosition(PositionYzz2 position)
        {
            return FormatDouble(position.Y) + ";" + FormatDouble(position.Z) + ";" + FormatDouble(position.Z2);
        }

        private static bool ValuesEqual(object value, object otherValue)
        {
            var bag = value as PropertyBag;
            if (bag != null)
            {
                var otherBag = otherValue as PropertyBag;
                return otherBag != null && bag.ContentsEqual(otherBag);
            }

            var items = value as List<object>;
            if (items != null)
            {
                var otherItems = otherValue as List<object>;
                return otherItems != null && items.Count == otherItems.Count && items.Zip(otherItems, ValuesEqual).All(equal => equal);
            }

            return (string)value == otherValue as string;
        }

        private void WriteValues(StringBuilder text, int depth)
        {
            foreach (var name in _names)
            {
                text.Append('\t', depth).Append(name).Append('=');
                WriteValue(text, _values[name], depth);
            }
        }

        /// <summary>
        /// Writes the rest of a line that starts with "name=" or with an item's indentation.
        /// </summary>
        private static void WriteValue(StringBuilder text, object value, int depth)
        {
            var bag = value as PropertyBag;
            var items = value as List<object>;
            if (bag != null)
            {
                text.Append('{').AppendLine();
                bag.WriteValues(text, depth + 1);
                text.Append('\t', depth).Append('}').AppendLine();
            }
            else if (items != null)
            {
                text.Append('[').AppendLine();
                foreach (var item in items)
                {
                    text.Append('\t', depth + 1);
                    WriteValue(text, item, depth + 1);
                }

                text.Append('\t', depth).Append(']').AppendLine();
            }
            else
            {
                text.Append(Escape((string)value)).AppendLine();
            }
        }

        /// <summary>
        /// Reads "name=value" lines up to the line "}" that closes a nested bag, or up to the end
        /// of the text for the outermost one.
        /// </summary>
        private static PropertyBag ReadBag(IList<string> lines, ref int lineIndex, bool isNested)
        {
            var bag = new PropertyBag();
            while (lineIndex < lines.Count)
            {
                var line = lines[lineIndex++];
                if (isNested && line == "}")
                {
                    return bag;
                }

                if (line.Length == 0)
                {
                    continue;
                }

                int separatorIndex = line.IndexOf('=');
                if (separatorIndex < 1)
                {
                    throw NotAPropertyBag();
                }

                bag.SetValue(line.Substring(0, separatorIndex), ReadValue(lines, ref lineIndex, line.Substring(separatorIndex + 1)));
            }

            if (isNested)
            {
                throw NotAPropertyBag();
            }

            return bag;
        }

        /// <summary>
        /// Turns the text after "name=" (or an item line) into a value, reading the lines of a
        /// nested bag or list that it opens.
        /// </summary>
        private static object ReadValue(IList<string> lines, ref int lineIndex, string text)
        {
            if (text == "{")
            {
                return ReadBag(lines, ref lineIndex, true);
            }

            if (text != "[")
            {
                return Unescape(text);
            }

            var items = new List<object>();
            while (lineIndex < lines.Count)
            {
                var line = lines[lineIndex++];
                if (line == "]")
                {
                    return items;
                }

                items.Add(ReadValue(lines, ref lineIndex, line));
            }

            throw NotAPropertyBag();
        }

        private static string Escape(string value)
        {
            var text = value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

            return text == "{" || text == "}" || text == "[" || text == "]" ? "\\" + text : text;
        }

        /// <summary>
        /// Undoes the escapes of \\, \n, \r and \t (also read by the language files).
        /// </summary>
        internal static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                if (current == '\\' && i + 1 < text.Length)
                {
                    current = text[++i];
                    current = current == 'n' ? '\n' : current == 'r' ? '\r' : current == 't' ? '\t' : current;
                }

                result.Append(current);
            }

            return result.ToString();
        }

        #endregion
    }
}
