/*
 * Names three SDI-12 output formats with codes 0 to 2 and gives each a localized label through the
 * Translate extension.
 */
namespace Talrarel.BusinessLogic.Devices
{
    public enum Sdi12OutputFormat
    {
        Default = 0,
        Profile = 1,
        Profile2 = 2
    }

    public static class Sdi12OutputFormatTranslator
    {
        public static string Translate(this Sdi12OutputFormat enumValue)
        {
            switch (enumValue)
            {
                case Sdi12OutputFormat.Default:
                    return Globals.Localization.Lang.Enum_Sdi12OutputFormat_Default;
                case Sdi12OutputFormat.Profile:
                    return Globals.Localization.Lang.Enum_Sdi12OutputFormat_Profile;
                case Sdi12OutputFormat.Profile2:
                    return Globals.Localization.Lang.Enum_Sdi12OutputFormat_Profile2;
                default:
                    // Codes outside 0 to 2, for example 3, return their number as text, "3",
                    // instead of a label.
                    return enumValue.ToString();
            }
        }
    }
}
