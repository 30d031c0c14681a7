namespace Talrarel.Globals.Localization
{
    /// <summary>
    /// One entry of a translation: the Lang field it replaces (Id), that field's English text when
    /// known, and the text to show instead. A null TranslatedValue leaves the English text.
    /// </summary>
    public class TranslatedField
    {
        public TranslatedField(string id, string originalValue, string translatedValue)
        {
            Id = id;
            OriginalValue = originalValue;
            TranslatedValue = translatedValue;
        }

        public string Id { get; private set; }

        public string OriginalValue { get; private set; }

        public string TranslatedValue { get; private set; }
    }
}
