/*
 * Turns a ChannelCheckAxisLabelEnum value into localized display text through an extension method,
 * reusing the BeamCheck x-axis resource strings so both views show the same axis labels.
 */
using Talrarel.Globals.Localization;
using Talrarel.UI.Views.BeamCheck;

namespace Talrarel.UI.Views.ChannelCheck
{
    public static class ChannelCheckAxisLabelTranslator
    {
        public static string Translate(this ChannelCheckAxisLabelEnum enumValue)
        {
            switch (enumValue)
            {
                case (ChannelCheckAxisLabelEnum.SNR):
                    {
                        // Because these keys are shared, editing an Enum_BeamCheckXAxis resource
                        // changes labels in both the BeamCheck and ChannelCheck views.
                        return Lang.Enum_BeamCheckXAxis_SNR;
                    }
                case (ChannelCheckAxisLabelEnum.Amplitude):
                    {
                        return Lang.Enum_BeamCheckXAxis_Amplitude;
                    }
                case (ChannelCheckAxisLabelEnum.Range):
                    {
                        return Lang.Enum_BeamCheckXAxis_Range;
                    }
                default:
                    // Any other value yields its enum name, or its number if undefined.
                    return enumValue.ToString();
            }
        }
    }
}
