using Talrarel.Framework.Units;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Maps the variable an analog output drives to the unit its range is given in.
    /// </summary>
    public static class AnalogOutputVariableTranslatorAndUnitsMapper
    {
        /// <summary>
        /// Returns the unit of the variable in the given units configuration, or null for a
        /// variable without a unit (no output, system status).
        /// </summary>
        public static IUnitOfMeasurement GetUnitOfMeasurement(AnalogOutputVariable analogOutputVariable, UnitsConfiguration unitsConfiguration)
        {
            switch (analogOutputVariable)
            {
                case AnalogOutputVariable.Flow:
                    return unitsConfiguration.FlowUnits;
                case AnalogOutputVariable.Stage:
                case AnalogOutputVariable.Depth:
                    return unitsConfiguration.DepthUnits;
                case AnalogOutputVariable.MeanVelocity:
                    return unitsConfiguration.VelocityUnits;
                case AnalogOutputVariable.VolumeTotal:
                    return unitsConfiguration.VolumeUnits;
                case AnalogOutputVariable.Temperature:
                    return unitsConfiguration.TemperatureUnits;
                default:
                    return null;
            }
        }
    }
}
