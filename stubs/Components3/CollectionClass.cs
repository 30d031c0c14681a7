// Replacement for Components3's CollectionClass / ICollection: a tree of named values read from a
// file (the channel-shape import reads .geo files through it, after their version byte). The
// maker's file form is not reproduced; the replacement reads its own plain text form (UTF-8):
//
//   SystemElevation = 1.25          a value: "name = text" (the text is converted on reading)
//   Points {                        a nested collection: "name {" ... "}"
//     {                             an unnamed item (reached by index): "{" ... "}"
//       x = 0
//       y = 2.5
//     }
//   }
//
// Blank lines and lines starting with '#' are skipped. Items keep their file order; GetItemValue
// takes a name or a 0-based index.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Components3
{
    /// <summary>
    /// A collection of named (or unnamed) values and nested collections.
    /// </summary>
    public interface ICollection
    {
        /// <summary>
        /// Number of items.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The item with name <paramref name="key"/> (a string) or at position
        /// <paramref name="key"/> (an int); <paramref name="defaultValue"/> when there is none.
        /// A value is returned as the type of <paramref name="defaultValue"/> (a double, a
        /// number, or a string without one); a nested collection as an <see cref="ICollection"/>.
        /// </summary>
        object GetItemValue(object key, object defaultValue);
    }

    /// <summary>
    /// A collection read from a file.
    /// </summary>
    public class CollectionClass : ICollection
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Replaces the items with those of a file; false when the file cannot be read or is not
        /// in the collection form.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            _items.Clear();
            try
            {
                using (var reader = new StreamReader(path, System.Text.Encoding.UTF8))
                {
                    if (ReadItems(reader))
                    {
                        throw new FormatException("'}' without '{'.");
                    }
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                _items.Clear();
                return false;
            }
        }

        public object GetItemValue(object key, object defaultValue)
        {
            object value = Find(key);
            if (value == null)
            {
                return defaultValue;
            }
            if (value is ICollection)
            {
                return value;
            }
            string text = (string)value;
            if (defaultValue == null || defaultValue is DBNull)
            {
                double number;
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : text;
            }
            if (defaultValue is string)
            {
                return text;
            }
            try
            {
                return Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), defaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return defaultValue;
            }
        }

        private object Find(object key)
        {
            if (key is string)
            {
                foreach (var item in _items)
                {
                    if (string.Equals(item.Key, (string)key, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Value;
                    }
                }
                return null;
            }
            int index = Convert.ToInt32(key, CultureInfo.InvariantCulture);
            return index >= 0 && index < _items.Count ? _items[index].Value : null;
        }

        /// <summary>
        /// Reads items up to a closing "}" (true) or the end of the file (false).
        /// </summary>
        private bool ReadItems(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                if (line == "}")
                {
                    return true;
                }
                if (line.EndsWith("{", StringComparison.Ordinal))
                {
                    var child = new CollectionClass();
                    if (!child.ReadItems(reader))
                    {
                        throw new FormatException("'{' without '}'.");
                    }
                    _items.Add(new KeyValuePair<string, object>(line.Substring(0, line.Length - 1).Trim(), child));
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    throw new FormatException("Bad line: " + line);
                }
                _items.Add(new KeyValuePair<string, object>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            return false;
        }
    }
}
