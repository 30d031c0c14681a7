/*
 * Turns a BeamCheckXAxis value into its localized display text from the Lang resources; being an
 * extension method, it is called as axis.Translate().
 */
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.BeamCheck
{
    public static class BeamCheckXAxisTranslator
    {
        public static string Translate(this BeamCheckXAxis enumValue)
        {
            switch (enumValue)
            {
                case (BeamCheckXAxis.SNR):
                    {
                        return Lang.Enum_BeamCheckXAxis_SNR;
                    }
                case (BeamCheckXAxis.Amplitude):
                    {
                        return Lang.Enum_BeamCheckXAxis_Amplitude;
                    }
                case (BeamCheckXAxis.Range):
                    {
                        return Lang.Enum_BeamCheckXAxis_Range;
                    }
                default:
                    // Any value without a case falls back to its enum member name, or to its
                    // numeric text for an undefined cast value, so new members show untranslated
                    // until a case is added.
                    return enumValue.ToString();
            }
        }
    }
}
