using Talrarel.Globals.Localization;
namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// AreaEquationTypeTranslator adds the Translate method to AreaEquationType.
    /// Usage: AreaEquationType.Quadratic.Translate()
    /// returns the localized name of the equation type.
    /// </summary>
    public static class AreaEquationTypeTranslator
    {
        /// <summary>
        /// Translates the equation type into its localized name.
        /// </summary>
        public static string Translate(this AreaEquationType enumValue)
        {
            // Only the two equation types the device reader accepts have localized names.
            switch (enumValue)
            {
                case AreaEquationType.Quadratic:
                    return Lang.Enum_AreaEquationType_Quadratic;

                case AreaEquationType.Power:
                    return Lang.Enum_AreaEquationType_Power;

                // Other values, such as the 0xFF marker if ever cast to this enum, show as their
                // raw name or number.
                default:
                    return enumValue.ToString();
            }
        }
    }
}
