/*
 * Turns each IqSampleRateMode value into its display text from Lang. Any value without a case
 * falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqSampleRateModeTranslator
    {
        public static string Translate(this IqSampleRateMode enumValue)
        {
            switch (enumValue)
            {
                case IqSampleRateMode.Default:
                    return Lang.Enum_IqSampleRateMode_Default;
                case IqSampleRateMode.Reduced:
                    return Lang.Enum_IqSampleRateMode_Reduced;
                case IqSampleRateMode.Custom:
                    return Lang.Enum_IqSampleRateMode_Custom;
            }
            // Any value that returns no text in the switch gives back its name or number.
            return enumValue.ToString();
        }
    }
}
