/*
 * Turns each IqOrientation value (up, down, side-looking right or left) into its display text from
 * Lang. Any other value falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqOrientationTranslator
    {
        public static string Translate(this IqOrientation enumValue)
        {
            switch (enumValue)
            {
                case IqOrientation.UpLooking:
                    return Lang.Enum_IqOrientation_UpLooking;
                case IqOrientation.DownLooking:
                    return Lang.Enum_IqOrientation_DownLooking;
                case IqOrientation.SideLookingRight:
                    return Lang.Enum_IqOrientation_SideLookingRight;
                case IqOrientation.SideLookingLeft:
                    return Lang.Enum_IqOrientation_SideLookingLeft;
            }
            // Any value with no case returns its member name, or its number for an unnamed cast.
            return enumValue.ToString();
        }
    }
}
