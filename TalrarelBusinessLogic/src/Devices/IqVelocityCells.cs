/*
 * Names two velocity-cell modes, codes 0 and 1, and a Translate extension returning each one's
 * localized display text.
 */
namespace Talrarel.BusinessLogic.Devices
{
    public enum IqVelocityCells
    {
        Manual = 0,
        SmartPulse = 1
    }

    public static class IqVelocityCellsTranslator
    {
        public static string Translate(this IqVelocityCells enumValue)
        {
            switch (enumValue)
            {
                case IqVelocityCells.Manual:
                    return Globals.Localization.Lang.Enum_IqVelocityCells_Manual;
                case IqVelocityCells.SmartPulse:
                    return Globals.Localization.Lang.Enum_IqVelocityCells_SmartPulse;
                default:
                    // An undefined code, such as 2, comes back as its digits, "2".
                    return enumValue.ToString();
            }
        }
    }
}
