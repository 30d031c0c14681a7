/*
 * Names the mean-velocity equations for this standard with explicit codes 1, 3, 4 and 5, and gives
 * each a localized label through Translate.
 */
namespace Talrarel.BusinessLogic.Devices
{
    public enum MeanVelocityEquationTypeIqStd
    {
        Theoretical = 1,
        Theoretical_No_Skew = 3,
        Theoretical_Beam1Only = 4,
        Theoretical_Beam2Only = 5,
    }

    public static class MeanVelocityEquationTypeIqStandardTranslator
    {
        public static string Translate(this MeanVelocityEquationTypeIqStd enumValue)
        {
            switch (enumValue)
            {
                // Labels come from resource keys under the shared MeanVelocityEquationType prefix,
                // not one specific to this enum.
                case MeanVelocityEquationTypeIqStd.Theoretical:
                    return Globals.Localization.Lang.Enum_MeanVelocityEquationType_Theoretical;
                case MeanVelocityEquationTypeIqStd.Theoretical_No_Skew:
                    return Globals.Localization.Lang.Enum_MeanVelocityEquationType_Theoretical_No_Skew;
                case MeanVelocityEquationTypeIqStd.Theoretical_Beam1Only:
                    return Globals.Localization.Lang.Enum_MeanVelocityEquationType_Theoretical_Beam1Only;
                case MeanVelocityEquationTypeIqStd.Theoretical_Beam2Only:
                    return Globals.Localization.Lang.Enum_MeanVelocityEquationType_Theoretical_Beam2Only;
                default:
                    // Code 2 has no member here, so it lands in this branch and is shown as "2".
                    return enumValue.ToString();
            }
        }
    }
}
