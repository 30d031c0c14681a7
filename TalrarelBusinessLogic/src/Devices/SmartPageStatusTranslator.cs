/*
 * Turns a SmartPageStatus into the localized text for its section through one switch, written as
 * an extension method so callers can write status.Translate(). Each named status returns its own
 * Lang resource, and a few statuses share one. Anything else falls to the unknown error code text,
 * so the method always returns a string and never throws for an unexpected value.
 */
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Maps a smart page status to the localized message shown beside its section. Values without
    /// a case show the unknown error code text.
    /// </summary>
    public static class SmartPageStatusTranslator
    {
        public static string Translate(this SmartPageStatus enumValue)
        {
            switch (enumValue)
            {
                case SmartPageStatus.CommonNotSet:
                    return Lang.Enum_SmartPageStatus_Notspecified;
                case SmartPageStatus.SystemInfoRecorderUnder5Percent:
                    return Lang.Enum_SmartPageStatus_Recorderfreespaceunder5;
                case SmartPageStatus.StandardSettingsFileNameNotSpecified:
                    return Lang.Enum_SmartPageStatus_Filenamenotspecified;
                case SmartPageStatus.FlowSettingsMeanVelocityParametersInvalid:
                    return Lang.Enum_SmartPageStatus_Indexvelocitycoefficients;
                // Three different channel and flow setting faults show the same invalid channel
                // configuration text, so the message alone cannot tell the user which one
                // occurred.
                case SmartPageStatus.ChannelSettingsInvalidChannelDefinition:
                case SmartPageStatus.FlowSettingsMeanVelocityEquationTypeNotValid:
                case SmartPageStatus.FlowIntervalDurationSettingsNotValid:
                    return Lang.Enum_SmartPageStatus_Invalidchannelconfiguration;
                case SmartPageStatus.CommonSettingsNotVerified:
                    return Lang.Enum_SmartPageStatus_verifycurrentsettings;
                case SmartPageStatus.SystemInfoRecorderUnder10Percent:
                    return Lang.Enum_SmartPageStatus_Recorderfreespaceunder10;
                case SmartPageStatus.StandardSettingsSiteNameNotSpecified:
                    return Lang.Enum_SmartPageStatus_Sitenamenotspecified;
                case SmartPageStatus.CommonOk:
                    return Lang.Enum_SmartPageStatus_sectionOK;
                // Also reached by any integer cast to SmartPageStatus that has no named case.
                default:
                    return Lang.Enum_SmartPageStatus_Unknownerrorcode;
            }
        }
    }
}
