namespace Talrarel.Globals.Structures
{
    /// <summary>
    /// Sensor readings of the instrument, as Connection.GetSensorParameters reads them. Values
    /// that the instrument's version does not report stay 0.
    /// </summary>
    public class Sensors
    {
        public double SampleNumber { get; set; }

        public double Temperature { get; set; }

        public double Pressure { get; set; }

        public double BatteryVoltage { get; set; }

        public double ExternalBatteryVoltage { get; set; }

        public double Pitch { get; set; }

        public double Roll { get; set; }

        public double VerticalBeamDepth { get; set; }

        public double SystemInWater { get; set; }

        public double SoundSpeed { get; set; }
    }
}
