/*
 * Holds one instrument's configuration and moves it between three sources: a live sensor session,
 * the sensor info of a recorded data file, and a saved property-bag file. Loading from a sensor
 * reads the IQSetup, Info and Setup structures field by field, and the instrument's firmware
 * number decides for each field whether the device value or a fixed default is used. Smart page
 * statuses are then derived to mark each settings page as valid, unverified or invalid.
 * SaveToDevice writes the fields back under similar version gates, while Serialize and the private
 * PropertyBag constructor form the file round trip that Clone and IsEqual reuse. Geometry checks
 * are delegated to DeviceConfigurationHelper, which reads this object, so the channel shape and
 * flow settings objects must exist before statuses are recalculated.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Persistence;
using Components3;
using Taltevan.C3;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Stores an instrument configuration </summary>
    public class DeviceConfiguration
    {
        /// <summary>
        /// NaNToInvalidMeters substitutes this value for NaN. InvalidMetersToNaN treats any
        /// magnitude above 199999 as invalid, so this value survives a round trip: NaN becomes
        /// 200000, and 200000 reads back as NaN.
        /// </summary>
        internal const double InvalidValueMetersOnSubmit = 200000;
        internal const double InvalidValueMetersBottomRange = 200000;
        public const int MaxNumberOfIrregularPoints = 100;
        public const int MaxNumberOfIrregularPipePoints = 100;
        public const int MaxNumberOfAreaEquations = 8;
        internal const int UndefinedAreaEquationType = 255;
        /// <summary>
        /// Sets how many aoSetup array slots are read from the sensor, written back and rebuilt
        /// from a file. SaveToDevice throws if AnalogOutputChannels holds fewer entries than this.
        /// </summary>
        public const int NumberOfAnalogOutputChannels = 4;
        /// <summary>
        /// Governs every beam loop. The per-model default tables in the file constructor list
        /// exactly five values per beam property, so those tables must grow if this number does.
        /// </summary>
        public const int NumberofBeams = 5;
        /// <summary>
        /// Firmware number from which the pipe option flag is read from the instrument and
        /// IsPipeFirmware reports true. Below it the option is forced off.
        /// </summary>
        internal const int MinimumPipeFirmwareVersion = 130;
        internal const int MinimiumSideLookingFirmwareVersion = 170;

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public IqType IqType { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public ushort InstrumentVersion { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public ushort IqBoxVersion { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public ushort IqBoxFlags { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public bool IsIqBoxPresent { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public bool IsIqBoxHas4To20 { get; private set; }
        
        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public string FlowDisplayStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public bool IsEliteOptionEnabled { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public bool IsPipeOptionEnabled { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 1
        /// </summary>
        public bool IsSideLooking { get; private set; }

        /// <summary>
        /// A protocol property. 
        /// </summary>
        public string InstrumentName
        {
            get
            {
                // A known type is shown by its translated name. Only Unknown falls back to the
                // elite flag, which picks the Plus or the Std label.
                if (IqType != IqType.Unknown)
                {
                    return IqTypeTranslator.Translate(IqType);
                }
                return IsEliteOptionEnabled ? Lang.Common_IQPlus : Lang.Common_IQStd;
            }
        }

        public bool HasLoadingError { get; set; }

        public string LoadingErrorString { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public bool IsAnalogOutputOptionEnabled { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public bool StandardSettingsChanged { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public string OperatorName { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public string EstimatedBatteryLife { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int SampleDuration { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int SampleInterval { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int MaxFileSize { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public bool ShowMaxFileSize { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double BatteryVoltage { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double BatteryCapacity { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public AlignSampleToHour AlignSampleToHour { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double WaterSalinity { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double WaterUserSensorDepth { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public IqCoordinateSystem OutputCoordinateSystem { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public bool IsOutputCoordinateSystemEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public DateTime DeployStartingDateTime { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public bool IsDeployable { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public IqTemperatureMode WaterTemperatureMode { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public double WaterTemperature { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2 
        /// </summary>		 
        public bool IsTemperatureEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public IqSoundSpeedMode WaterSoundSpeedMode { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public int WaterSoundSpeed { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>		 
        public bool IsSoundSpeedEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public IqSampleRateMode SampleRateMode { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int RecordSubsampleProfiles { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int RecordBeamCheckProfiles { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int SubSampleInterval { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public bool RecordAdpFile { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        
        public bool IsRecorderEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public bool IsIndexing { get; set; }
        
        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public bool IsIndexingEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public DateTime IndexStartTime { get; set; }
        
        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int OriginalSampleDuration { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int OriginalSampleInterval { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public RealTimeOutputType OriginalRealTimeOutputType { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public AlignSampleToHour OriginalAlignSampleToHour { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int OriginalBeamCheckInterval { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int IndexDuration { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int IndexInterval { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public int IndexTimeSpan { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public bool IsChannelChecking { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 5
        /// </summary>
        public bool IsChannelCheckEnabled { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double VerticalBeamPercentGood { get; set; }
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int MaxHoursNoPressureAdjust { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public int MaxMinutesContinuosVolumeIsSaved { get; set; }
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double MaximumSystemTiltWarning { get; set; }
        
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double MaximumSystemTiltChangeWarning { get; set; }
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double MaximumTemperatureWarning { get; set; }
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double MinimumTemperatureWarning { get; set; }
        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public double MaximumBeamSnrDifferenceWarning { get; set; }

        /// <summary>
        /// A protocol property. Protocol version 2
        /// </summary>
        public RealTimeOutputType RealTimeOutputType { get; set; }

        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public bool ChannelShapeChanged { get; set; }

        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public ChannelShapeConfiguration ChannelShapeConfiguration { get; set; }

        /// <summary>
        /// Reads through ChannelShapeConfiguration, so it throws a NullReferenceException if that
        /// property has been set to null. Every constructor here assigns it.
        /// </summary>
        public ChannelType ChannelType { get { return ChannelShapeConfiguration.ChannelType; } }
        
        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public bool FlowSettingsChanged { get; set; }

        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public FlowSettingsConfiguration FlowSettingsConfiguration { get; set; }

        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public bool RealTimeOutputSettingsChanged { get; set; }

        /// <summary>
        /// A protocol structure. Protocol version 2
        /// </summary>
        public UnitsConfiguration UnitsConfiguration { get; set; }

        /// <summary>
        /// Modbus settings.
        /// </summary>
        public int ModbusAddress { get; set; }

        /// <summary>
        /// Modbus settings.
        /// </summary>
        public ModbusBaudRate ModbusBaudRate { get; set; }
        /// <summary>
        /// Modbus settings.
        /// </summary>
        public ModbusParity ModbusParity { get; set; }

        /// <summary>
        /// Modbus settings.
        /// </summary>
        public ModbusFloatFormat ModbusFloatFormat { get; set; }

        /// <summary>
        /// SDI-12 settings.
        /// </summary>
        public string Sdi12Address { get; set; }

        /// <summary>
        /// Analog output type.
        /// </summary>
        public AnalogOutputType AnalogOutputType { get; set; }

        /// <summary>
        /// Analog output.
        /// </summary>
        public AnalogOutputChannelConfiguration[] AnalogOutputChannels { get; set; }

        /// <summary>
        /// Beam info
        /// </summary>
        public BeamInfoConfiguration[] BeamInfo { get; set; }

        /// <summary>
        /// A protocol property.
        /// Available in TerraSync on IQ. Uses recorder info's which is why there is no set
        /// operation.
        /// </summary>
        public double? FreeSpacePercent { get; private set; }
        
        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageSystemInfoStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageStandardSettingsStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageDataCollectionScheduleStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageChannelShapeStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageFlowSettingsStatus { get; private set; }

        /// <summary>
        /// A protocol property. Protocol version x
        /// </summary>
        public SmartPageStatus SmartPageRealTimeOutputSettingsStatus { get; private set; }

        /// <summary>
        /// A protocol structure. Protocol version x
        /// </summary>
        public IqState IqState { get; private set; }

        /// <summary>
        /// Returns true if any of the device configuracion property of type SmartPageStatus changed
        /// since initialization.
        /// </summary>
        public bool HasSmartPageStatusChanges
        {
            get
            {
                // Each status is compared with the value read from the IQSetup structure before
                // RecalculateSmartPageStatuses ran, so this is true when recomputation disagrees
                // with what the instrument stored. The data collection schedule status has no
                // stored counterpart and takes no part. Objects built from a saved file never
                // assign the originals, so those stay at the enum's zero value.
                return (_originalSmartPageSystemInfoStatus != SmartPageSystemInfoStatus) || 
                       (_originalSmartPageStandardSettingsStatus != SmartPageStandardSettingsStatus) || 
                       (_originalSmartPageChannelShapeStatus != SmartPageChannelShapeStatus) || 
                       (_originalSmartPageFlowSettingsStatus != SmartPageFlowSettingsStatus) || 
                       (_originalSmartPageRealTimeOutputSettingsStatus != SmartPageRealTimeOutputSettingsStatus);
            }
        }

        /// <summary>
        /// Stores the initial loaded values of the protocol property.
        /// </summary>
        private SmartPageStatus _originalSmartPageSystemInfoStatus;

        /// <summary>
        /// Stores the initial loaded values of the protocol property.
        /// </summary>
        private SmartPageStatus _originalSmartPageStandardSettingsStatus;

        /// <summary>
        /// Stores the initial loaded values of the protocol property.
        /// </summary>
        private SmartPageStatus _originalSmartPageChannelShapeStatus;
        /// <summary>
        /// Stores the initial loaded values of the protocol property.
        /// </summary>
        private SmartPageStatus _originalSmartPageFlowSettingsStatus;
        /// <summary>
        /// Stores the initial loaded values of the protocol property.
        /// </summary>
        private SmartPageStatus _originalSmartPageRealTimeOutputSettingsStatus;

        /// <summary>
        /// True if the Setup structure is found on the sensor.
        /// False if no SetupStruct is found on the sensor.
        /// </summary>		
        public bool HasSetupStructure { get; private set; }

        /// <summary>
        /// True if instrument has pipe firmware.
        /// </summary>		
        public bool IsPipeFirmware
        {
            get
            {
                // Zero is also the version held by configurations loaded from a saved file or made
                // by Clone, because neither path restores InstrumentVersion, so those objects
                // report pipe firmware as well. Otherwise 129 gives false and 130 gives true.
                if (InstrumentVersion == 0)
                {
                    // simulation from sensor cannot return valid firmware version
                    return true;
                }
                return InstrumentVersion >= MinimumPipeFirmwareVersion;
            }
        }

        /// <summary>
        /// Creates a DeviceConfiguration from the information in the instrument.
        /// </summary>
		public DeviceConfiguration(RealtimeSession realTimeSession)
        {
            // Reads every setup field first. This throws NonfatalApplicationException for an
            // unknown or unsupported instrument type before the free space or iqState requests are
            // made.
            ReadConfigurationFromSensorInfo(realTimeSession.sensorInfo);
            FreeSpacePercent = GetFreeSpacePercent(realTimeSession);
            // Runs again now that FreeSpacePercent is known, so the system info status reflects
            // the recorder's space. The pass inside ReadConfigurationFromSensorInfo still saw a
            // null FreeSpacePercent and produced CommonOk there.
            RecalculateSmartPageStatuses();

            // Asks the live device for the IqState variable, passing 3000 as the timeout argument.
            // A null reply ends construction without calling ReadIqBoxConfiguration, so the IqBox
            // properties are never assigned and FlowDisplayStatus stays null rather than holding
            // the not-present text.
            YtsFixedValue iqState = realTimeSession.ycp.GetVarValue("IqState", null, 3000);
            if (iqState == null)
            {
                return;
            }
            var uFirmwareVersion = realTimeSession.sensorInfo.SystemInfo.InstrumentVersion;
            // The IqState built here only fills the IqBox properties. The IqState property itself
            // was already set from the sensor info structure inside
            // ReadConfigurationFromSensorInfo.
            var ycpIqState = new IqState(iqState, uFirmwareVersion);
            ReadIqBoxConfiguration(ycpIqState, uFirmwareVersion);
        }

        /// <summary>
        /// Builds the configuration from a recorded data file's sensor info. No recorder is
        /// queried, so FreeSpacePercent stays null and the system info status computed during the
        /// read is CommonOk.
        /// </summary>
        public DeviceConfiguration(Components3.YdfDataSession dataSession)
        {
            ReadConfigurationFromSensorInfo(dataSession.SensorInfo);

            // A data file without an iqState structure keeps the IqBox fields at their defaults.
            var iqState = dataSession.SensorInfo.get_Structures("iqState");
            if (iqState == null)
            {
                return;
            }
            var uFirmwareVersion = dataSession.SensorInfo.SystemInfo.InstrumentVersion;

            var ycpIqState = new IqState(iqState, uFirmwareVersion);
            ReadIqBoxConfiguration(ycpIqState, uFirmwareVersion);
        }

        private void ReadIqBoxConfiguration(IqState iqState, ushort uFirmwareVersion)
        {
            // Starts from the not-present state, so firmware below 104 or a flags value of zero
            // leaves the box reported as absent. Flags of 1 or more mean a box is attached, and
            // exactly 3 adds the 4-20 output.
            IqBoxVersion = 0;
            IqBoxFlags = 0;
            IsIqBoxPresent = false;
            IsIqBoxHas4To20 = false;
            FlowDisplayStatus = Lang.SystemInformationSection_NotPresent;
            
            if (uFirmwareVersion >= 104)
            {
                IqBoxVersion = iqState.IqBoxVersion;
                IqBoxFlags = iqState.IqBoxFlags;
                if (IqBoxFlags >= 1)
                {
                    IsIqBoxPresent = true;
                    IsIqBoxHas4To20 = IqBoxFlags == 3;

                    // The box version is shown scaled by 0.01. For example, flags 3 and version
                    // 215 produce the analog-output text formatted with 2.15, and flags 1 with the
                    // same version produce the standard-display text.
                    FlowDisplayStatus = String.Format(Lang.SystemInformationSection_StandardDisplayPresent, IqBoxVersion * 0.01);
                    // When present, the analog output text replaces the standard display text, so
                    // a box with 4-20 shows only the analog output line.
                    if (IsIqBoxHas4To20)
                    {
                        FlowDisplayStatus = String.Format(Lang.SystemInformationSection_AnalogOutputPresent, IqBoxVersion * 0.01);
                    }
                }
            }
        }

        void ReadConfigurationFromSensorInfo(YssSensorInfo sensorInfo)
        {
            // Each firmware gate below compares InstrumentVersion as a plain integer. Values under
            // 1000 carry two implied decimals and larger ones carry three, so 204 means 2.04 and
            // 2202 means 2.202. Fields newer than the running firmware get fixed defaults instead.
            // The method ends by recomputing statuses and applying the pre-2.210 channel-shape
            // adjustment, and those two steps must stay last because they depend on everything
            // loaded before them.
            IqType = GetIqTypeFromSensorInfo(sensorInfo);

            // The type is validated before any other field is read, so an unknown or unsupported
            // instrument fails with only IqType assigned.
            if (IqType == IqType.Unknown)
            {
                throw new NonfatalApplicationException(Lang.Exceptions_ErrorReadingInstrumentType);
            }

            if (!GlobalUtilities.CheckInstrumentIsSupported(IqType.ToString()))
            {
                throw new NonfatalApplicationException(Lang.Exceptions_Wronginstrumenttype);
            }

            // Side-looking is derived from the type rather than read. The file constructor repeats
            // the same rule, so both places must list the same three models.
            IsSideLooking = (IqType == IqType.SL1500) || (IqType == IqType.SL3000) || (IqType == IqType.SL500);

            SerialNumber = sensorInfo.SystemInfo.SerialNumber;
            if (sensorInfo.SystemInfo.InstrumentVersion < 1000)
            {
                // Formatting uses the invariant culture so the decimal point never becomes a
                // comma. For example, 204 becomes 2.04 and 3106 becomes 3.106.
                FirmwareVersion = (sensorInfo.SystemInfo.InstrumentVersion / 100.0).ToString("0.00", NumberFormatInfo.InvariantInfo);
            }
            else
            {
                FirmwareVersion = (sensorInfo.SystemInfo.InstrumentVersion / 1000.0).ToString("0.000", NumberFormatInfo.InvariantInfo);
            }

            InstrumentVersion = sensorInfo.SystemInfo.InstrumentVersion;

            // The Info boolean comes back as a byte, and any nonzero value counts as enabled.
            IsEliteOptionEnabled = !(0 == (Byte)sensorInfo.get_Structures("Info").Get("applicationOptions.enableIqElite", "", (byte)ValueTypes.Boolean));

            // The analog output option is not read from the instrument and is always enabled when
            // loading from a sensor. Only a saved file can restore false.
            IsAnalogOutputOptionEnabled = true;
            if (InstrumentVersion >= MinimumPipeFirmwareVersion)
            {
                IsPipeOptionEnabled = !(0 == (byte)sensorInfo.get_Structures("Info").Get("applicationOptions.enableIqPipe", "", (byte)ValueTypes.Boolean));
            }
            else
            {
                IsPipeOptionEnabled = false;
            }

            YtsFixedValue structIQSetup = sensorInfo.get_Structures("IQSetup");

            // The changed flags are stored as integers, and nonzero means true. They decide the
            // verified or not-verified branches in RecalculateSmartPageStatuses.
            StandardSettingsChanged = !( 0 == (int)structIQSetup.Get("basicSetup.standardSettingsChanged", "", (byte)ValueTypes.Int));

            FileName = (String)structIQSetup.Get("basicSetup.fileName", "", (byte)ValueTypes.StringFixed);
            SiteName = (String)structIQSetup.Get("basicSetup.siteName", "", (byte)ValueTypes.StringFixed);
            // Only the operator name passes through DbNullReplace, which turns a database null
            // into an empty string before the string cast.
            OperatorName = (String)structIQSetup.Get("basicSetup.operatorName", "", (byte)ValueTypes.StringFixed).DbNullReplace("");
             
            Comments = (String)structIQSetup.Get("basicSetup.userComments", "", (byte)ValueTypes.StringFixed);
            // Duration and interval are requested in the IQ time unit. SaveToDevice writes them
            // back with the same unit name, so they round-trip in that unit.
            SampleDuration = (Int32)structIQSetup.Get("basicSetup.flowSampleDuration", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
            SampleInterval = (Int32)structIQSetup.Get("basicSetup.flowSampleInterval", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);

            if (sensorInfo.SystemInfo.InstrumentVersion >= 202)
            {
                // The raw field is divided by 10 with integer truncation, and SaveToDevice
                // multiplies by 10. So a raw 55 reads as 5 and is written back as 50, and raw
                // values from 0 to 19 all end up as 1 after the clamp below.
                MaxFileSize = (Int32)structIQSetup.Get("basicSetup.maxFileSizeMB", "", (byte)ValueTypes.Int) / 10;
                if (MaxFileSize <= 1) //show 1Mb even if the value from YSS is 0 because of the firmware fix
                    MaxFileSize = 1;
                ShowMaxFileSize = true;
            }
            else
            {
                // Firmware before 202 has no size field. 1000 is used, and ShowMaxFileSize is
                // false so the value is not displayed.
                MaxFileSize = 1000;
                ShowMaxFileSize = false;
            }

            // Added on version 50
            if (sensorInfo.SystemInfo.InstrumentVersion >= 50)
            {
                BatteryVoltage = (Double)structIQSetup.Get("basicSetup.batteryVoltage", "", (byte)ValueTypes.Double);
                BatteryCapacity = (Double)structIQSetup.Get("basicSetup.batteryCapacity", "", (byte)ValueTypes.Double);
            }
            else
            {
                // Without battery fields, 12.0 volts and zero capacity are assumed. These are the
                // same fallbacks the file constructor uses for missing keys.
                BatteryVoltage = 12.0;
                BatteryCapacity = 0.0;
            }

            // Enum values are cast straight from the stored integers, so a number the enum does
            // not define is kept as it is rather than rejected.
            AlignSampleToHour = (AlignSampleToHour)((Int32)structIQSetup.Get("basicSetup.alignFlowSampleToHour", "", (byte)ValueTypes.Int));
            WaterSalinity = (Double)structIQSetup.Get("basicSetup.userSalinity", Framework.Units.BaseUnits.Salinity.IqUnitName, (byte)ValueTypes.Double);

            RecordSubsampleProfiles = (Int32)structIQSetup.Get("advancedSetup.RecordSubSampleProfiles", "", (byte)ValueTypes.Int);

            // Before 173 the beam check interval does not exist on the device and is set to zero.
            if (sensorInfo.SystemInfo.InstrumentVersion >= 173)
            {
                RecordBeamCheckProfiles = (Int32)structIQSetup.Get("basicSetup.beamCheckInterval", "", (byte)ValueTypes.Int);
            }
            else
            {
                RecordBeamCheckProfiles = 0;
            }

            SubSampleInterval = (Int32)structIQSetup.Get("advancedSetup.flowSubSampleInterval", "", (byte)ValueTypes.Int);
            RecordAdpFile = !(0 == (byte)structIQSetup.Get("advancedSetup.RecordAdpFile", "", (byte)ValueTypes.Boolean));

            RealTimeOutputType = (RealTimeOutputType)((Int32)structIQSetup.Get("basicSetup.outputFormat", "", (byte)ValueTypes.Int));
            
            // From 204 the warning thresholds come from the device, and several are integer fields
            // widened into double properties. Older firmware receives the fixed defaults in the
            // else branch.
            if (sensorInfo.SystemInfo.InstrumentVersion >= 204)
            {
                VerticalBeamPercentGood = (Int32)structIQSetup.Get("advancedSetup.minimumVbPercentGood", "", (byte)ValueTypes.Int);
                MaxHoursNoPressureAdjust = (Int32)structIQSetup.Get("advancedSetup.maxHoursNoPressureAdjust", "", (byte)ValueTypes.Int);
                MaximumSystemTiltWarning = (Int32)structIQSetup.Get("advancedSetup.maxTiltWarning", "", (byte)ValueTypes.Int);
                MaximumSystemTiltChangeWarning = (Int32)structIQSetup.Get("advancedSetup.maxTiltChangeDeg01", "", (byte)ValueTypes.Int);
                MaximumTemperatureWarning = (Double)structIQSetup.Get("advancedSetup.maxTemperatureWarning", "", (byte)ValueTypes.Double);
                MinimumTemperatureWarning = (Double)structIQSetup.Get("advancedSetup.minTemperatureWarning", "", (byte)ValueTypes.Double);
                MaximumBeamSnrDifferenceWarning = (Int32)structIQSetup.Get("advancedSetup.snrDifferenceWarning", "", (byte)ValueTypes.Int);
            }
            else
            {
                VerticalBeamPercentGood = 30;
                MaxHoursNoPressureAdjust = 6;
                MaximumSystemTiltWarning = 5.0;
                MaximumSystemTiltChangeWarning = 0.2;
                MaximumTemperatureWarning = 80;
                MinimumTemperatureWarning = -10;
                MaximumBeamSnrDifferenceWarning = 30;
            }

            // Added on version 2.202
            if (sensorInfo.SystemInfo.InstrumentVersion >= 2202)
            {
                IsIndexingEnabled = true;
                // isIndexing is a three-state byte: 1 means indexing, 2 means channel checking and
                // 0 means neither. This matches what SaveToDevice writes back.
                byte isIndexing = (byte)structIQSetup.Get("indexingModeInfo.isIndexing", "", (byte)ValueTypes.Boolean);
                IsIndexing =  isIndexing == 1;

                // Channel checking is read only for firmware from 3116 up to 3500. Numbers above
                // 3500 take the same path as older firmware, as in the other 3500-bounded gates in
                // this class.
                if (sensorInfo.SystemInfo.InstrumentVersion >= 3116 && sensorInfo.SystemInfo.InstrumentVersion <= 3500)
                {
                    IsChannelCheckEnabled = true;
                    IsChannelChecking =  isIndexing == 2;
                    OriginalBeamCheckInterval = (Int32)structIQSetup.Get("indexingModeInfo.preIndexingBeamCheck", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
                }

                // These values are requested as Boolean-typed bytes and then cast to the enums, so
                // only values that fit in a byte carry through.
                OriginalRealTimeOutputType = (RealTimeOutputType)(byte)structIQSetup.Get("indexingModeInfo.preIndexingOutputFormat", "", (byte)ValueTypes.Boolean);
                OriginalAlignSampleToHour = (AlignSampleToHour)(byte)structIQSetup.Get("indexingModeInfo.preIndexingAlignSample", "", (byte)ValueTypes.Boolean);
                IndexStartTime = (DateTime)structIQSetup.Get("indexingModeInfo.indexStartTime", "", (byte)ValueTypes.Time);
                OriginalSampleDuration = (Int32)structIQSetup.Get("indexingModeInfo.preIndexingDuration", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
                OriginalSampleInterval = (Int32)structIQSetup.Get("indexingModeInfo.preIndexingInterval", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
                IndexDuration = (Int32)structIQSetup.Get("indexingModeInfo.indexingDuration", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
                IndexInterval = (Int32)structIQSetup.Get("indexingModeInfo.indexingInterval", Framework.Units.BaseUnits.Time.IqUnitName, (byte)ValueTypes.Int);
                OutputCoordinateSystem = (IqCoordinateSystem)(byte)structIQSetup.Get("basicSetup.outputCoordSys", "", (byte)ValueTypes.Boolean);

                var startTime = (DateTime)structIQSetup.Get("basicSetup.startSampleTime", "", (byte)ValueTypes.Time);
                var startDate = (DateTime)structIQSetup.Get("basicSetup.startSampleDate", "", (byte)ValueTypes.Time);
                // The device stores the start date and the time of day separately. startTime's
                // offset from the fixed year-2000 base is the time of day, and that offset is
                // added to startDate. A startTime six and a half hours past the base therefore
                // places the deployment at 06:30 on startDate.
                DeployStartingDateTime = startDate.Add(startTime.Subtract(new DateTime(2000, 1, 1, 0, 0, 0)));

                IsOutputCoordinateSystemEnabled = true;
                IsDeployable = true;
                WaterTemperatureMode = (IqTemperatureMode)(byte)structIQSetup.Get("advancedSetup.useMeasuredTemperature", "", (byte)ValueTypes.Boolean);

                Double temperatureInBaseUnit = (Double)structIQSetup.Get("advancedSetup.userTemperature", "", (byte)ValueTypes.Double);
                WaterTemperature = Framework.Units.TemperatureMeasurementType.Instance.BaseUnit.ConvertFromBaseUnit(temperatureInBaseUnit);
                IsTemperatureEnabled = true;

                Double soundSpeedInBaseUnit = (Double)structIQSetup.Get("advancedSetup.fixedSoundSpeed", "", (byte)ValueTypes.Double);
                // A zero or negative fixed speed means the instrument computes sound speed. A
                // positive value selects fixed mode and is truncated, so 1482.7 becomes 1482.
                if (soundSpeedInBaseUnit <= 0)
                {
                    WaterSoundSpeedMode = IqSoundSpeedMode.Computed;
                    WaterSoundSpeed = 0;
                }
                else
                {
                    WaterSoundSpeedMode = IqSoundSpeedMode.Fixed;
                    WaterSoundSpeed = (int)soundSpeedInBaseUnit;
                }
                IsSoundSpeedEnabled = true;
            }
            else
            {
                // Firmware before 2.202 gets placeholder indexing, deployment, temperature and
                // sound speed values. Every matching Enabled flag is set false, so these settings
                // are marked as unavailable.
                IsIndexingEnabled = false;
                IsIndexing =  false;
                IsChannelChecking = false;
                IsChannelCheckEnabled = false;
                OriginalBeamCheckInterval = 100;
                OriginalRealTimeOutputType = RealTimeOutputType.Ycp;
                OriginalAlignSampleToHour = AlignSampleToHour.DoNotAlign;
                IndexStartTime = new DateTime(2010, 1, 1, 0, 0, 0);
                OriginalSampleDuration = 60;
                OriginalSampleInterval = 60;
                IndexDuration = 60;
                IndexInterval = 60;
                IndexTimeSpan = 60;
                OutputCoordinateSystem = IqCoordinateSystem.Xyz;
                IsOutputCoordinateSystemEnabled = false;
                DeployStartingDateTime = new DateTime(2000, 1, 1, 0, 0, 0);
                IsDeployable = false;
                WaterTemperatureMode = IqTemperatureMode.Measured;
                WaterTemperature = 20;
                IsTemperatureEnabled = false;
                WaterSoundSpeedMode = IqSoundSpeedMode.Computed;
                WaterSoundSpeed = 0;
                IsSoundSpeedEnabled = false;
            }

            // Added on version 2.210
            if (sensorInfo.SystemInfo.InstrumentVersion >= 2210)
            {
                // The indexing time span is read only from 2.210. On older firmware the property
                // keeps the value it already held.
                IndexTimeSpan = (Int32)structIQSetup.Get("indexingModeInfo.indexingTimeSpanMinutes", "", (byte)ValueTypes.Int);
            }

            // Added on version 3.106
            if (sensorInfo.SystemInfo.InstrumentVersion >= 3106 && sensorInfo.SystemInfo.InstrumentVersion <= 3500)
            {
                // Continuous volume retention is read only in the 3106 to 3500 window. Outside it,
                // 60 minutes is assumed.
                MaxMinutesContinuosVolumeIsSaved = (Int32)structIQSetup.Get("basicSetup.minBeforeLastVolReset", "", (byte)ValueTypes.Int);
            }
            else
            {
                MaxMinutesContinuosVolumeIsSaved = 60;
            }

            ChannelShapeChanged = !(0 == (int)structIQSetup.Get("flowSetup.channelShapeChanged", "", (byte)ValueTypes.Int));
            // The channel shape and flow settings objects parse their own parts of IQSetup using
            // the firmware number. They must exist before RecalculateSmartPageStatuses, which
            // reads them through DeviceConfigurationHelper.
            ChannelShapeConfiguration = new ChannelShapeConfiguration(structIQSetup, sensorInfo.SystemInfo.InstrumentVersion);

            FlowSettingsChanged = !(0 == (int)structIQSetup.Get("flowSetup.flowSettingsChanged", "", (byte)ValueTypes.Int));
            FlowSettingsConfiguration = new FlowSettingsConfiguration(structIQSetup, sensorInfo.SystemInfo.InstrumentVersion);

            RealTimeOutputSettingsChanged = !(0 == (int)structIQSetup.Get("basicSetup.realTimeSettingsChanged", "", (byte)ValueTypes.Int));
            UnitsConfiguration = new UnitsConfiguration(
                Framework.Units.LengthMeasurementType.Instance.BaseUnit,
                Framework.Units.VelocityMeasurementType.Instance.BaseUnit,
                Framework.Units.FlowMeasurementType.Instance.BaseUnit,
                Framework.Units.VolumeMeasurementType.Instance.BaseUnit,
                Framework.Units.AreaMeasurementType.Instance.BaseUnit,
                Framework.Units.TemperatureMeasurementType.Instance.BaseUnit,
                Framework.Units.SoundSpeedMeasurementType.Instance.BaseUnit,
                Framework.Units.PressureMeasurementType.Instance.BaseUnit);
            // Units are taken from IQSetup for this firmware. The analog output channels below are
            // built with this units object, so it must be assigned before that loop.
            UnitsConfiguration = UnitsConfiguration.GetUnitsConfiguration(structIQSetup, sensorInfo.SystemInfo.InstrumentVersion);

            ModbusAddress = (Int32)structIQSetup.Get("modbusSetup.address", "", (byte)ValueTypes.Int);
            ModbusBaudRate = (ModbusBaudRate)structIQSetup.Get("modbusSetup.baudRate", "", (byte)ValueTypes.Int);
            ModbusParity = (ModbusParity)structIQSetup.Get("modbusSetup.parity", "", (byte)ValueTypes.Int);
            ModbusFloatFormat = (ModbusFloatFormat)structIQSetup.Get("modbusSetup.inverseFloat", "", (byte)ValueTypes.Int);

            // The SDI-12 address is stored as a character code and turned into a one-character
            // string, so 48 becomes "0". SaveToDevice writes the first character back, or 0 when
            // the string is not exactly one character long.
            Sdi12Address = ((Char)((IConvertible)structIQSetup.Get("sdi12Setup.address", "", (byte)ValueTypes.Int)).ToInt32(CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);

            AnalogOutputType = (AnalogOutputType)((Int32)structIQSetup.Get("aoSetup.aoType", "", (byte)ValueTypes.Int));

            var listOutputChannels = new System.Collections.Generic.List<AnalogOutputChannelConfiguration>();
            for (int i = 0; i < NumberOfAnalogOutputChannels; i++)
            {
                // Channel numbers are 1-based while aoSetup indexes are 0-based, so slot 0 becomes
                // channel 1. SaveToDevice enforces the same numbering before it writes.
                var dataVariable = (AnalogOutputVariable)((Int32)structIQSetup.Get("aoSetup.dataVariable[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", (byte)ValueTypes.Int));
                var minValue = (Double)structIQSetup.Get("aoSetup.minValue[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", (byte)ValueTypes.Double);
                var maxValue = (Double)structIQSetup.Get("aoSetup.maxValue[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", (byte)ValueTypes.Double);
                listOutputChannels.Add(new AnalogOutputChannelConfiguration(i + 1, dataVariable, minValue, maxValue, UnitsConfiguration));
            }
            AnalogOutputChannels = listOutputChannels.ToArray();

            YtsFixedValue structInfo = sensorInfo.get_Structures("Info");
            var listBeamInfo = new System.Collections.Generic.List<BeamInfoConfiguration>();
            for (int i = 0; i < NumberofBeams; i++)
            {
                // The unit names passed to Get request offsets and ranges in metres, angles in
                // radians and frequency in hertz.
                Double beamOffset1 = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamOffset[0]", "m", (byte)ValueTypes.Double);
                Double beamOffset2 = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamOffset[1]", "m", (byte)ValueTypes.Double);
                Double beamOffset3 = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamOffset[2]", "m", (byte)ValueTypes.Double);
                Double beamAzimuth = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamAzimuth", "rad", (byte)ValueTypes.Double);
                Double beamElevation = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamElevation", "rad", (byte)ValueTypes.Double);
                Double beamMaximumRange = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].maximumRange", "m", (byte)ValueTypes.Double);
                Double systemFrequency = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].systemFrequency", "Hz", (byte)ValueTypes.Double);

                double iqSnrScale = 0.14; // Default scale is 0.14
                double iqSnrOffset = 0;
                // Scale and offset are read only from 2208 upward and replace the defaults
                // together. A beam therefore never mixes a device scale with a default offset, or
                // the reverse.
                if (sensorInfo.SystemInfo.InstrumentVersion >= 2208)
                {
                    // IsideLooking with more than 2.08 provided new variables to scale and offset Pagga (flow beam Pwrave)
                    var snrScale = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].snrScale", "", (byte)ValueTypes.Double);
                    var snrOffset = (Double)structInfo.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].snrOffset", "", (byte)ValueTypes.Double);
                    if (Math.Abs(snrScale) > 0.0001)
                    {
                        // It means that if the instrument is older than 2.08, snrScale will be 0. So, we will use the
                        //  default 0.14 and 0 scale and offset consts. These values were the ones predefined in earlier versions,
                        //  because the snrScale and snrOffset was not defined
                        iqSnrScale = snrScale;
                        iqSnrOffset = snrOffset;
                    }
                }
                
                // Ping delay is read in the IQ length unit. The sample rate classification below
                // compares it against fixed delay values.
                var beamPingDelay = (Double)structInfo.Get
                    ("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].pingDelay",
                     Framework.Units.BaseUnits.Length.IqUnitName,
                     (byte)ValueTypes.Double);

                listBeamInfo.Add(new BeamInfoConfiguration(i + 1, systemFrequency,
                                                           beamOffset1, beamOffset2, beamOffset3,
                                                           beamAzimuth, beamElevation, beamMaximumRange,
                                                           iqSnrScale, iqSnrOffset, beamPingDelay));
            }
            BeamInfo = listBeamInfo.ToArray();

            // The mode is inferred from beams 0 and 1 only. Both within 0.01 of the model's
            // default delay gives Default, and both within 0.01 of its reduced delay gives
            // Reduced. Anything else, and every model other than SL1500 and SL3000, stays Custom.
            // For an SL1500, delays of 22.0 and 22.005 give Default, while 22 and 40 stay Custom.
            SampleRateMode = IqSampleRateMode.Custom;
            if (IqType == IqType.SL1500)
            {
                if ((Math.Abs(BeamInfo[0].PingDelay - 22.0) < 0.01) && (Math.Abs(BeamInfo[1].PingDelay - 22.0) < 0.01))
                {
                    SampleRateMode = IqSampleRateMode.Default;
                }
                if ((Math.Abs(BeamInfo[0].PingDelay - 40.0) < 0.01) && (Math.Abs(BeamInfo[1].PingDelay - 40.0) < 0.01))
                {
                    SampleRateMode = IqSampleRateMode.Reduced;
                }
            }

            else if (IqType == IqType.SL3000)
            {
                if ((Math.Abs(BeamInfo[0].PingDelay - 6.0) < 0.01) && (Math.Abs(BeamInfo[1].PingDelay - 6.0) < 0.01))
                {
                    SampleRateMode = IqSampleRateMode.Default;
                }
                if ((Math.Abs(BeamInfo[0].PingDelay - 12.0) < 0.01) && (Math.Abs(BeamInfo[1].PingDelay - 12.0) < 0.01))
                {
                    SampleRateMode = IqSampleRateMode.Reduced;
                }
            }

            // Each status is narrowed to a byte before becoming an enum, so only the low eight
            // bits of the stored integer survive. The value goes into both the property and its
            // original field. The originals are what HasSmartPageStatusChanges compares against
            // and what the pre-2.210 adjustment tests after recomputation overwrites the
            // properties.
            var smartPageSystemInfo = (SmartPageStatus)(byte)(int)structIQSetup.Get("smartPageStatus.systemInfo", "", (byte)ValueTypes.Int);
            SmartPageSystemInfoStatus = smartPageSystemInfo;
            _originalSmartPageSystemInfoStatus = smartPageSystemInfo;

            var smartPageStandardSettings = (SmartPageStatus)(byte)(int)structIQSetup.Get("smartPageStatus.standardSettings", "", (byte)ValueTypes.Int);
            SmartPageStandardSettingsStatus = smartPageStandardSettings;
            _originalSmartPageStandardSettingsStatus = smartPageStandardSettings;

            var smartPageChannelShape = (SmartPageStatus)(byte)(int)structIQSetup.Get("smartPageStatus.channelShape", "", (byte)ValueTypes.Int);
            SmartPageChannelShapeStatus = smartPageChannelShape;
            _originalSmartPageChannelShapeStatus = smartPageChannelShape;

            var smartPageFlowSettings = (SmartPageStatus)(byte)(int)structIQSetup.Get("smartPageStatus.flowParameters", "", (byte)ValueTypes.Int);
            SmartPageFlowSettingsStatus = smartPageFlowSettings;
            _originalSmartPageFlowSettingsStatus = smartPageFlowSettings;

            var smartPageRealTimeOutputSettings = (SmartPageStatus)(byte)(int)structIQSetup.Get("smartPageStatus.realTimeOutput", "", (byte)ValueTypes.Int);
            SmartPageRealTimeOutputSettingsStatus = smartPageRealTimeOutputSettings;
            _originalSmartPageRealTimeOutputSettingsStatus = smartPageRealTimeOutputSettings;

            YtsFixedValue structIqState = sensorInfo.get_Structures("iqState");
            // When the iqState structure is missing, IqState is left null.
            if (structIqState != null)
            {
                IqState = new IqState(structIqState, sensorInfo.SystemInfo.InstrumentVersion);
            }

            // Records whether the sensor reports a Setup structure at all. SaveToDevice also
            // fetches Setup and sends it back whatever this holds.
            HasSetupStructure = (sensorInfo.get_Structures("Setup") != null);
            //Recorder was always enabled before 3.102. In the 3.102 we added a new tag to YSS called daqSetup.recorderEnabled that disables the recorder
            if (sensorInfo.SystemInfo.InstrumentVersion < 3102 || sensorInfo.SystemInfo.InstrumentVersion > 3500)
            {
                IsRecorderEnabled = true;
            }
            else
            {
                var structTriBeamSetup = sensorInfo.get_Structures("Setup");
                var recorderEnabled = (byte)structTriBeamSetup.Get("daqSetup.recorderEnabled", "", (byte)ValueTypes.Boolean);
                var recorderEnabled2 = (byte)structIQSetup.Get("advancedSetup.recorderEnabled", "", (byte)ValueTypes.Boolean);
                // Either flag set enables the recorder, and both must be zero to disable it.
                // SaveToDevice writes the same value to both flags in the same version window.
                if (recorderEnabled == 1 || recorderEnabled2 == 1)
                {
                    IsRecorderEnabled = true;
                }
                else
                {
                    IsRecorderEnabled = false;
                }
                
            }

            // Recomputation runs after every field is loaded because the checks read channel
            // shape, flow settings, cell and beam data through DeviceConfigurationHelper.
            RecalculateSmartPageStatuses();

            //if installed firmware is less than 2.10 and channel shape definition is invalid but start logging is ok
            //we need to set the smart page status as: channel shape ok, but flow invalid due to channel shape definition
            //Since this status (flow invalid due to channel shape definition) on the smart page is only used on firmware 2.10
            //otherwise, it is set to the opposite status (channel shape invalid, but flow ok). 
            //There are several permutations for the status of channel shape and flow, if channel shape is invalid, start logging is invalid
            //the only permutation where the Channel Shape status could be interpreted as good, is when flow is bad due to channel shape definition
            //Therefore this is the logic consistent with the software that determines if IQ is able to log data or not.
            //Notice that none SmartPage shows status as bad when flow settings are invalid due to channel shape being invalid.
            if (sensorInfo.SystemInfo.InstrumentVersion < 2210 && _originalSmartPageChannelShapeStatus == SmartPageStatus.ChannelSettingsInvalidChannelDefinition && _originalSmartPageFlowSettingsStatus == SmartPageStatus.CommonOk)
            {
                // The case is detected on the originals read from the device, not on the
                // recomputed properties. The swap is applied to the properties only, so the
                // originals still hold the device's values.
                SmartPageChannelShapeStatus = SmartPageStatus.CommonOk;
                SmartPageFlowSettingsStatus = SmartPageStatus.ChannelSettingsInvalidChannelDefinition;
            }
            
        }

        /// <summary>
        /// A protocol method. Protocol version 1
        /// </summary>
		public DeviceConfiguration(String filePath) : this(PropertyBag.OpenExisting(filePath))
        {
        }

        /// <summary>
        /// A protocol method. Protocol version 1
        /// </summary>
		private DeviceConfiguration(PropertyBag serializationInfo)
        {
            // Missing keys fall back to the defaults given in each call, and IqType defaults to
            // OpenChannel. IsSideLooking is recomputed from IqType rather than read, although
            // Serialize stores it. Smart page statuses are not computed on this path and stay at
            // the enum's zero value until RecalculateSmartPageStatuses is called.
            IqType = serializationInfo.GetEnum("IqType", IqType.OpenChannel);
            IsEliteOptionEnabled = serializationInfo.GetBoolean("IsEliteOptionEnabled");
            IsPipeOptionEnabled = serializationInfo.GetBoolean("IsPipeOptionEnabled", false);

            IsSideLooking = (IqType == IqType.SL1500) || (IqType == IqType.SL3000) || (IqType == IqType.SL500);

            IsAnalogOutputOptionEnabled = serializationInfo.GetBoolean("IsAnalogOutputOptionEnabled"); 

            FileName = (String)serializationInfo.GetString("FileName");
            SiteName = serializationInfo.GetString("SiteName", "");
            OperatorName = serializationInfo.GetString("OperatorName", "");

            Comments = serializationInfo.GetString("Comments");
            SampleDuration = serializationInfo.GetInt32("SampleDuration");
            SampleInterval = serializationInfo.GetInt32("SampleInterval");
            BatteryVoltage = serializationInfo.GetDouble("BatteryVoltage", 12.0);
            BatteryCapacity = serializationInfo.GetDouble("BatteryCapacity", 0.0);

            AlignSampleToHour = serializationInfo.GetEnum("AlignSampleToHour", AlignSampleToHour.DoNotAlign);
            WaterSalinity = serializationInfo.GetDouble("WaterSalinity", 0.0);
            WaterUserSensorDepth = (Double)serializationInfo.GetDouble("WaterUserSensorDepth", 0);
           
            // These fallbacks depend on IsEliteOptionEnabled and IsSideLooking, so both must be
            // assigned above before these reads. An elite file without the key gets 1 subsample
            // profile, otherwise 100. A side-looking one gets a beam check interval of 100,
            // otherwise 0.
            RecordSubsampleProfiles = serializationInfo.GetInt32("RecordSubsampleProfiles", RecordSubsampleProfilesDefaultValue);
            RecordBeamCheckProfiles = serializationInfo.GetInt32("RecordBeamCheckProfiles", RecordBeamCheckProfilesDefaultValue);
            // The fallback is the property's current value, which is still false on an object
            // under construction.
            RecordAdpFile = serializationInfo.GetBoolean("RecordAdpFile", RecordAdpFile);

            RealTimeOutputType = serializationInfo.GetEnum("RealTimeOutputType", RealTimeOutputType.Ycp);
            MaxFileSize = serializationInfo.GetInt32("MaxFileSize", 1000);
            ShowMaxFileSize = serializationInfo.GetBoolean("ShowMaxFileSize", true);
            
            VerticalBeamPercentGood = serializationInfo.GetDouble("VerticalBeamPercentGood", 30.0);
            MaxHoursNoPressureAdjust = serializationInfo.GetInt32("MaxHoursNoPressureAdjust", 6);
            MaxMinutesContinuosVolumeIsSaved = serializationInfo.GetInt32("MaxMinutesContinuosVolumeIsSaved", 60);
            MaximumSystemTiltWarning = serializationInfo.GetDouble("MaximumSystemTiltWarning", 5.0);
            MaximumSystemTiltChangeWarning = serializationInfo.GetDouble("MaximumSystemTiltChangeWarning", 20);
            MaximumTemperatureWarning = serializationInfo.GetDouble("MaximumTemperatureWarning", 80);
            MinimumTemperatureWarning = serializationInfo.GetDouble("MinimumTemperatureWarning", -10);
            MaximumBeamSnrDifferenceWarning = serializationInfo.GetDouble("MaximumBeamSnrDifferenceWarning", 30);

            IsIndexingEnabled = serializationInfo.GetBoolean("IsIndexingEnabled", false);
            IsIndexing = serializationInfo.GetBoolean("IsIndexing", false);
            IsChannelCheckEnabled = serializationInfo.GetBoolean("IsChannelCheckEnabled", false);
            IsChannelChecking = serializationInfo.GetBoolean("IsChannelChecking", false);

            OriginalBeamCheckInterval = serializationInfo.GetInt32("OriginalBeamCheckInterval", 100);
            OriginalRealTimeOutputType = serializationInfo.GetEnum("OriginalRealTimeOutputType", RealTimeOutputType.Ycp);
            OriginalAlignSampleToHour = serializationInfo.GetEnum("OriginalAlignSampleToHour", AlignSampleToHour.DoNotAlign);
            // Dates are saved in the round-trip format, which parses in any culture. Files written
            // by older versions hold only the date, as ToLongDateString in the current culture.
            IndexStartTime = DateTime.Parse(serializationInfo.GetString("IndexStartTime", new DateTime(2010, 1, 1, 0, 0, 0).ToLongDateString()));
            OriginalSampleDuration = serializationInfo.GetInt32("OriginalSampleDuration", 60);
            OriginalSampleInterval = serializationInfo.GetInt32("OriginalSampleInterval", 60);
            IndexDuration = serializationInfo.GetInt32("IndexDuration", 60);
            IndexInterval = serializationInfo.GetInt32("IndexInterval", 60);
            IndexTimeSpan = serializationInfo.GetInt32("IndexTimeSpan", 60);

            OutputCoordinateSystem = (IqCoordinateSystem)serializationInfo.GetEnum("OutputCoordinateSystem", IqCoordinateSystem.Xyz);
            // DeployStartDateTime is the stored key and matches Serialize, even though the
            // property is named DeployStartingDateTime. Renaming either side would silently drop
            // saved values, because the fallback date would be used instead.
            DeployStartingDateTime = DateTime.Parse(serializationInfo.GetString("DeployStartDateTime", new DateTime(2010, 1, 1, 0, 0, 0).ToLongDateString()));
            WaterTemperatureMode = (IqTemperatureMode)serializationInfo.GetEnum("WaterTemperatureMode", IqTemperatureMode.Measured);
            // The fallback is the property's current value, which is 0 at this point in
            // construction.
            WaterTemperature = (Double)serializationInfo.GetDouble("WaterTemperature", WaterTemperature);
            IsTemperatureEnabled = serializationInfo.GetBoolean("IsTemperatureEnabled", true);
            WaterSoundSpeedMode = (IqSoundSpeedMode)serializationInfo.GetEnum("WaterSoundSpeedMode", IqSoundSpeedMode.Computed);
            WaterSoundSpeed = (Int32)serializationInfo.GetInt32("WaterSoundSpeed", 0);
            IsSoundSpeedEnabled = serializationInfo.GetBoolean("IsSoundSpeedEnabled", true);

            IsRecorderEnabled = serializationInfo.GetBoolean("IsRecorderEnabled", true);

            // A PersistenceException while reading either nested bag sends both to the flat-bag
            // constructors. So even when the channel shape bag was found, both objects are rebuilt
            // from the top-level keys.
            try
            {
                // The two structures below were added on FW version 2.06
                ChannelShapeConfiguration = new ChannelShapeConfiguration(serializationInfo.GetPropertyBag("ChannelShapeConfiguration"));
                FlowSettingsConfiguration = new FlowSettingsConfiguration(serializationInfo.GetPropertyBag("FlowSettingsConfiguration"));
            }
            catch (PersistenceException)
            {
                // COMPATIBILITY - Data stored in 2.00 Protocol, 1.03 device and before do not have Flow Settings and Channel Shape.
                ChannelShapeConfiguration = new ChannelShapeConfiguration(serializationInfo);
                FlowSettingsConfiguration = new FlowSettingsConfiguration(serializationInfo);
            }

            // Versions 1.10 and earlier of the device will not have these properties
            UnitsConfiguration = new UnitsConfiguration(serializationInfo.GetPropertyBag("UnitsConfiguration", null));

            ModbusAddress = serializationInfo.GetInt32("ModbusAddress", 1);
            ModbusBaudRate = serializationInfo.GetEnum("ModbusBaudRate", ModbusBaudRate.BaudRate0);
            ModbusParity = serializationInfo.GetEnum("ModbusParity", ModbusParity.None);
            ModbusFloatFormat = serializationInfo.GetEnum("ModbusFloatFormat", ModbusFloatFormat.IeeeStandardFloatingPoint);
            Sdi12Address = serializationInfo.GetString("Sdi12Address", "");
            AnalogOutputType = serializationInfo.GetEnum("AnalogOutputType", AnalogOutputType.Current);
            AnalogOutputChannels = new AnalogOutputChannelConfiguration[NumberOfAnalogOutputChannels];

            // Channels missing from the saved list are filled as NoOutput with a range of 0 to 1.
            // The array therefore always holds four channels numbered 1 to 4, which SaveToDevice
            // requires.
            var listOutputChannels = serializationInfo.GetPropertyBagList("AnalogOutputChannels", new PropertyBag[0]);
            for (int i = 0; i < NumberOfAnalogOutputChannels; i++)
            {
                AnalogOutputChannels[i] = i >= listOutputChannels.Count
                                              ? new AnalogOutputChannelConfiguration(i + 1, AnalogOutputVariable.NoOutput, 0, 1, UnitsConfiguration)
                                              : new AnalogOutputChannelConfiguration(i + 1, listOutputChannels[i], UnitsConfiguration);
            }

            double[] systemFrequencies, beamOffsetsX, beamOffsetsY, beamOffsetsZ, azimuthAngles, elevationAngles, maximumRanges, iqSnrScale, iqSnrOffset, customPingDelays;
            // These per-model default beam tables are used only for beams missing from the saved
            // BeamInfo list. Each table has one value for each beam index from 0 to 4.
            switch (IqType)
            {
                case IqType.SL3000:
                    beamOffsetsX = new[] { 0.067, -0.067, 0.067, -0.067, 0 };
                    beamOffsetsY = new[] { 0.008, 0.008, 0.008, 0.008, 0 };
                    beamOffsetsZ = new[] { -0.010, -0.015, -0.015, -0.015, 0 };
                    azimuthAngles = new[] { 3.142, 0, 3.142, 0, 0 };
                    elevationAngles = new[] { 0.436, 0.436, 0.436, 0.436, 0.03491 };
                    maximumRanges = new[] { 5.0, 5.0, 5.0, 5.0, 6.0 };
                    systemFrequencies = new[] { 3000000.0, 3000000.0, 3000000.0, 3000000.0, 3000000.0 };
                    iqSnrScale = new[] { 0.14, 0.14, 0.14, 0.14, 0.14 };
                    iqSnrOffset = new double[5];
                    customPingDelays = new[] { 6.0, 6, 6, 6, 10 };
                    break;
                case IqType.SL1500:
                    beamOffsetsX = new[] { 0.067, -0.067, 0.067, -0.067, 0 };
                    beamOffsetsY = new[] { 0.0065, 0.0065, 0.0065, 0.0065, 0 };
                    beamOffsetsZ = new[] { -0.030, -0.030, -0.030, -0.030, 0 };
                    azimuthAngles = new[] { 3.142, 0, 3.142, 0, 0 };
                    elevationAngles = new[] { 0.436, 0.436, 0.436, 0.436, 0.03491 };
                    maximumRanges = new[] { 20.0, 20.0, 20.0, 20.0, 10.0 };
                    systemFrequencies = new[] { 1500000.0, 1500000.0, 1500000.0, 1500000.0, 1500000.0 };
                    iqSnrScale = new[] { 0.14, 0.14, 0.14, 0.14, 0.14 };
                    iqSnrOffset = new double[5];
                    customPingDelays = new[] { 22.0, 22, 22, 22, 12 };
                    break;
                default:
                    beamOffsetsX = new double[NumberofBeams];
                    beamOffsetsY = new double[NumberofBeams];
                    beamOffsetsZ = new double[NumberofBeams + 1];
                    azimuthAngles = new double[NumberofBeams];
                    elevationAngles = new double[NumberofBeams + 1];
                    maximumRanges = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 };
                    systemFrequencies = new[] { 3000000.0, 3000000.0, 3000000.0, 3000000.0, 3000000.0 };
                    iqSnrScale = new[] { 0.14, 0.14, 0.14, 0.14, 0.14 };
                    iqSnrOffset = new double[NumberofBeams];
                    customPingDelays = new[] { 6.0, 6, 6, 6, 10 };
                    break;
            }

            //Electronic sample rate (default, custom, reduced)
            SampleRateMode = serializationInfo.GetEnum("SampleRateMode", IqSampleRateMode.Default);

            // In Custom mode, saved delays for beams 0 and 1 replace the defaults. They only reach
            // beams missing from the BeamInfo list, because listed beams carry their own delays.
            if (SampleRateMode == IqSampleRateMode.Custom)
            {
                customPingDelays[0] = serializationInfo.GetDouble("BeamInfo0_PingDelay", customPingDelays[0]);
                customPingDelays[1] = serializationInfo.GetDouble("BeamInfo1_PingDelay", customPingDelays[1]);
            }
            BeamInfo = new BeamInfoConfiguration[NumberofBeams];
            var listBeamInfo = serializationInfo.GetPropertyBagList("BeamInfo", new PropertyBag[0]);
            for (int i = 0; i < NumberofBeams; i++)
            {
                BeamInfo[i] = i >= listBeamInfo.Count
                                  ? new BeamInfoConfiguration(
                                        i + 1,
                                        systemFrequencies[i],
                                        beamOffsetsX[i],
                                        beamOffsetsY[i],
                                        beamOffsetsZ[i],
                                        azimuthAngles[i],
                                        elevationAngles[i],
                                        maximumRanges[i],
                                        iqSnrScale[i],
                                        iqSnrOffset[i],
                                        customPingDelays[i])
                                  : new BeamInfoConfiguration(i + 1, listBeamInfo[i]);
                //If pingdelay was not serialized for some reason, use default value
                if (BeamInfo[i].PingDelay <= 0.1)
                {
                    // A saved delay of 0.1 or less is replaced by the model's default: 22 on beams
                    // 0 to 3 and 12 on beam 4 for SL1500, and 6 and 10 for SL3000. Other models
                    // keep the saved value.
                    if (IqType == IqType.SL1500)
                    {
                        BeamInfo[i].PingDelay = i < NumberofBeams - 1 ? 22.0 : 12;
                    }
                    if (IqType == IqType.SL3000)
                    {
                        BeamInfo[i].PingDelay = i < NumberofBeams - 1 ? 6.0 : 10;
                    }
                }
                
            }
        }

        /// <summary>
        /// A protocol method. Protocol version 1
        /// </summary>
		public void SaveToDevice(RealtimeSession realTimeSession)
        {
            // Statuses are recomputed first so the smart page values written below match the
            // current settings and recorder space. The structures come from the session's sensor
            // info and are edited in place before being sent.
            FreeSpacePercent = GetFreeSpacePercent(realTimeSession);
            RecalculateSmartPageStatuses();

            YtsFixedValue structIQSetup = realTimeSession.sensorInfo.get_Structures("IQSetup");
            YtsFixedValue structTriBeamSetup = realTimeSession.sensorInfo.get_Structures("Setup");
            YtsFixedValue structInfo = realTimeSession.sensorInfo.get_Structures("Info");
            // The type passed to the flow settings writer is read again from the sensor, not taken
            // from the IqType property.
            var nIqType = GetIqTypeFromSensorInfo(realTimeSession.sensorInfo);

            structIQSetup.Set("basicSetup.standardSettingsChanged", "", StandardSettingsChanged ? 1 : 0);
            structIQSetup.Set("basicSetup.fileName", "", FileName);
            structIQSetup.Set("basicSetup.siteName", "", SiteName);
            structIQSetup.Set("basicSetup.operatorName", "", OperatorName);
            
            structIQSetup.Set("basicSetup.userComments", "", Comments);
            structIQSetup.Set("basicSetup.flowSampleDuration", Framework.Units.BaseUnits.Time.IqUnitName, SampleDuration);
            structIQSetup.Set("basicSetup.flowSampleInterval", Framework.Units.BaseUnits.Time.IqUnitName, SampleInterval);

            // Version-gated writes skip fields the firmware does not have, and those structure
            // entries keep whatever the sensor info held.
            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 202)
            {
                // This reverses the divide-by-10 applied on read, so 5 is written as 50.
                structIQSetup.Set("basicSetup.maxFileSizeMB", "", MaxFileSize * 10);
            }

            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 48)
            {
                structIQSetup.Set("basicSetup.batteryVoltage", "", BatteryVoltage);
                structIQSetup.Set("basicSetup.batteryCapacity", "", BatteryCapacity);
            }

            structIQSetup.Set("basicSetup.alignFlowSampleToHour", "", AlignSampleToHour);
            structIQSetup.Set("basicSetup.userSalinity", Framework.Units.BaseUnits.Salinity.IqUnitName, WaterSalinity);

            structIQSetup.Set("advancedSetup.RecordSubSampleProfiles", "", RecordSubsampleProfiles);

            // Added in version 1.73
            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 173)
            {
                structIQSetup.Set("basicSetup.beamCheckInterval", "", RecordBeamCheckProfiles);
            }

            structIQSetup.Set("advancedSetup.RecordAdpFile", "", RecordAdpFile ? 1 : 0);
            structIQSetup.Set("basicSetup.outputFormat", "", (int)RealTimeOutputType);

            // Added on version 2.04
            structIQSetup.Set("advancedSetup.minimumVbPercentGood", "", (int)VerticalBeamPercentGood);
            // These thresholds are written without a version check and are truncated where cast to
            // int, so a tilt warning of 5.9 is sent as 5.
            structIQSetup.Set("advancedSetup.maxTiltWarning", "", (int)MaximumSystemTiltWarning);

            // Added on version 2.04
            structIQSetup.Set("advancedSetup.maxTiltChangeDeg01", "", (int)MaximumSystemTiltChangeWarning);

            // Added on version 2.04
            structIQSetup.Set("advancedSetup.maxTemperatureWarning", "", MaximumTemperatureWarning);

            // Added on version 2.04
            structIQSetup.Set("advancedSetup.minTemperatureWarning", "", MinimumTemperatureWarning);
            // Added on version 2.04
            structIQSetup.Set("advancedSetup.snrDifferenceWarning", "", (int)MaximumBeamSnrDifferenceWarning);

            // Added on version 2.04
            structIQSetup.Set("advancedSetup.maxHoursNoPressureAdjust", "", MaxHoursNoPressureAdjust);

            structIQSetup.Set("basicSetup.minBeforeLastVolReset", "", MaxMinutesContinuosVolumeIsSaved);

            // Added on version 2.202
            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 2202)
            {
                // If both flags are true, the channel checking write comes second and wins, so the
                // device receives 2. Only when both are false is 0 written.
                if (IsIndexing)
                {
                    structIQSetup.Set("indexingModeInfo.isIndexing", "", (byte)1);
                }
                if (IsChannelChecking)
                {
                    structIQSetup.Set("indexingModeInfo.isIndexing", "", (byte)2);
                }
                if (!IsChannelChecking && !IsIndexing)
                {
                    structIQSetup.Set("indexingModeInfo.isIndexing", "", (byte)0);
                }
                structIQSetup.Set("indexingModeInfo.preIndexingOutputFormat", "", (byte)OriginalRealTimeOutputType);
                structIQSetup.Set("indexingModeInfo.preIndexingAlignSample", "", (byte)OriginalAlignSampleToHour);

                // Seconds since the year-2000 base are truncated to a whole number before being
                // scaled to microseconds, so 90.7 seconds is sent as 90,000,000.
                long microSecondsStartIndex = (long)(IndexStartTime - new DateTime(2000, 1, 1, 0, 0, 0)).TotalSeconds * 1000000;
                structIQSetup.Set("indexingModeInfo.indexStartTime", "", microSecondsStartIndex);
                structIQSetup.Set("indexingModeInfo.preIndexingDuration", "", OriginalSampleDuration);
                structIQSetup.Set("indexingModeInfo.preIndexingInterval", "", OriginalSampleInterval);
                structIQSetup.Set("indexingModeInfo.preIndexingBeamCheck", "", OriginalBeamCheckInterval);
                structIQSetup.Set("indexingModeInfo.indexingDuration", "", IndexDuration);
                structIQSetup.Set("indexingModeInfo.indexingInterval", "", IndexInterval);
                structIQSetup.Set("basicSetup.outputCoordSys", "", (byte)OutputCoordinateSystem);
                // The deployment moment is split for the device. timeSpan holds the whole days
                // from the base, because the time of day cancels out, and datePart holds the time
                // since midnight. Each is sent in microseconds. Two days and 06:30 past the base
                // sends 172,800,000,000 in the date field and 23,400,000,000 in the time field,
                // which the read path recombines.
                var timeSpan = DeployStartingDateTime - new DateTime(2000, 1, 1, DeployStartingDateTime.Hour, DeployStartingDateTime.Minute, DeployStartingDateTime.Second);

                //Getting how much time pasts since midnight of the Deployment date
                var datePart = DeployStartingDateTime - new DateTime(DeployStartingDateTime.Year, DeployStartingDateTime.Month, DeployStartingDateTime.Day, 0, 0, 0);
                long microSecondsStartDate = (long)timeSpan.TotalSeconds * 1000000;
                long microSecondsStartTime = (long)datePart.TotalSeconds * 1000000;//Sends to Iq how much time (seconds) was passed since midnight until "DeploymentDate Time" 
                structIQSetup.Set("basicSetup.startSampleTime", "", microSecondsStartTime);
                structIQSetup.Set("basicSetup.startSampleDate", "", microSecondsStartDate);

                structIQSetup.Set("advancedSetup.useMeasuredTemperature", "", (byte)WaterTemperatureMode);

                structIQSetup.Set("advancedSetup.userTemperature", "", WaterTemperature);

                // The sound speed mode itself is not written. The value carries it: zero tells the
                // device to compute the speed, and a positive number fixes it. So Fixed mode with
                // a speed of 0 is sent as computed.
                if (WaterSoundSpeed <= 0)
                {
                    structIQSetup.Set("advancedSetup.fixedSoundSpeed", "", 0);
                }
                else
                {
                    structIQSetup.Set("advancedSetup.fixedSoundSpeed", "", WaterSoundSpeed);
                }
            }

            // Added on version 2.210
            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 2210)
            {
                structIQSetup.Set("indexingModeInfo.indexingTimeSpanMinutes", "", IndexTimeSpan);
            }

            structIQSetup.Set("flowSetup.channelShapeChanged", "", ChannelShapeChanged ? 1 : 0);
            // The nested writers take the firmware number from the ycp system info rather than
            // from sensorInfo.
            ChannelShapeConfiguration.SaveToStructure(structIQSetup, realTimeSession.ycp.SystemInfo.InstrumentVersion);

            structIQSetup.Set("flowSetup.flowSettingsChanged", "", FlowSettingsChanged ? 1 : 0);
            FlowSettingsConfiguration.SaveToStructure(structIQSetup, realTimeSession.ycp.SystemInfo.InstrumentVersion, nIqType);

            structIQSetup.Set("basicSetup.realTimeSettingsChanged", "", RealTimeOutputSettingsChanged ? 1 : 0);
            UnitsConfiguration.WriteToDeviceStructures(structIQSetup, realTimeSession.ycp.SystemInfo.InstrumentVersion);

            // Every instrument should support modbus and SDI-12 protocols
            structIQSetup.Set("modbusSetup.address", "", ModbusAddress);
            structIQSetup.Set("modbusSetup.baudRate", "", (int)ModbusBaudRate);
            structIQSetup.Set("modbusSetup.parity", "", (int)ModbusParity);
            structIQSetup.Set("modbusSetup.inverseFloat", "", (int)ModbusFloatFormat);
            // A single-character address is written as its character code. An empty or longer
            // address writes 0.
            structIQSetup.Set("sdi12Setup.address", "", Sdi12Address.Length == 1 ? Sdi12Address[0] : 0);
            structIQSetup.Set("aoSetup.aoType", "", (int)AnalogOutputType);
            
            // Channel i must exist and carry number i+1. Either failure throws
            // InvalidOperationException before any structure is sent, because pushing happens only
            // after this loop.
            for (int i = 0; i < NumberOfAnalogOutputChannels; i++)
            {
                if (i >= AnalogOutputChannels.Length)
                {
                    throw new InvalidOperationException();
                }
                if (i + 1 != AnalogOutputChannels[i].ChannelNumber)
                {
                    throw new InvalidOperationException();
                }
                AnalogOutputChannelConfiguration channelConfiguration = AnalogOutputChannels[i];
                structIQSetup.Set("aoSetup.dataVariable[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", channelConfiguration.DataVariable);
                structIQSetup.Set("aoSetup.minValue[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", channelConfiguration.MinValue);
                structIQSetup.Set("aoSetup.maxValue[" + i.ToString(NumberFormatInfo.InvariantInfo) + "]", "", channelConfiguration.MaxValue);
            }

            structIQSetup.Set("smartPageStatus.systemInfo", "", (int)(byte)SmartPageSystemInfoStatus);
            structIQSetup.Set("smartPageStatus.standardSettings", "", (int)(byte)SmartPageStandardSettingsStatus);
            structIQSetup.Set("smartPageStatus.channelShape", "", (int)(byte)SmartPageChannelShapeStatus);
            structIQSetup.Set("smartPageStatus.flowParameters", "", (int)(byte)SmartPageFlowSettingsStatus);
            structIQSetup.Set("smartPageStatus.realTimeOutput", "", (int)(byte)SmartPageRealTimeOutputSettingsStatus);

            //Recorder was always enabled before 3.102. In the 3.102 we added a new tag to YSS called daqSetup.recorderEnabled that disables the recorder
            if (realTimeSession.sensorInfo.SystemInfo.InstrumentVersion >= 3102 && realTimeSession.sensorInfo.SystemInfo.InstrumentVersion <= 3500)
            {
                structIQSetup.Set("advancedSetup.recorderEnabled", "", IsRecorderEnabled ? 1 : 0);
                structTriBeamSetup.Set("daqSetup.recorderEnabled", "", IsRecorderEnabled ? 1 : 0);
            }
                
            // Only beams 0 and 1 send their ping delay back to the device, the same two beams that
            // decide the sample rate mode when reading.
            structInfo.Set("beamInfo[0].pingDelay", Framework.Units.BaseUnits.Length.IqUnitName, BeamInfo[0].PingDelay);
            structInfo.Set("beamInfo[1].pingDelay", Framework.Units.BaseUnits.Length.IqUnitName, BeamInfo[1].PingDelay);

            // Structures are pushed in the order IQSetup, Setup, then Info, each with its own
            // timeout argument. Any failure throws IOException, and structures sent earlier stay
            // written on the device.
            bool ret = realTimeSession.ycp.SetVarValue("IQSetup", structIQSetup, 10000);
            if (!ret)
            {
                throw new System.IO.IOException(Lang.Exceptions_Errorupdatingdevice);
            }

            ret = realTimeSession.ycp.SetVarValue("Setup", structTriBeamSetup, 5000);
            if (!ret)
            {
                throw new System.IO.IOException(Lang.Exceptions_Errorupdatingdevice);
            }

            // Info is written only after EnableSystemAccess succeeds. The two setup structures are
            // sent before this call.
            if (!realTimeSession.EnableSystemAccess())
            {
                throw new System.IO.IOException(Lang.Exceptions_Errorupdatingdevice);
            }

            ret = realTimeSession.ycp.SetVarValue("Info", structInfo, 5000);
            if (!ret)
            {
                throw new System.IO.IOException(Lang.Exceptions_Errorupdatingdevice);
            }
        }


        /// <summary>
        /// A protocol method. Protocol version 1
        /// </summary>
		public void SaveToFile(String filePath)
        {
            // Writes the same bag that Clone and IsEqual build, so a key added in Serialize must
            // also be read in the PropertyBag constructor to survive a save and load.
            Serialize().SaveToFile(filePath);
        }

        /// <summary>
        /// A protocol method. Protocol version 1
        /// </summary>
		private Talrarel.Globals.Persistence.PropertyBag Serialize()
        {
            // Keys here must match the names the PropertyBag constructor reads. Sensor-only values
            // are not stored: serial number, firmware and instrument versions, IqBox data,
            // IqState, free space and smart page statuses.
            var serializationInfo = new Talrarel.Globals.Persistence.PropertyBag();

            serializationInfo.AddValue("IqType", IqType);
            serializationInfo.AddValue("IsEliteOptionEnabled", IsEliteOptionEnabled);
            serializationInfo.AddValue("IsPipeOptionEnabled", IsPipeOptionEnabled);
            // Stored but never read back, because loading recomputes it from IqType.
            serializationInfo.AddValue("IsSideLooking", IsSideLooking);
            serializationInfo.AddValue("IsAnalogOutputOptionEnabled", IsAnalogOutputOptionEnabled);

            serializationInfo.AddValue("FileName", FileName);
            serializationInfo.AddValue("SiteName", SiteName);
            serializationInfo.AddValue("OperatorName", OperatorName);
            serializationInfo.AddValue("Comments", Comments);
            serializationInfo.AddValue("SampleDuration", SampleDuration);
            serializationInfo.AddValue("SampleInterval", SampleInterval);
            serializationInfo.AddValue("BatteryVoltage", BatteryVoltage);
            serializationInfo.AddValue("BatteryCapacity", BatteryCapacity);

            serializationInfo.AddValue("AlignSampleToHour", AlignSampleToHour);
            serializationInfo.AddValue("WaterSalinity", WaterSalinity);
            serializationInfo.AddValue("WaterUserSensorDepth", WaterUserSensorDepth);

            serializationInfo.AddValue("RecordSubsampleProfiles", RecordSubsampleProfiles);
            serializationInfo.AddValue("RecordBeamCheckProfiles", RecordBeamCheckProfiles);
            serializationInfo.AddValue("RecordAdpFile", RecordAdpFile);
            serializationInfo.AddValue("RealTimeOutputType", RealTimeOutputType);
            serializationInfo.AddValue("VerticalBeamPercentGood", VerticalBeamPercentGood);
            serializationInfo.AddValue("MaximumSystemTiltWarning", MaximumSystemTiltWarning);
            serializationInfo.AddValue("MaximumSystemTiltChangeWarning", MaximumSystemTiltChangeWarning);
            serializationInfo.AddValue("MaximumTemperatureWarning", MaximumTemperatureWarning);
            serializationInfo.AddValue("MinimumTemperatureWarning", MinimumTemperatureWarning);
            serializationInfo.AddValue("MaximumBeamSnrDifferenceWarning", MaximumBeamSnrDifferenceWarning);
            serializationInfo.AddValue("MaxHoursNoPressureAdjust", MaxHoursNoPressureAdjust);
            serializationInfo.AddValue("MaxMinutesContinuosVolumeIsSaved", MaxMinutesContinuosVolumeIsSaved);

            // Added on version 2.200
            serializationInfo.AddValue("IsIndexingEnabled", IsIndexingEnabled);
            serializationInfo.AddValue("IsIndexing", IsIndexing);
            serializationInfo.AddValue("OriginalRealTimeOutputType", OriginalRealTimeOutputType);
            serializationInfo.AddValue("OriginalAlignSampleToHour", OriginalAlignSampleToHour);
            serializationInfo.AddValue("OriginalBeamCheckInterval", OriginalBeamCheckInterval);

            // The round-trip format keeps the full date and time and parses the same in any
            // culture.
            serializationInfo.AddValue("IndexStartTime", IndexStartTime.ToString("o", CultureInfo.InvariantCulture));
            serializationInfo.AddValue("OriginalSampleDuration", OriginalSampleDuration);
            serializationInfo.AddValue("OriginalSampleInterval", OriginalSampleInterval);
            serializationInfo.AddValue("IndexDuration", IndexDuration);
            serializationInfo.AddValue("IndexInterval", IndexInterval);
            serializationInfo.AddValue("IndexTimeSpan", IndexTimeSpan);

            serializationInfo.AddValue("IsChannelChecking", IsChannelChecking);
            serializationInfo.AddValue("IsChannelCheckEnabled", IsChannelCheckEnabled);

            // Added on version 2.202
            serializationInfo.AddValue("OutputCoordinateSystem", OutputCoordinateSystem);
            serializationInfo.AddValue("DeployStartDateTime", DeployStartingDateTime.ToString("o", CultureInfo.InvariantCulture));
            serializationInfo.AddValue("WaterTemperatureMode", WaterTemperatureMode);
            serializationInfo.AddValue("WaterTemperature", WaterTemperature);
            serializationInfo.AddValue("IsTemperatureEnabled", IsTemperatureEnabled);
            serializationInfo.AddValue("WaterSoundSpeedMode", WaterSoundSpeedMode);
            serializationInfo.AddValue("WaterSoundSpeed", WaterSoundSpeed);
            serializationInfo.AddValue("IsSoundSpeedEnabled", IsSoundSpeedEnabled);

            // The two structures below were added on FW version 2.06
            serializationInfo.AddValue("ChannelShapeConfiguration", ChannelShapeConfiguration.Serialize());
            serializationInfo.AddValue("FlowSettingsConfiguration", FlowSettingsConfiguration.Serialize());
          
            serializationInfo.AddValue("ModbusAddress", ModbusAddress);
            serializationInfo.AddValue("ModbusBaudRate", ModbusBaudRate);
            serializationInfo.AddValue("ModbusParity", ModbusParity);
            serializationInfo.AddValue("ModbusFloatFormat", ModbusFloatFormat);
            serializationInfo.AddValue("Sdi12Address", Sdi12Address);
            serializationInfo.AddValue("AnalogOutputType", AnalogOutputType);
            serializationInfo.AddValue("AnalogOutputChannels", AnalogOutputChannels.Select(c => c.Serialize()).ToList());
            serializationInfo.AddValue("BeamInfo", BeamInfo.Select(b => b.Serialize()).ToList());

            // Added on version 2.06
            serializationInfo.AddValue("UnitsConfiguration", UnitsConfiguration.Serialize());

            // Added on version 10
            serializationInfo.AddValue("MaxFileSize", MaxFileSize);
            serializationInfo.AddValue("ShowMaxFileSize", ShowMaxFileSize);

            serializationInfo.AddValue("IsRecorderEnabled", IsRecorderEnabled);

            // Electronic sample rate (default, custom, reduced)
            serializationInfo.AddValue("SampleRateMode", SampleRateMode);
            // Separate ping delay keys for beams 0 and 1 are written only in Custom mode. The
            // BeamInfo list above already carries every beam's delay as well.
            if (SampleRateMode == IqSampleRateMode.Custom)
            {
                serializationInfo.AddValue("BeamInfo0_PingDelay", BeamInfo[0].PingDelay);
                serializationInfo.AddValue("BeamInfo1_PingDelay", BeamInfo[1].PingDelay);
            }
            
            return serializationInfo;
        }

        /// <summary>
        /// Returns a copy of this configuration.
        /// </summary>
		public DeviceConfiguration Clone()
        {
            // Very inefficient implementation
            return new DeviceConfiguration(PropertyBag.DeserializeFromString(Serialize().SerializeToString()));
        }

        /// <summary>
        /// Returns true if the values of this configuration are identical to the ones contained on the object with which we compare.
        /// 
        /// Very inefficient implementation.
        /// 
        /// This can only be used to compare novice users files, because we serialize all machine derived
        /// properties and deserialize it onto the comparison file. Therefore no machine derived properties like
        /// software version, instrument name, serial numbers, IqBox properties, software is going to be different.
        /// Meanwhile for persisted files this will create a cheap way of comparing files against software defaults.
        /// 
        /// </summary>
		public bool IsEqual(DeviceConfiguration unknownDeviceConfiguration)
        {
            // Both sides are serialized and compared through ContentsEqual, so only persisted keys
            // count. Two configurations that differ only in serial number, firmware, IqBox data or
            // statuses therefore compare as equal.
            PropertyBag uncheckedSerialization = unknownDeviceConfiguration.Serialize();
            PropertyBag thisSerialization = Serialize();
            return thisSerialization.ContentsEqual(uncheckedSerialization);
        }

        /// <summary>
        /// Conversion method.
        /// </summary>
		public static Double InvalidMetersToNaN(Double value)
        {
            // The threshold is 199999, not 200000, so 199999.5 and -200000 both become NaN, while
            // 150 is returned unchanged.
            if( Math.Abs( value ) > 199999 )
            {
                return Double.NaN;
            }    
            return value;
        }

        /// <summary>
        /// Conversion method.
        /// </summary>
		internal static Double NaNToInvalidMeters(Double value)
        {
            // Reverses InvalidMetersToNaN before values are submitted: NaN becomes 200000, and any
            // other value, including an infinity, passes through.
            if (Double.IsNaN(value))
            {
                return InvalidValueMetersOnSubmit;
            }
            return value;
        }

        /// <summary>
        /// Default number of recorded subsample profiles. See case 10298
        /// </summary>
        public int RecordSubsampleProfilesDefaultValue
        {
            // Elite instruments default to 1 recorded subsample profile and all others to 100. The
            // file constructor uses this when the key is missing.
            get { return IsEliteOptionEnabled ? 1 : 100; }
        }

        /// <summary>
        /// Default beam check interval: 100 for side looking instruments, otherwise 0.
        /// </summary>
        public int RecordBeamCheckProfilesDefaultValue
        {
            get { return IsSideLooking ? 100 : 0; }
        }

        /// <summary>
        /// Updates devices configuration the properties of type <see cref="SmartPageStatus"/> included
        /// in this collection.
        /// </summary>
        public void RecalculateSmartPageStatuses()
        {
            // A null FreeSpacePercent, as on the data-file and saved-file paths, gives CommonOk.
            // Otherwise 3 gives under 5 percent, 7 gives under 10 percent, and 10 or more gives
            // CommonOk.
            if (FreeSpacePercent != null && FreeSpacePercent < 5)
            {
                SmartPageSystemInfoStatus = SmartPageStatus.SystemInfoRecorderUnder5Percent;
            }
            else if (FreeSpacePercent != null && FreeSpacePercent < 10)
            {
                SmartPageSystemInfoStatus = SmartPageStatus.SystemInfoRecorderUnder10Percent;
            }
            else
            {
                SmartPageSystemInfoStatus = SmartPageStatus.CommonOk;
            }

            // Checks run in priority order, so a missing file name hides a missing site name. Only
            // when both names are present does the verified flag decide between not verified and
            // CommonOk.
            if (string.IsNullOrWhiteSpace(FileName))
            {
                SmartPageStandardSettingsStatus = SmartPageStatus.StandardSettingsFileNameNotSpecified;
            }
            else if (string.IsNullOrWhiteSpace(SiteName))
            {
                SmartPageStandardSettingsStatus = SmartPageStatus.StandardSettingsSiteNameNotSpecified;
            }
            else if (!StandardSettingsChanged)
            {
                SmartPageStandardSettingsStatus = SmartPageStatus.CommonSettingsNotVerified;
            }
            else
            {
                SmartPageStandardSettingsStatus = SmartPageStatus.CommonOk;
            }

            // A duration longer than the interval is invalid whether or not the settings were
            // verified. 60 over 30 fails, while 30 over 60 goes on to the verified test.
            if (SampleDuration > SampleInterval)
            {
                SmartPageDataCollectionScheduleStatus = SmartPageStatus.FlowIntervalDurationSettingsNotValid;
            }
            else if (!StandardSettingsChanged)
            {
                SmartPageDataCollectionScheduleStatus = SmartPageStatus.CommonSettingsNotVerified;
            }
            else
            {
                SmartPageDataCollectionScheduleStatus = SmartPageStatus.CommonOk;
            }

            bool bChannelShapeCheckOk;

            // Each branch chains helper checks with &&, so evaluation stops at the first failure,
            // and checks that return an object pass only when they return null. Equation channels
            // skip the instrument-inside-channel test, irregular and irregular pipe shapes are
            // tested against their points, and every other type is treated as regular.
            if (ChannelShapeConfiguration.ChannelType == BusinessLogic.Devices.ChannelType.Equation)
            {
                bChannelShapeCheckOk =
                    DeviceConfigurationHelper.CheckAreaEquations(this) == null &&
                    DeviceConfigurationHelper.AreCellSettingsOk(this) &&
                    DeviceConfigurationHelper.IsVelocityRangeOk(this) && 
                    DeviceConfigurationHelper.IsIvcEndFartherThanIvcBegin(this) &&
                    DeviceConfigurationHelper.IsIvcBeginOk(this) &&
                    DeviceConfigurationHelper.IsIvcEndOk(this);
            }
            else if (ChannelShapeConfiguration.ChannelType == BusinessLogic.Devices.ChannelType.Irregular ||
                     ChannelShapeConfiguration.ChannelType == BusinessLogic.Devices.ChannelType.IrregularPipe)
            {
                Double dObstructionSquareSideLength;
                bChannelShapeCheckOk =
                    DeviceConfigurationHelper.CheckIrregularChannelSize(this) == null &&
                    DeviceConfigurationHelper.CheckIrregularChannelPoints(this, out dObstructionSquareSideLength) == null &&
                    DeviceConfigurationHelper.CheckInstrumentInsideIrregularShapedChannel(this) &&
                    DeviceConfigurationHelper.AreCellSettingsOk(this) &&
                    DeviceConfigurationHelper.IsVelocityRangeOk(this) &&
                    DeviceConfigurationHelper.CheckMultiCellInsideIrregularChannel(this) == null &&
                    DeviceConfigurationHelper.CheckVelocityCellInsideIrregularChannel(this) == null &&
                    DeviceConfigurationHelper.IsIvcEndFartherThanIvcBegin(this) &&
                    DeviceConfigurationHelper.IsIvcBeginOk(this) &&
                    DeviceConfigurationHelper.IsIvcEndOk(this);
            }
            else // The others are all regular shapes
            {
                bChannelShapeCheckOk =
                    DeviceConfigurationHelper.CheckInstrumentInsideRegularShapedChannel(this) && 
                    DeviceConfigurationHelper.AreCellSettingsOk(this) &&
                    DeviceConfigurationHelper.IsVelocityRangeOk(this) &&
                    DeviceConfigurationHelper.CheckMultiCellsInsideRegularChannel(this) == null &&
                    DeviceConfigurationHelper.CheckVelocityCellInsideRegularChannel(this) == null &&
                    DeviceConfigurationHelper.IsIvcEndFartherThanIvcBegin(this) &&
                    DeviceConfigurationHelper.IsIvcBeginOk(this) &&
                    DeviceConfigurationHelper.IsIvcEndOk(this);
            }

            // An invalid shape outranks the unverified state, so the not-verified status appears
            // only for a shape that passes every check.
            if (!bChannelShapeCheckOk)
            {
                SmartPageChannelShapeStatus = SmartPageStatus.ChannelSettingsInvalidChannelDefinition;
            }
            else if (!ChannelShapeChanged)
            {
                SmartPageChannelShapeStatus = SmartPageStatus.CommonSettingsNotVerified;
            }
            else
            {
                SmartPageChannelShapeStatus = SmartPageStatus.CommonOk;
            }

            bool bFlowSettingsCheckOk = DeviceConfigurationHelper.IsMeanVelocityEquationTypeSupported(this);

            if (bFlowSettingsCheckOk == false)
            {
                SmartPageFlowSettingsStatus = SmartPageStatus.FlowSettingsMeanVelocityEquationTypeNotValid;
            }
            else if(FlowSettingsConfiguration.MeanVelocityEquationType == MeanVelocityEquationType.Index && FlowSettingsConfiguration.MeanVelocityEquationCoefficient == 0 && FlowSettingsConfiguration.MeanVelocityEquationStageCoefficient == 0)
            {
                SmartPageFlowSettingsStatus = SmartPageStatus.FlowSettingsMeanVelocityParametersInvalid;
            }
            else if (!FlowSettingsChanged)
            {
                SmartPageFlowSettingsStatus = SmartPageStatus.CommonSettingsNotVerified;
            }
            else
            {
                SmartPageFlowSettingsStatus = SmartPageStatus.CommonOk;
            }

            // Real-time output has no content check, only the verified flag.
            if (!RealTimeOutputSettingsChanged)
            {
                SmartPageRealTimeOutputSettingsStatus = SmartPageStatus.CommonSettingsNotVerified;
            }
            else
            {
                SmartPageRealTimeOutputSettingsStatus = SmartPageStatus.CommonOk;
            }
        }

        /// <summary>
        /// Gets the free space percent of the iq recorder.
        /// </summary>
        private static int GetFreeSpacePercent(RealtimeSession realTimeSession)
        {
            // No exception when no recorder installed
            if (realTimeSession.yfs == null || realTimeSession.yfs.TotalSpace <= 0)
            {
                // With no recorder, or zero total space, this returns 0 rather than null, so a
                // live session always has a number in FreeSpacePercent.
                return 0;
            }
            // The cast truncates, so 37 free out of 200 total gives 18.
            return (int) (100 * realTimeSession.yfs.FreeSpace / realTimeSession.yfs.TotalSpace);
        }

        /// <summary>
        /// Translates from info status object to Iq type
        /// </summary>
        /// <param name="sensorInfo"></param>
        /// <returns>Iq Type </returns>
        /// <remarks>Method to abstract redundant logic used by both Device configuration and get config on select unit</remarks>
        public static IqType GetIqTypeFromSensorInfo(YssSensorInfo sensorInfo)
        {
            // A null sensorInfo returns Unknown without throwing.
            if (null != sensorInfo)
            {
                String instType = sensorInfo.SystemInfo.InstrumentSubType; //Hard coded string - For simulation mode only
                // The system info subtype is tried first. Only when it is null or whitespace does
                // the IdentificationInfo structure supply it, and if that structure is missing the
                // value stays blank.
                if (instType == null || string.IsNullOrWhiteSpace(instType))
                {
                    var structIdentificationInfo = sensorInfo.get_Structures("IdentificationInfo");
                    if (structIdentificationInfo != null)
                    {
                        instType = (String)structIdentificationInfo.Get("instrumentSubType", "", (byte)ValueTypes.StringFixed).DbNullReplace("");
                    }
                }

                // Matching is exact and case-sensitive. Std and Plus both map to OpenChannel, and
                // any other text, including empty, falls through to Unknown, which
                // ReadConfigurationFromSensorInfo rejects.
                if (instType == "Std" || instType == "Plus")
                {
                    return IqType.OpenChannel;
                }
                if (instType == "Pipe")
                {
                    return IqType.Pipe;
                }
                if (instType == "SL3000")
                {
                    return IqType.SL3000;
                }
                if (instType == "SL1500")
                {
                    return IqType.SL1500;
                }
                if (instType == "SL500")
                {
                    return IqType.SL500;
                }
            }
            return IqType.Unknown;
        }
    }
}
