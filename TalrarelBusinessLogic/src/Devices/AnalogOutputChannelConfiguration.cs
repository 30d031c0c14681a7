/*
 * Holds the settings of one analog output channel: its channel number, the variable it outputs, a
 * minimum and maximum value, and the unit of measurement for that variable. Both constructors end
 * in the main one, so the unit is always derived from the variable and the supplied units
 * configuration. Only the variable and its range go through the property bag.
 */
using Talrarel.Framework.Units;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.Devices
{
    public class AnalogOutputChannelConfiguration : IPropertyBagSerializable
    {
        public int ChannelNumber { get; private set; }
        public AnalogOutputVariable DataVariable { get; private set; }
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public IUnitOfMeasurement UnitOfMeasurement { get; private set; }

        public AnalogOutputChannelConfiguration(int channelNumber, AnalogOutputVariable dataVariable, double minValue, double maxValue, UnitsConfiguration unitsConfiguration)
        {
            ChannelNumber = channelNumber;
            DataVariable = dataVariable;
            MinValue = minValue;
            MaxValue = maxValue;
            // The unit is looked up from the variable and the current units configuration instead
            // of being stored, so it follows any change to that configuration when the object is
            // rebuilt.
            UnitOfMeasurement = AnalogOutputVariableTranslatorAndUnitsMapper.GetUnitOfMeasurement(DataVariable, unitsConfiguration);
        }

        /// <summary>
        /// Reads back the keys written by Serialize; the caller supplies the channel number, since
        /// it is not part of the bag.
        /// </summary>
        public AnalogOutputChannelConfiguration(int channelNumber, PropertyBag serializationInfo, UnitsConfiguration unitsConfiguration)
            : this(
                    channelNumber,
                    serializationInfo.GetEnum<AnalogOutputVariable>("DataVariable"),
                    serializationInfo.GetDouble("MinValue"),
                    serializationInfo.GetDouble("MaxValue"),
                    unitsConfiguration
                   )
        {
        }

        /// <summary>
        /// Writes only the variable, minimum and maximum; the channel number and unit are left out
        /// and must come from the caller on reload.
        /// </summary>
        public PropertyBag Serialize()
        {
            var serializationInfo = new PropertyBag();
            serializationInfo.AddValue("DataVariable", DataVariable);
            serializationInfo.AddValue("MinValue", MinValue);
            serializationInfo.AddValue("MaxValue", MaxValue);
            return serializationInfo;
        }
    }
}
