namespace Talrarel.UI.Views.BeamCheck
{
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Provides translation functions for enum values.
    /// </summary>
    public static class AveragingTranslator
    {
        /// <summary>
        /// Translates an enum value to its corresponding localized word.
        /// </summary>
        public static string Translate(this Averaging enumValue)
        {
            // Values without a translation fall back to their enum name rather than an empty
            // string.
            switch (enumValue)
            {
                case Averaging.Enabled: return Lang.Enum_Averaging_Enabled;
                case Averaging.Disabled: return Lang.Enum_Averaging_Disabled;
                default: return enumValue.ToString();
            }
        }
    }
}
