/*
 * Turns values of the configuration's enums into display text for WPF bindings. Convert passes
 * every value to the static Translate, which tests the runtime type in turn and then either calls
 * that enum's Translate extension method or picks a Lang resource itself. A value of any other
 * type, or a member that no switch case lists, falls through to its ToString, and null gives an
 * empty string. ConvertBack always throws, so bindings through this converter can only run one
 * way.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Shows a value of the configuration's enums as its translated text, for the pull-downs of
    /// the editors. A value without a translator is shown by name.
    /// </summary>
    public sealed class EnumTranslationConverter : IValueConverter
    {
        /// <summary>
        /// targetType, parameter and culture are ignored, so the result is always a string,
        /// whatever the binding asks for.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Translate(value);
        }

        /// <summary>
        /// The translated text of a value of the configuration's enums.
        /// </summary>
        public static string Translate(object value)
        {
            // Every test uses "is" on the boxed value, so null fails all of them and reaches the
            // fallback at the end. A boxed enum has exactly one runtime type, so the order of the
            // tests does not change the result.
            if (value is ChannelType)
            {
                return ((ChannelType)value).Translate();
            }
            if (value is IqOrientation)
            {
                return ((IqOrientation)value).Translate();
            }
            if (value is IqSampleRateMode)
            {
                return ((IqSampleRateMode)value).Translate();
            }
            if (value is IndexVelocitySlType)
            {
                return ((IndexVelocitySlType)value).Translate();
            }
            if (value is AlignSampleToHour)
            {
                return ((AlignSampleToHour)value).Translate();
            }
            if (value is IqCoordinateSystem)
            {
                return ((IqCoordinateSystem)value).Translate();
            }
            if (value is AreaEquationType)
            {
                return ((AreaEquationType)value).Translate();
            }
            if (value is SurveyOrigin)
            {
                // Only LeftEdgeOfWater is checked. Every other value, including a number that the
                // enum does not define, shows the right-bank text.
                return (SurveyOrigin)value == SurveyOrigin.LeftEdgeOfWater ? Lang.Enum_SurveyOrigin_LeftBank : Lang.Enum_SurveyOrigin_RightBank;
            }
            if (value is MeanVelocityEquationType)
            {
                // A member with no case here leaves the switch without returning. It then drops to
                // the name fallback at the end instead of throwing, and the same holds for the
                // other switches below.
                switch ((MeanVelocityEquationType)value)
                {
                    case MeanVelocityEquationType.Theoretical:
                        return Lang.Enum_MeanVelocityEquationType_Theoretical;
                    case MeanVelocityEquationType.Index:
                        return Lang.Enum_MeanVelocityEquationType_Index;
                    case MeanVelocityEquationType.TheoreticalBeam1:
                        return Lang.Enum_MeanVelocityEquationType_TheoreticalBeam1;
                    case MeanVelocityEquationType.TheoreticalBeam2:
                        return Lang.Enum_MeanVelocityEquationType_TheoreticalBeam2;
                }
            }
            if (value is FlowInitializeVolume)
            {
                switch ((FlowInitializeVolume)value)
                {
                    case FlowInitializeVolume.Continuous:
                        return Lang.Enum_FlowInitializeVolume_Continuous;
                    case FlowInitializeVolume.Initialize:
                        return Lang.Enum_FlowInitializeVolume_Initialize;
                    case FlowInitializeVolume.Reset:
                        return Lang.Enum_FlowInitializeVolume_Reset;
                }
            }
            if (value is RealTimeOutputType)
            {
                switch ((RealTimeOutputType)value)
                {
                    // The resource names do not follow the member names, so check them here when
                    // changing the texts. For example, Analog shows the 4-20 mA text and Rs232
                    // shows the ASCII text.
                    case RealTimeOutputType.Ycp:
                        return Lang.Enum_RealTimeOutputType_SonTekbinary;
                    case RealTimeOutputType.Rs232:
                        return Lang.Enum_RealTimeOutputType_ASCIIoutputRS232;
                    case RealTimeOutputType.Analog:
                        return Lang.Enum_RealTimeOutputType_Analogoutput420mA;
                    case RealTimeOutputType.Sdi12:
                        return Lang.Enum_RealTimeOutputType_SDI12output;
                    case RealTimeOutputType.Modbus:
                        return Lang.Enum_RealTimeOutputType_Modbusoutput;
                }
            }
            if (value is ModbusParity)
            {
                switch ((ModbusParity)value)
                {
                    case ModbusParity.None:
                        return Lang.Enum_ModbusParity_None;
                    case ModbusParity.Odd:
                        return Lang.Enum_ModbusParity_Odd;
                    case ModbusParity.Even:
                        return Lang.Enum_ModbusParity_Even;
                }
            }
            if (value is ModbusFloatFormat)
            {
                // As with SurveyOrigin, only one member is tested, so any value other than
                // IeeeStandardFloatingPoint shows the inverse text.
                return (ModbusFloatFormat)value == ModbusFloatFormat.IeeeStandardFloatingPoint ? Lang.Enum_ModbusFloatFormat_IEEEstandardfloatingpoint : Lang.Enum_ModbusFloatFormat_Inversefloatingpoint;
            }
            if (value is SmartPageStatus)
            {
                return ((SmartPageStatus)value).Translate();
            }
            if (value is AnalogOutputType)
            {
                // Any value other than Current, including an undefined number, shows the voltage
                // text.
                return (AnalogOutputType)value == AnalogOutputType.Current ? Lang.Enum_AnalogOutputType_Current : Lang.Enum_AnalogOutputType_Voltage;
            }
            if (value is AnalogOutputVariable)
            {
                switch ((AnalogOutputVariable)value)
                {
                    // Apart from NoOutput, the members reuse the general Parameter_ resources
                    // rather than Enum_ ones, so changing those resources also changes these
                    // labels.
                    case AnalogOutputVariable.NoOutput:
                        return Lang.Enum_AnalogOutputVariable_NoData;
                    case AnalogOutputVariable.Flow:
                        return Lang.Parameter_Flow;
                    case AnalogOutputVariable.Stage:
                        return Lang.Parameter_Stage;
                    case AnalogOutputVariable.MeanVelocity:
                        return Lang.Parameter_Velocitymean;
                    case AnalogOutputVariable.VolumeTotal:
                        return Lang.Parameter_VolumeTotal;
                    case AnalogOutputVariable.Depth:
                        return Lang.Parameter_Depth;
                    case AnalogOutputVariable.Temperature:
                        return Lang.Parameter_Temperature;
                    case AnalogOutputVariable.SystemStatus:
                        return Lang.Parameter_SystemStatus;
                }
            }
            // This is the fallback for unhandled types and unlisted members. A defined member
            // shows its name, and an undefined numeric value cast to the enum shows its digits,
            // for example "7".
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// The text is shown only (one-way bindings).
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any binding that writes back through this converter gets a NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
