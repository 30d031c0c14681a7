/*
 * Edits the real-time output part of the device configuration. The constructor copies the current
 * units, output type, coordinate system, Modbus, SDI-12 and analog settings from
 * DeviceConfiguration into editable properties, and it fills the item lists that the pull-downs
 * choose from. TransferEditedValuesToDeviceConfiguration writes all of them back; the analog type
 * and channels are written only when the analog option is enabled. Each analog channel is wrapped
 * in an AnalogOutputChannelModel, whose min and max fields check each other.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Units;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// The real-time output of the instrument: the units it outputs in, the output type, the
    /// coordinate system of the velocities and the Modbus, SDI-12 and analog (4-20 mA) settings.
    /// </summary>
    public sealed class RealTimeOutputEditorModel : SystemConfigurationEditorModelBase
    {
        /// <summary>
        /// Every edited property starts as the configuration's current value. A save without
        /// changes therefore writes the same values back, although the units and the analog
        /// channels are rebuilt as new objects.
        /// </summary>
        public RealTimeOutputEditorModel(SystemConfigurationViewModel systemConfigurationViewModel)
            : base(systemConfigurationViewModel)
        {
            var units = DeviceConfiguration.UnitsConfiguration;
            // The item lists hold every unit that each measurement type offers. The selections
            // below are taken from the configuration's UnitsConfiguration.
            DepthUnitItems = LengthMeasurementType.Instance.Units;
            VelocityUnitItems = VelocityMeasurementType.Instance.Units;
            FlowUnitItems = FlowMeasurementType.Instance.Units;
            VolumeUnitItems = VolumeMeasurementType.Instance.Units;
            AreaUnitItems = AreaMeasurementType.Instance.Units;
            TemperatureUnitItems = TemperatureMeasurementType.Instance.Units;
            SoundSpeedUnitItems = SoundSpeedMeasurementType.Instance.Units;
            PressureUnitItems = PressureMeasurementType.Instance.Units;
            DepthUnits = units.DepthUnits;
            VelocityUnits = units.VelocityUnits;
            FlowUnits = units.FlowUnits;
            VolumeUnits = units.VolumeUnits;
            AreaUnits = units.AreaUnits;
            TemperatureUnits = units.TemperatureUnits;
            SoundSpeedUnits = units.SoundSpeedUnits;
            PressureUnits = units.PressureUnits;

            // Every defined member of each enum is offered, in ascending order of value, with no
            // filtering by instrument.
            RealTimeOutputTypeItems = Enum.GetValues(typeof(RealTimeOutputType)).Cast<RealTimeOutputType>().ToList();
            OutputCoordinateSystemItems = Enum.GetValues(typeof(IqCoordinateSystem)).Cast<IqCoordinateSystem>().ToList();
            ModbusBaudRateItems = Enum.GetValues(typeof(ModbusBaudRate)).Cast<ModbusBaudRate>().ToList();
            ModbusParityItems = Enum.GetValues(typeof(ModbusParity)).Cast<ModbusParity>().ToList();
            ModbusFloatFormatItems = Enum.GetValues(typeof(ModbusFloatFormat)).Cast<ModbusFloatFormat>().ToList();
            AnalogOutputTypeItems = Enum.GetValues(typeof(AnalogOutputType)).Cast<AnalogOutputType>().ToList();
            AnalogOutputVariableItems = Enum.GetValues(typeof(AnalogOutputVariable)).Cast<AnalogOutputVariable>().ToList();

            RealTimeOutputType = DeviceConfiguration.RealTimeOutputType;
            OutputCoordinateSystem = DeviceConfiguration.OutputCoordinateSystem;
            // Modbus addresses run from 1 to 247.
            ModbusAddress = new ValidatedInt32(1, 247) { Value = DeviceConfiguration.ModbusAddress };
            ModbusBaudRate = DeviceConfiguration.ModbusBaudRate;
            ModbusParity = DeviceConfiguration.ModbusParity;
            ModbusFloatFormat = DeviceConfiguration.ModbusFloatFormat;
            Sdi12Address = DeviceConfiguration.Sdi12Address;
            AnalogOutputType = DeviceConfiguration.AnalogOutputType;
            // Each channel configuration becomes a channel model with its own validated min and
            // max. On save the channels are rebuilt from these models; the existing configurations
            // are not updated in place.
            AnalogOutputChannels = DeviceConfiguration.AnalogOutputChannels.Select(c => new AnalogOutputChannelModel(c)).ToList();
        }

        public IList<IUnitOfMeasurement> DepthUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> VelocityUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> FlowUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> VolumeUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> AreaUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> TemperatureUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> SoundSpeedUnitItems { get; private set; }
        public IList<IUnitOfMeasurement> PressureUnitItems { get; private set; }

        /// <summary>
        /// These are the selected units. All eight are combined into one UnitsConfiguration on
        /// save, and the analog channels take that same object.
        /// </summary>
        public IUnitOfMeasurement DepthUnits { get; set; }
        public IUnitOfMeasurement VelocityUnits { get; set; }
        public IUnitOfMeasurement FlowUnits { get; set; }
        public IUnitOfMeasurement VolumeUnits { get; set; }
        public IUnitOfMeasurement AreaUnits { get; set; }
        public IUnitOfMeasurement TemperatureUnits { get; set; }
        public IUnitOfMeasurement SoundSpeedUnits { get; set; }
        public IUnitOfMeasurement PressureUnits { get; set; }

        public IList<RealTimeOutputType> RealTimeOutputTypeItems { get; private set; }

        public RealTimeOutputType RealTimeOutputType { get; set; }

        public IList<IqCoordinateSystem> OutputCoordinateSystemItems { get; private set; }

        public IqCoordinateSystem OutputCoordinateSystem { get; set; }

        /// <summary>
        /// Instruments whose firmware does not have the setting output XYZ velocities.
        /// </summary>
        public bool IsOutputCoordinateSystemEnabled
        {
            get { return DeviceConfiguration.IsOutputCoordinateSystemEnabled; }
        }

        public ValidatedInt32 ModbusAddress { get; private set; }

        public IList<ModbusBaudRate> ModbusBaudRateItems { get; private set; }

        public ModbusBaudRate ModbusBaudRate { get; set; }

        public IList<ModbusParity> ModbusParityItems { get; private set; }

        public ModbusParity ModbusParity { get; set; }

        public IList<ModbusFloatFormat> ModbusFloatFormatItems { get; private set; }

        public ModbusFloatFormat ModbusFloatFormat { get; set; }

        /// <summary>
        /// Unlike ModbusAddress, this has no validator. Any text, including an empty one, passes
        /// IsValid and is saved as typed.
        /// </summary>
        public string Sdi12Address { get; set; }

        public bool IsAnalogOutputOptionEnabled
        {
            // This is read live from the configuration, not copied in the constructor. It decides
            // both whether the channels count toward IsValid and whether they are saved.
            get { return DeviceConfiguration.IsAnalogOutputOptionEnabled; }
        }

        public IList<AnalogOutputType> AnalogOutputTypeItems { get; private set; }

        public AnalogOutputType AnalogOutputType { get; set; }

        public IList<AnalogOutputVariable> AnalogOutputVariableItems { get; private set; }

        public IList<AnalogOutputChannelModel> AnalogOutputChannels { get; private set; }

        public override bool IsValid
        {
            // Example: Modbus address 0 always makes the editor invalid. A channel with min 5 and
            // max 2 makes it invalid only while the analog option is enabled, because disabled
            // channels are neither checked nor saved.
            get { return ModbusAddress.IsValid && (!IsAnalogOutputOptionEnabled || AnalogOutputChannels.All(c => c.IsValid)); }
        }

        protected override void TransferEditedValuesToDeviceConfiguration()
        {
            // The units object is built once, before the channels. The configuration and every
            // analog channel then share the same instance.
            var units = new UnitsConfiguration(DepthUnits, VelocityUnits, FlowUnits, VolumeUnits, AreaUnits, TemperatureUnits, SoundSpeedUnits, PressureUnits);
            DeviceConfiguration.UnitsConfiguration = units;
            DeviceConfiguration.RealTimeOutputType = RealTimeOutputType;
            DeviceConfiguration.OutputCoordinateSystem = OutputCoordinateSystem;
            DeviceConfiguration.ModbusAddress = ModbusAddress.Value;
            DeviceConfiguration.ModbusBaudRate = ModbusBaudRate;
            DeviceConfiguration.ModbusParity = ModbusParity;
            DeviceConfiguration.ModbusFloatFormat = ModbusFloatFormat;
            DeviceConfiguration.Sdi12Address = Sdi12Address;
            if (IsAnalogOutputOptionEnabled)
            {
                DeviceConfiguration.AnalogOutputType = AnalogOutputType;
                // The channels take their units from the units just chosen.
                DeviceConfiguration.AnalogOutputChannels = AnalogOutputChannels
                    .Select(c => new AnalogOutputChannelConfiguration(c.ChannelNumber, c.DataVariable, c.MinValue.Value, c.MaxValue.Value, units))
                    .ToArray();
            }
            // This flag is set whether or not anything was edited, so every save through this
            // editor marks the real-time output settings as changed.
            DeviceConfiguration.RealTimeOutputSettingsChanged = true;
        }
    }

    /// <summary>
    /// One analog output channel: the value it outputs and the values at its lowest and highest
    /// output.
    /// </summary>
    public sealed class AnalogOutputChannelModel
    {
        /// <summary>
        /// Both validators use CheckRange as their change handler. That handler may run while the
        /// second validator is not yet assigned, and its null check covers that case.
        /// </summary>
        public AnalogOutputChannelModel(AnalogOutputChannelConfiguration channel)
        {
            ChannelNumber = channel.ChannelNumber;
            DataVariable = channel.DataVariable;
            MinValue = new ValidatedDouble("G", true, CheckRange) { Value = channel.MinValue };
            MaxValue = new ValidatedDouble("G", true, CheckRange) { Value = channel.MaxValue };
        }

        /// <summary>
        /// The channel number is copied in and written back unchanged; it is not edited here.
        /// </summary>
        public int ChannelNumber { get; private set; }

        public AnalogOutputVariable DataVariable { get; set; }

        public ValidatedDouble MinValue { get; private set; }

        public ValidatedDouble MaxValue { get; private set; }

        public bool IsValid
        {
            get { return MinValue.IsValid && MaxValue.IsValid; }
        }

        private void CheckRange(object sender, ValidatedValueChangedEventArgs e)
        {
            if (MinValue == null || MaxValue == null)
            {
                return;
            }

            // The values are compared only when both are valid on their own, so a bad number shows
            // its own error instead of the range error. Equal values also fail: min 4 with max 4
            // gives the message. The same message goes to both fields and null clears both, so
            // fixing either field clears the error on the other.
            string errorMessage = MinValue.IsValidStandalone && MaxValue.IsValidStandalone && MinValue.Value >= MaxValue.Value
                                      ? Lang.ValidationError_MinMaxValue
                                      : null;
            MinValue.SetGlobalErrorMessage(errorMessage);
            MaxValue.SetGlobalErrorMessage(errorMessage);
        }
    }
}
