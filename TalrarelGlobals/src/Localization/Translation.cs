using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talrarel.Globals.Localization
{
    /// <summary>
    /// The entries of one language, in the order they were read.
    /// </summary>
    public class Translation : ReadOnlyCollection<TranslatedField>
    {
        public Translation(string languageCode, List<TranslatedField> fields)
            : base(fields)
        {
            LanguageCode = languageCode;
        }

        /// <summary>
        /// Code of the language, e.g. "en"; null when the language file does not give one.
        /// </summary>
        public string LanguageCode { get; private set; }
    }
}
