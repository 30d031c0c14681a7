using System;
using System.Linq;
using Components3;
using Talrarel.Framework.Units;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// One unit per kind of quantity, as chosen for the display or for the instrument's real-time
    /// output. Each unit is stored by its unit name, in a PropertyBag and in the instrument's
    /// unitsSetup fields alike.
    /// </summary>
    public class UnitsConfiguration : IPropertyBagSerializable
    {
        /// <summary>
        /// Creates a configuration holding the given units.
        /// </summary>
        public UnitsConfiguration(IUnitOfMeasurement depthUnits, IUnitOfMeasurement velocityUnits, IUnitOfMeasurement flowUnits,
            IUnitOfMeasurement volumeUnits, IUnitOfMeasurement areaUnits, IUnitOfMeasurement temperatureUnits,
            IUnitOfMeasurement soundSpeedUnits, IUnitOfMeasurement pressureUnits)
        {
            DepthUnits = depthUnits;
            VelocityUnits = velocityUnits;
            FlowUnits = flowUnits;
            VolumeUnits = volumeUnits;
            AreaUnits = areaUnits;
            TemperatureUnits = temperatureUnits;
            SoundSpeedUnits = soundSpeedUnits;
            PressureUnits = pressureUnits;
        }

        /// <summary>
        /// Reads the units written by Serialize. A missing bag, a missing name or a name that no
        /// unit has gives the base unit.
        /// </summary>
        public UnitsConfiguration(PropertyBag serializationInfo)
        {
            Func<string, MeasurementType, IUnitOfMeasurement> read = (name, measurementType) =>
                FindUnit(measurementType, serializationInfo == null ? null : serializationInfo.GetString(name, null), measurementType.BaseUnit);

            DepthUnits = read("DepthUnits", LengthMeasurementType.Instance);
            VelocityUnits = read("VelocityUnits", VelocityMeasurementType.Instance);
            FlowUnits = read("FlowUnits", FlowMeasurementType.Instance);
            VolumeUnits = read("VolumeUnits", VolumeMeasurementType.Instance);
            AreaUnits = read("AreaUnits", AreaMeasurementType.Instance);
            TemperatureUnits = read("TemperatureUnits", TemperatureMeasurementType.Instance);
            SoundSpeedUnits = read("SoundSpeedUnits", SoundSpeedMeasurementType.Instance);
            PressureUnits = read("PressureUnits", PressureMeasurementType.Instance);
        }

        public IUnitOfMeasurement DepthUnits { get; private set; }

        public IUnitOfMeasurement VelocityUnits { get; private set; }

        public IUnitOfMeasurement FlowUnits { get; private set; }

        public IUnitOfMeasurement VolumeUnits { get; private set; }

        public IUnitOfMeasurement AreaUnits { get; private set; }

        public IUnitOfMeasurement TemperatureUnits { get; private set; }

        public IUnitOfMeasurement SoundSpeedUnits { get; private set; }

        public IUnitOfMeasurement PressureUnits { get; private set; }

        /// <summary>
        /// Key names are the persistence format; the constructor reads the same names.
        /// </summary>
        public PropertyBag Serialize()
        {
            var serializationInfo = new PropertyBag();
            serializationInfo.AddValue("DepthUnits", DepthUnits.IqUnitName);
            serializationInfo.AddValue("VelocityUnits", VelocityUnits.IqUnitName);
            serializationInfo.AddValue("FlowUnits", FlowUnits.IqUnitName);
            serializationInfo.AddValue("VolumeUnits", VolumeUnits.IqUnitName);
            serializationInfo.AddValue("AreaUnits", AreaUnits.IqUnitName);
            serializationInfo.AddValue("TemperatureUnits", TemperatureUnits.IqUnitName);
            serializationInfo.AddValue("SoundSpeedUnits", SoundSpeedUnits.IqUnitName);
            serializationInfo.AddValue("PressureUnits", PressureUnits.IqUnitName);
            return serializationInfo;
        }

        /// <summary>
        /// Returns the units held in the instrument's unitsSetup fields. A field the structure
        /// lacks, or a name no unit has, keeps this configuration's unit.
        /// </summary>
        public UnitsConfiguration GetUnitsConfiguration(YtsFixedValue iqSetup, ushort firmwareVersion)
        {
            Func<string, MeasurementType, IUnitOfMeasurement, IUnitOfMeasurement> read = (path, measurementType, unit) =>
                FindUnit(measurementType, iqSetup.Get(path, "", (byte)ValueTypes.StringFixed) as string, unit);

            return new UnitsConfiguration(
                read("unitsSetup.depthUnits", LengthMeasurementType.Instance, DepthUnits),
                read("unitsSetup.velocityUnits", VelocityMeasurementType.Instance, VelocityUnits),
                read("unitsSetup.flowUnits", FlowMeasurementType.Instance, FlowUnits),
                read("unitsSetup.volumeUnits", VolumeMeasurementType.Instance, VolumeUnits),
                read("unitsSetup.areaUnits", AreaMeasurementType.Instance, AreaUnits),
                read("unitsSetup.temperatureUnits", TemperatureMeasurementType.Instance, TemperatureUnits),
                read("unitsSetup.soundSpeedUnits", SoundSpeedMeasurementType.Instance, SoundSpeedUnits),
                read("unitsSetup.pressureUnits", PressureMeasurementType.Instance, PressureUnits));
        }

        /// <summary>
        /// Writes the units to the instrument's unitsSetup fields, which GetUnitsConfiguration
        /// reads.
        /// </summary>
        public void WriteToDeviceStructures(YtsFixedValue iqSetup, ushort firmwareVersion)
        {
            iqSetup.Set("unitsSetup.depthUnits", "", DepthUnits.IqUnitName);
            iqSetup.Set("unitsSetup.velocityUnits", "", VelocityUnits.IqUnitName);
            iqSetup.Set("unitsSetup.flowUnits", "", FlowUnits.IqUnitName);
            iqSetup.Set("unitsSetup.volumeUnits", "", VolumeUnits.IqUnitName);
            iqSetup.Set("unitsSetup.areaUnits", "", AreaUnits.IqUnitName);
            iqSetup.Set("unitsSetup.temperatureUnits", "", TemperatureUnits.IqUnitName);
            iqSetup.Set("unitsSetup.soundSpeedUnits", "", SoundSpeedUnits.IqUnitName);
            iqSetup.Set("unitsSetup.pressureUnits", "", PressureUnits.IqUnitName);
        }

        private static IUnitOfMeasurement FindUnit(MeasurementType measurementType, string unitName, IUnitOfMeasurement defaultUnit)
        {
            return measurementType.Units.FirstOrDefault(u => u.IqUnitName == unitName) ?? defaultUnit;
        }
    }
}
