using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Talrarel.Globals.Persistence;

namespace Talrarel.Globals.Localization
{
    /// <summary>
    /// The translation side of Lang: which fields are texts, the language file in use and how it
    /// is read. The texts themselves are in Lang_new.cs and Lang_strings.cs.
    /// </summary>
    public static partial class Lang
    {
        #region Internal

        #region Fields

        /// <summary>
        /// Every public static string field of Lang, in all partial files. Static field initialisers
        /// of every part run before the static constructor, so this is complete when the
        /// constructor reads it.
        /// </summary>
        private static readonly IEnumerable<FieldInfo> TranslationFields =
            typeof(Lang).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(String)).ToArray();

        #endregion

        /// <summary>
        /// Reads a language file: one entry a line, "Id=text", where Id is the name of a Lang field
        /// and the text may hold \n, \r, \t and \\ for a line feed, carriage return, tab and
        /// backslash. Empty lines are skipped. An entry "LanguageCode=xx" names the language. A
        /// null content (no file) gives an empty English translation. A line that is not an entry
        /// throws FormatException.
        /// </summary>
        private static Translation ParseTranslationData(string contentOrNull)
        {
            var fields = new List<TranslatedField>();
            if (contentOrNull == null)
            {
                return new Translation("en", fields);
            }

            foreach (var line in contentOrNull.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                int separatorIndex = line.IndexOf('=');
                if (separatorIndex < 1)
                {
                    throw new FormatException("Invalid line in language file: " + line);
                }

                fields.Add(new TranslatedField(line.Substring(0, separatorIndex).Trim(), null, PropertyBag.Unescape(line.Substring(separatorIndex + 1))));
            }

            var languageCodeField = fields.FirstOrDefault(f => f.Id == "LanguageCode");

            return new Translation(languageCodeField == null ? null : languageCodeField.TranslatedValue, fields);
        }

        #endregion


        #region Public

        /// <summary>
        /// Path of the language file in use, or null when the English texts are shown.
        /// </summary>
        public static string CurrentTranslationLanguageFilePath { get; private set; }

        /// <summary>
        /// The translation applied to the fields when Lang was first used.
        /// </summary>
        public static Translation CurrentTranslation { get; private set; }

        #endregion
    }
}
