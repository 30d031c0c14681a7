using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// ChannelTypeTranslator adds the Translate method to ChannelType.
    /// Usage: ChannelType.TrapezoidOpen.Translate()
    /// returns the localized name of the channel type.
    /// </summary>
    public static class ChannelTypeTranslator
    {
        /// <summary>
        /// Translates the channel type into its localized name.
        /// </summary>
        public static string Translate(this ChannelType enumValue)
        {
            // Maps each shape to its localized display name; values outside the listed cases fall
            // back to the enum name.
            switch (enumValue)
            {
                case ChannelType.Irregular:
                    return Lang.Enum_ChannelType_Irregularopenchannel;

                case ChannelType.TrapezoidOpen:
                    return Lang.Enum_ChannelType_Trapezoidalopenchannel;

                case ChannelType.TrapezoidClosed:
                    return Lang.Enum_ChannelType_Trapezoidalculvert;

                case ChannelType.RoundPipe:
                    return Lang.Enum_ChannelType_Roundpipe;

                case ChannelType.EllipsePipe:
                    return Lang.Enum_ChannelType_Ellipticalpipe;

                case ChannelType.IrregularPipe:
                    return Lang.Enum_ChannelType_Irregularpipe;

                case ChannelType.Equation:
                    return Lang.Enum_ChannelType_Stageareaequation;

                case ChannelType.None:
                    return Lang.Enum_ChannelType_None;

                // An undefined cast value, as the device reader can produce, shows as its number
                // here instead of throwing.
                default:
                    return enumValue.ToString();
            }
        }
    }
}
