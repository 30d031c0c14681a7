/*
 * Turns each ProfileDataExport value into its display text from Lang. Any value without a case
 * falls back to ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class ProfileDataExportTranslator
    {
        public static string Translate(this ProfileDataExport enumValue)
        {
            switch (enumValue)
            {
                case ProfileDataExport.GoodCellsOnly:
                    return Lang.Enum_ProfileDataExport_GoodCellsOnly;
                case ProfileDataExport.AllCells:
                    return Lang.Enum_ProfileDataExport_AllCells;
            }
            // Values with no case return their name or number.
            return enumValue.ToString();
        }
    }
}
