/*
 * Turns each IndexVelocitySlType value into its display text from the Lang localization resources.
 * Any value with no case falls through to its ToString form after the switch.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IndexVelocitySlTypeTranslator
    {
        public static string Translate(this IndexVelocitySlType enumValue)
        {
            switch (enumValue)
            {
                // The resource keys for the Main values put the word Main first (MainVx, MainVy),
                // the reverse of the member names.
                case IndexVelocitySlType.VxMain:
                    return Lang.Enum_IndexVelocityTypeSl_MainVx;
                case IndexVelocitySlType.VyMain:
                    return Lang.Enum_IndexVelocityTypeSl_MainVy;
                case IndexVelocitySlType.VxCell:
                    return Lang.Enum_IndexVelocityTypeSl_VxCell;
                case IndexVelocitySlType.VyCell:
                    return Lang.Enum_IndexVelocityTypeSl_VyCell;
                // VMain and VCell use the TotalV and TotalCell keys, so a search by member name
                // will not find these resources.
                case IndexVelocitySlType.VMain:
                    return Lang.Enum_IndexVelocityTypeSl_TotalV;
                case IndexVelocitySlType.VCell:
                    return Lang.Enum_IndexVelocityTypeSl_TotalCell;

                // The two beam values each map to their own beam velocity key.
                case IndexVelocitySlType.Beam1:
                    return Lang.Enum_IndexVelocityTypeSl_Beam1Velocity;
                case IndexVelocitySlType.Beam2:
                    return Lang.Enum_IndexVelocityTypeSl_Beam2Velocity;

                // The Obs values map to keys spelled with uppercase MCX and IVCX, unlike the
                // member names.
                case IndexVelocitySlType.Obs1McX:
                    return Lang.Enum_IndexVelocityTypeSl_ObsBeam1MCX;
                case IndexVelocitySlType.Obs2McX:
                    return Lang.Enum_IndexVelocityTypeSl_ObsBeam2MCX;

                case IndexVelocitySlType.Obs1IvcX:
                    return Lang.Enum_IndexVelocityTypeSl_ObsBeam1IVCX;
                case IndexVelocitySlType.Obs2IvcX:
                    return Lang.Enum_IndexVelocityTypeSl_ObsBeam2IVCX;

            }
            // Reached by any value that returns no text in the switch, which gives back its name
            // or number.
            return enumValue.ToString();
        }
    }
}
