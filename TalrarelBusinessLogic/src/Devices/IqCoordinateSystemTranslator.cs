/*
 * Turns each IqCoordinateSystem value into its display text from Lang. Any value without a case
 * falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqCoordinateSystemTranslator
    {
        public static string Translate(this IqCoordinateSystem enumValue)
        {
            switch(enumValue)
            {
                case IqCoordinateSystem.Xyz:
                    return Lang.Enum_IqCoordinateSystem_Xyz;
                case IqCoordinateSystem.Beam:
                    return Lang.Enum_IqCoordinateSystem_Beam;
            }
            // Values with no case return their name or number.
            return enumValue.ToString();
        }
    }
}
