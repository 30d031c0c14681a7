/*
 * Turns each IqType value into its display text from Lang. Any value without a case falls back to
 * ToString.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class IqTypeTranslator
    {
        public static string Translate(this IqType enumValue)
        {
            switch (enumValue)
            {
                case IqType.OpenChannel:
                    return Lang.Enum_IqType_OpenChannel;
                case IqType.Pipe:
                    return Lang.Enum_IqType_Pipe;
                case IqType.SL3000:
                    return Lang.Enum_IqType_SL3000;
                case IqType.SL1500:
                    return Lang.Enum_IqType_SL1500;
                case IqType.SL500:
                    return Lang.Enum_IqType_SL500;
                // Unknown uses the shared Common_Unknown text rather than an Enum_IqType key.
                case IqType.Unknown:
                    return Lang.Common_Unknown;
            }
            // Any value with no case returns its name or number.
            return enumValue.ToString();
        }
    }
}
