/*
 * Turns each AlignSampleToHour value into its display text from the Lang localization resources.
 * Any value without a case falls back to its ToString form.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public static class AlignSampleToHourTranslator
    {
        public static string Translate(this AlignSampleToHour enumValue)
        {
            switch (enumValue)
            {
                case AlignSampleToHour.DoNotAlign:
                    return Lang.Enum_AlignSampleToHour_Donotalign;
                case AlignSampleToHour.StartsAtTheTopOfAnHour:
                    return Lang.Enum_AlignSampleToHour_Samplestartsatthetopofanhour;
                case AlignSampleToHour.EndsAtTheTopOfAnHour:
                    return Lang.Enum_AlignSampleToHour_Sampleendsatthetopofanhour;
                // DeployStartDateTime's resource key keeps the member name as it is, unlike the
                // three keys above.
                case AlignSampleToHour.DeployStartDateTime:
                    return Lang.Enum_AlignSampleToHour_DeployStartDateTime;
                // A value with no matching case returns its member name, or its number for an
                // unnamed cast, rather than throwing.
                default:
                    return enumValue.ToString();
            }
        }
    }
}
