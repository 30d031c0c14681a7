using Talrarel.Globals;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Placeholder to create an Estimated Battery Life class. For now, contains actual estimation experimental data
    /// that was finally decided by futher testing to be the expected value. Look at SWTUNER-845 for reference to
    /// where and why these values were chosen.
    /// </summary>
    public static class EstimatedBatteryLifeInDays
    {
        /// <summary>
        /// The estimate is mean current over one sample cycle, with the result in days. Branch
        /// order sets priority: analog output first, then 4-20, then the box, then Modbus.
        /// </summary>
        public static double CalculateEstimatedBatteryLifeInDays(double sampleDuration, double sampleInterval, double batteryVoltage, double batteryCapacity, bool isIqBoxPresent, bool isIqHas4To20, RealTimeOutputType realTimeOutputType)
        {
            double activeCurrentMeasurementMode = 0.75;
            double sleepCurrentMeasurementMode = 0.03;
            if(realTimeOutputType == RealTimeOutputType.Analog)
            {
                activeCurrentMeasurementMode = 2;
                sleepCurrentMeasurementMode = 1.5;
            }
            else if(isIqHas4To20)
            {
                activeCurrentMeasurementMode = 0.9;
                sleepCurrentMeasurementMode = 0.17;
            }
            else if(isIqBoxPresent)
            {
                activeCurrentMeasurementMode = 0.85;
                sleepCurrentMeasurementMode = 0.11;
            }
            else if(realTimeOutputType == RealTimeOutputType.Modbus)
            {
                sleepCurrentMeasurementMode = 0.15;
            }

            // The time-weighted current over one interval. Example: duration 60, interval 900
            // gives (60*0.75 + 840*0.03)/900 = 0.078. A zero interval makes the result NaN or
            // infinite, and a duration longer than the interval lowers the sleep term.
            double averageCurrent = ((sampleDuration * activeCurrentMeasurementMode) + ((sampleInterval - sampleDuration) * sleepCurrentMeasurementMode)) / sampleInterval;
            // Uses 80% of voltage times capacity, divided by the daily draw. Example: 12 and 100
            // with a current of 0.078 gives 960/1.872, about 513 days.
            double lifetimeInDays = 0.8 * batteryVoltage * batteryCapacity / (24 * averageCurrent);

            return lifetimeInDays;
        }
    }
}
