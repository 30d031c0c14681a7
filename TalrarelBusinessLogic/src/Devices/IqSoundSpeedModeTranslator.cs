/*
 * Turns each IqSoundSpeedMode value into its display text from Lang. Any value without a case
 * falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqSoundSpeedModeTranslator
    {
        public static string Translate(this IqSoundSpeedMode enumValue)
        {
            switch (enumValue)
            {
                case IqSoundSpeedMode.Computed:
                    return Lang.Enum_IqSoundSpeedMode_Computed;
                case IqSoundSpeedMode.Fixed:
                    return Lang.Enum_IqSoundSpeedMode_Fixed;
            }
            // Values with no case return their name or number.
            return enumValue.ToString();
        }
    }
}
