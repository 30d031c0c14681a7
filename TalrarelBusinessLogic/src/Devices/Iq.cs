/*
 * Holds the settings saved in a device workspace file and the enums shared by the device code. The
 * settings are the channel shape, the flow settings, the site-memory flag, and the water salinity,
 * temperature and sound-speed choices. A WorkspaceFile is built either from a live
 * DeviceConfiguration or from a file on disk that is read into a PropertyBag. SaveToFile writes
 * the same keys back through Serialize. The key names in the private constructor and in Serialize
 * must stay matched, or a saved file will not load its values again.
 */
using System;
using Talrarel.Globals;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.Devices
{
    public class WorkspaceFile
    {
        public ChannelShapeConfiguration ChannelShapeConfiguration { get; set; }

        public FlowSettingsConfiguration FlowSettingsConfiguration { get; set; }

        public bool UseSiteMemory { get; set; }

        public double WaterSalinity { get; set; }

        public IqTemperatureMode WaterTemperatureMode { get; set; }

        public double WaterTemperature { get; set; }

        public IqSoundSpeedMode WaterSoundSpeedMode { get; set; }

        public Int32 WaterSoundSpeed { get; set; }

        /// <summary>
        /// Takes every setting from the device configuration except UseSiteMemory, which the caller
        /// supplies, because DeviceConfiguration is not read for it here.
        /// </summary>
        public WorkspaceFile( DeviceConfiguration deviceConfiguration, bool useSiteMemory )
        {
            UseSiteMemory = useSiteMemory;
            ChannelShapeConfiguration = deviceConfiguration.ChannelShapeConfiguration;
            FlowSettingsConfiguration = deviceConfiguration.FlowSettingsConfiguration;
            WaterSalinity = deviceConfiguration.WaterSalinity;
            WaterTemperatureMode = deviceConfiguration.WaterTemperatureMode;
            WaterTemperature = deviceConfiguration.WaterTemperature;
            WaterSoundSpeedMode = deviceConfiguration.WaterSoundSpeedMode;
            WaterSoundSpeed = deviceConfiguration.WaterSoundSpeed;
        }

        /// <summary>
        /// Chains to the private constructor once PropertyBag.OpenExisting has read the file;
        /// nothing here catches a failure to open or parse it.
        /// </summary>
        public WorkspaceFile( string filePath )
            : this( PropertyBag.OpenExisting( filePath ) )
        {
        }

        private WorkspaceFile( PropertyBag serializationInfo )
        {
            // The second argument to each scalar getter is the fallback value, so an older file
            // without, say, WaterTemperature loads 20 and a file without WaterTemperatureMode
            // loads Measured.
            UseSiteMemory = serializationInfo.GetBoolean( "UseSiteMemory", true );
            // The two nested configurations have no fallback and are rebuilt from their own
            // sub-bags.
            ChannelShapeConfiguration = new ChannelShapeConfiguration( serializationInfo.GetPropertyBag( "ChannelShapeConfiguration" ) );
            FlowSettingsConfiguration = new FlowSettingsConfiguration( serializationInfo.GetPropertyBag( "FlowSettingsConfiguration" ) );
            WaterSalinity = serializationInfo.GetDouble( "WaterSalinity", 0 );
            WaterTemperatureMode = serializationInfo.GetEnum<IqTemperatureMode>( "WaterTemperatureMode", IqTemperatureMode.Measured );
            WaterTemperature = serializationInfo.GetDouble( "WaterTemperature", 20 );
            WaterSoundSpeedMode = serializationInfo.GetEnum<IqSoundSpeedMode>( "WaterSoundSpeedMode", IqSoundSpeedMode.Computed );
            // With the fallback mode Computed, the stored sound speed of 0 is loaded next to it.
            WaterSoundSpeed = serializationInfo.GetInt32( "WaterSoundSpeed", 0 );
        }

        public void SaveToFile( string filePath )
        {
            Serialize().SaveToFile( filePath );
        }

        /// <summary>
        /// Writes the same eight keys the private constructor reads, with each nested configuration
        /// stored as its own serialized bag.
        /// </summary>
        private PropertyBag Serialize()
        {
            var bag = new PropertyBag();

            bag.AddValue( "UseSiteMemory", UseSiteMemory );
            bag.AddValue( "ChannelShapeConfiguration", ChannelShapeConfiguration.Serialize() );
            bag.AddValue( "FlowSettingsConfiguration", FlowSettingsConfiguration.Serialize() );
            bag.AddValue( "WaterSalinity", WaterSalinity );
            // Enum values are added directly here and read back with GetEnum in the private
            // constructor.
            bag.AddValue( "WaterTemperatureMode", WaterTemperatureMode );
            bag.AddValue( "WaterTemperature", WaterTemperature );
            bag.AddValue( "WaterSoundSpeedMode", WaterSoundSpeedMode );
            bag.AddValue( "WaterSoundSpeed", WaterSoundSpeed );

            return bag;
        }
    }

    public enum AlignSampleToHour
    {
        DoNotAlign, StartsAtTheTopOfAnHour, EndsAtTheTopOfAnHour, DeployStartDateTime
    }

    public enum AnalogOutputType
    {
        Current, Voltage
    }

    public enum AnalogOutputVariable
    {
        NoOutput, Flow, Stage, MeanVelocity, VolumeTotal, Depth, Temperature, SystemStatus
    }

    public enum AreaEquationType
    {
        Quadratic, Power
    }

    public enum ChannelType
    {
        Irregular, TrapezoidOpen, TrapezoidClosed, RoundPipe, EllipsePipe, IrregularPipe, Equation, None
    }

    public enum FieldType
    {
        System, Standard, Elite, ServiceMode
    }

    public enum FlowInitializeVolume
    {
        Continuous, Initialize, Reset
    }

    /// <summary>
    /// Values are explicit and leave gaps (2, 5, 8 and 9 are unused), so the numbers rather than
    /// the order of the members define each value.
    /// </summary>
    public enum IndexVelocitySlType
    {
        VxMain = 0, VyMain = 1, VxCell = 3, VyCell = 4, VMain = 6, VCell = 7, Beam1 = 10, Beam2 = 11, Obs1McX = 12, Obs2McX = 13, Obs1IvcX = 14, Obs2IvcX = 15
    }

    public enum IndexVelocityType
    {
        VxMain = 0, VzMain = 2, VxBeam3 = 3, VxBeam4 = 4, AllVx = 5, Beam1 = 10, Beam2 = 11, Beam3 = 12, Beam4 = 13
    }

    public enum InstrumentBoardVersion
    {
        Unknown, I6AndEarlier, I7
    }

    public enum IqCoordinateSystem
    {
        Xyz, Beam
    }

    public enum IqOrientation
    {
        UpLooking, DownLooking, SideLookingRight, SideLookingLeft
    }

    public enum IqSampleRateMode
    {
        Default, Reduced, Custom
    }

    public enum IqSoundSpeedMode
    {
        /// <summary>
        /// Computed is 0, so default(IqSoundSpeedMode) is Computed, which matches the fallback used
        /// when loading a workspace file.
        /// </summary>
        Computed = 0, Fixed
    }

    public enum IqTemperatureMode
    {
        /// <summary>
        /// User is 0, so default(IqTemperatureMode) is User, although the workspace loader falls
        /// back to Measured.
        /// </summary>
        User, Measured
    }

    public enum IqType
    {
        OpenChannel, Pipe, SL3000, SL1500, SL500, Unknown, VectrinoPlus2, VectrinoNano, VectrinoProfilerNano
    }

    public enum MeanVelocityEquationType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 of this enum matches no named member.
        /// </summary>
        Theoretical = 1, Index, TheoreticalBeam1, TheoreticalBeam2
    }

    public enum ModbusBaudRate
    {
        BaudRate0, BaudRate1, BaudRate2, BaudRate3, BaudRate4, BaudRate5, BaudRate6, BaudRate7, BaudRate8, BaudRate9, BaudRate10, BaudRate11
    }

    public enum ModbusFloatFormat
    {
        IeeeStandardFloatingPoint, InverseFloatingPoint
    }

    public enum ModbusParity
    {
        None, Odd, Even
    }

    public enum OperationStatusHandlerReportType
    {
        CheckAbort, ReportProgress, ReportStatus
    }

    public enum ProfileDataExport
    {
        GoodCellsOnly, AllCells
    }

    public enum RealTimeOutputType
    {
        Ycp, Rs232, Analog, Sdi12, Modbus
    }

    public enum ScanBaudRatesBelow57600
    {
        Always = 0, AskIfNoDevicesFound, Never
    }

    /// <summary>
    /// Stored as a byte, with explicit values in three separate ranges (0–6, 101–103 and 201); the
    /// leading zeros are plain decimal literals.
    /// </summary>
    public enum SmartPageStatus : byte
    {
        CommonNotSet = 00,
        SystemInfoRecorderUnder5Percent = 01,
        StandardSettingsFileNameNotSpecified = 02,
        FlowSettingsMeanVelocityParametersInvalid = 03,
        ChannelSettingsInvalidChannelDefinition = 04,
        FlowSettingsMeanVelocityEquationTypeNotValid = 05,
        FlowIntervalDurationSettingsNotValid = 06,
        CommonSettingsNotVerified = 101,
        SystemInfoRecorderUnder10Percent = 102,
        StandardSettingsSiteNameNotSpecified = 103,
        CommonOk = 201,
    }

    public enum SurveyOrigin
    {
        LeftEdgeOfWater, RightEdgeOfWater
    }
}
