/*
 * Turns each IqTemperatureMode value into its display text from Lang. Any value without a case
 * falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqTemperatureModeTranslator
    {
        public static string Translate(this IqTemperatureMode enumValue)
        {
            switch (enumValue)
            {
                case IqTemperatureMode.User:
                    return Lang.Enum_IqTemperatureMode_User;
                case IqTemperatureMode.Measured:
                    return Lang.Enum_IqTemperatureMode_Measured;
            }
            // Values with no case return their name or number.
            return enumValue.ToString();
        }
    }
}
