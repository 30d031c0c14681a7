/*
 * Turns a DeviceConfiguration into text for a read-only viewer. The constructor formats every
 * setting once into Section objects holding label and value pairs, and the view only binds to the
 * finished strings. Numbers use the current culture, measured values are converted from base units
 * to the current display units and given their abbreviation, and booleans and enums become
 * localized words. Because everything is formatted at construction, later changes to the
 * configuration or to the display units do not reach a viewer that is already open.
 */
namespace Talrarel.UI.Dialogs.RecordedFileConfigurationViewer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Framework.Units;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Views.SystemConfiguration.Editors;

    /// <summary>
    /// The system configuration that a recorded file was made with (and its workspace file's
    /// changes), as sections of named values in the display units.
    /// </summary>
    public sealed class RecordedFileConfigurationViewerDialogModel : ControlModelBase
    {
        /// <summary>
        /// All the work happens here; the properties have private setters and are never changed
        /// after the constructor.
        /// </summary>
        public RecordedFileConfigurationViewerDialogModel(IResolver resolver, string fileName, DeviceConfiguration deviceConfiguration)
            : base(resolver)
        {
            FileName = fileName;
            // For a fileName of a.dat, the title ends in " - a.dat".
            Title = Lang.RecorderFileConfigurationViewer_Title + " - " + fileName;

            var channel = deviceConfiguration.ChannelShapeConfiguration;
            var flow = deviceConfiguration.FlowSettingsConfiguration;
            // The display units are read once here, and every Value call below converts with the
            // units they hold at this moment.
            var units = PresentationConstants.DisplayUnits;

            // Eight sections in a fixed display order. Each Row pairs a localized label with an
            // already formatted string. A velocity, flow or stage threshold whose Use flag is off
            // shows the word No instead of a value. Any survey origin other than the left edge of
            // water shows the right bank text. Position and cell distances use the depth units.
            // Modbus address goes through Number, while the SDI-12 address is shown as stored.
            Sections = new ReadOnlyCollection<Section>(new[]
            {
                new Section(Lang.SystemInformationSection_Title,
                    Row(Lang.AreaEquationEditor_Type, deviceConfiguration.InstrumentName),
                    Row(Lang.Parameter_Serialnumber, deviceConfiguration.SerialNumber),
                    Row(Lang.Parameter_Firmwareversion, deviceConfiguration.FirmwareVersion)),
                new Section(Lang.SiteDetailsSection_Title,
                    Row(Lang.SiteDetailsSection_Filename, deviceConfiguration.FileName),
                    Row(Lang.SiteDetailsSection_Sitename, deviceConfiguration.SiteName),
                    Row(Lang.SiteDetailsSection_Operatorname, deviceConfiguration.OperatorName),
                    Row(Lang.SiteDetailsSection_Comments, deviceConfiguration.Comments)),
                new Section(Lang.DataCollectionScheduleSection_Title,
                    Row(Lang.Parameter_Sampleintervalsec, Number(deviceConfiguration.SampleInterval)),
                    Row(Lang.Parameter_Sampledurationsec, Number(deviceConfiguration.SampleDuration)),
                    Row(Lang.DataCollectionScheduleSection_Alignsampletohour, deviceConfiguration.AlignSampleToHour.Translate()),
                    Row(Lang.DataCollectionScheduleSection_RecordMultiCelldata, Number(deviceConfiguration.RecordSubsampleProfiles)),
                    Row(Lang.DataCollectionScheduleSection_RecordBeamCheckData, Number(deviceConfiguration.RecordBeamCheckProfiles)),
                    Row(Lang.DataCollectionScheduleSection_RecordExtendedDiagnosticsData, YesNo(deviceConfiguration.RecordAdpFile))),
                new Section(Lang.TemperatureSalinitySection_Title,
                    Row(Lang.Parameter_Watersalinityppt, Number(deviceConfiguration.WaterSalinity)),
                    Row(Lang.Parameter_WaterTemperatureMode, deviceConfiguration.WaterTemperatureMode.Translate()),
                    Row(Lang.Parameter_WaterUserTemperature, Value(deviceConfiguration.WaterTemperature, units.TemperatureUnits)),
                    Row(Lang.Parameter_WaterSoundSpeedMode, deviceConfiguration.WaterSoundSpeedMode.Translate()),
                    Row(Lang.Parameter_WaterFixedSoundSpeed, Value(deviceConfiguration.WaterSoundSpeed, units.SoundSpeedUnits))),
                new Section(Lang.ChannelShapeSection_Title,
                    Row(Lang.ChannelShapeSection_Geometrytype, channel.ChannelType.Translate()),
                    Row(Lang.ChannelShapeSection_Surveyorigin, channel.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater ? Lang.Enum_SurveyOrigin_LeftBank : Lang.Enum_SurveyOrigin_RightBank),
                    Row(Lang.ChannelShapeSection_IqOrientation, channel.IqOrientation.Translate()),
                    Row(Lang.ChannelShapeSection_InstrumentY, Value(channel.ChannelInstrumentPosition.Y, units.DepthUnits)),
                    Row(Lang.ChannelShapeSection_InstrumentZ, Value(channel.ChannelInstrumentPosition.Z, units.DepthUnits)),
                    Row(Lang.Parameter_HeadingOffset, Number(channel.HeadingOffsetDegrees))),
                new Section(Lang.VelocityConfigurationSection_Title,
                    Row(Lang.VelocityConfigurationSection_SlCellStart, Value(channel.SideLookingCellBegin, units.DepthUnits)),
                    Row(Lang.VelocityConfigurationSection_SlCellEnd, Value(channel.SideLookingCellEnd, units.DepthUnits)),
                    Row(Lang.VelocityConfigurationSection_SideLookingNumberOfCells, Number(channel.SideLookingNumberOfCells)),
                    Row(Lang.VelocityConfigurationSection_SideLookingBlankingDistance, Value(channel.SideLookingBlankingDistance, units.DepthUnits)),
                    Row(Lang.VelocityConfigurationSection_SideLookingMultiCellBeginDistance, Value(channel.SideLookingMultiCellBeginDistance, units.DepthUnits)),
                    Row(Lang.VelocityConfigurationSection_SideLookingCellSize, Value(channel.SideLookingCellSize, units.DepthUnits))),
                new Section(Lang.FlowSettingsSection_Title,
                    Row(Lang.FlowSettingsSection_MeanVelocityEquationType, EnumTranslationConverter.Translate(flow.MeanVelocityEquationType)),
                    Row(Lang.FlowSettingsSection_VelocityThreshold, flow.UseVelocityThreshold ? Value(flow.VelocityThreshold, units.VelocityUnits) : Lang.Common_No),
                    Row(Lang.FlowSettingsSection_FlowThreshold, flow.UseFlowThreshold ? Value(flow.FlowThreshold, units.FlowUnits) : Lang.Common_No),
                    Row(Lang.FlowSettingsSection_StageThreshold, flow.UseStageThreshold ? Value(flow.StageThreshold, units.DepthUnits) : Lang.Common_No),
                    Row(Lang.FlowSettingsSection_UseReverseFlow, YesNo(flow.UseReverseFlow)),
                    Row(Lang.FlowSettingsSection_UseVelocityFilter, YesNo(flow.UseVelocityFilter)),
                    Row(Lang.FlowSettingsSection_UseSnrFilter, YesNo(flow.UseSnrFilter))),
                new Section(Lang.RealTimeOutputSection_Title,
                    Row(Lang.RealTimeOutputSection_Outputtype, EnumTranslationConverter.Translate(deviceConfiguration.RealTimeOutputType)),
                    Row(Lang.RealTimeOutputSection_OutputCoordinateSystem, deviceConfiguration.OutputCoordinateSystem.Translate()),
                    Row(Lang.RealTimeOutputSection_Modbusaddress, Number(deviceConfiguration.ModbusAddress)),
                    Row(Lang.RealTimeOutputSection_SDI12address, deviceConfiguration.Sdi12Address))
            });
        }

        public string FileName { get; private set; }

        public string Title { get; private set; }

        /// <summary>
        /// Read-only both as a property and as a collection, so the view cannot add or remove
        /// sections.
        /// </summary>
        public ReadOnlyCollection<Section> Sections { get; private set; }

        /// <summary>
        /// A titled group of named values.
        /// </summary>
        public sealed class Section
        {
            /// <summary>
            /// Only code in this assembly can build sections. Rows wraps the params array, which
            /// every call in this class creates fresh, so nothing else holds a reference to it. A
            /// call with no rows gives an empty collection.
            /// </summary>
            internal Section(string title, params KeyValuePair<string, string>[] rows)
            {
                Title = title;
                Rows = new ReadOnlyCollection<KeyValuePair<string, string>>(rows);
            }

            public string Title { get; private set; }

            public ReadOnlyCollection<KeyValuePair<string, string>> Rows { get; private set; }
        }

        /// <summary>
        /// Null values become empty text so every row shows a string; for example, a configuration
        /// without comments gives an empty Comments row.
        /// </summary>
        private static KeyValuePair<string, string> Row(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value ?? "");
        }

        /// <summary>
        /// Uses the current culture's decimal separator and the default numeric format with no
        /// rounding step, so 0.5 shows as 0,5 under a culture that uses a comma.
        /// </summary>
        private static string Number(double value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        private static string YesNo(bool value)
        {
            return value ? Lang.Common_Yes : Lang.Common_No;
        }

        /// <summary>
        /// A base-unit value in the given display unit with its abbreviation; empty when unset
        /// (NaN).
        /// </summary>
        private static string Value(double value, IUnitOfMeasurement unit)
        {
            // NaN marks an unset value; returning early keeps "NaN" and a unit out of the grid.
            if (double.IsNaN(value))
            {
                return "";
            }
            // The format 0.### keeps at most three decimals and drops trailing zeros: a converted
            // 1.23456 shows as 1.235 and 2.0 shows as 2, followed by a space and the unit
            // abbreviation.
            return unit.ConvertFromBaseUnit(value).ToString("0.###", CultureInfo.CurrentCulture) + " " + unit.Abbreviation;
        }
    }
}
