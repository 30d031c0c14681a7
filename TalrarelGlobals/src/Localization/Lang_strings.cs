using System;

namespace Talrarel.Globals.Localization
{
    /// <summary>
    /// Texts that the program uses besides those in Lang_new.cs. Like those, each field's name is
    /// its id in language files and its initial value is the English text.
    /// </summary>
    public static partial class Lang
    {
        #region Public

        public static String Common_ApplicationTitle = "TalteVan SL: Intelligent Flow";
        public static String Enum_IqVelocityCells_Manual = "Manual";
        public static String Enum_IqVelocityCells_SmartPulse = "SmartPulse";
        public static String Enum_MeanVelocityEquationType_Theoretical_No_Skew = "Theoretical (No Skew)";
        public static String Enum_MeanVelocityEquationType_Theoretical_Beam1Only = "Theoretical (Beam 1 Only)";
        public static String Enum_MeanVelocityEquationType_Theoretical_Beam2Only = "Theoretical (Beam 2 Only)";
        public static String Enum_Sdi12OutputFormat_Default = "Default";
        public static String Enum_Sdi12OutputFormat_Profile = "Profile";
        public static String Enum_Sdi12OutputFormat_Profile2 = "Profile 2";

        #endregion
    }
}
