/*
 * Holds one reading as plain settable properties with no logic, so whatever fills it decides which
 * values are set. Every scalar is a double, including the sample number and the status values.
 */
using System;

namespace Talrarel.Globals.Structures
{
    /// <summary>
    /// The latest real-time sample and multi-cell profile of the instrument, as
    /// Connection.GetRealTimeResults reads them, in base units.
    /// </summary>
    public class RealTimeData
    {
        public double SampleNumber { get; set; }

        /// <summary>
        /// Defaults to DateTime.MinValue when never set.
        /// </summary>
        public DateTime Time { get; set; }

        public double Flow { get; set; }

        public double Stage { get; set; }

        public double Depth { get; set; }

        public double Temperature { get; set; }

        public double SoundSpeed { get; set; }

        public double Pressure { get; set; }

        public double BatteryVoltage { get; set; }

        public double Pitch { get; set; }

        public double Roll { get; set; }

        /// <summary>
        /// Status and in-water state are stored as doubles like the measurements, so any test on
        /// them compares numeric values.
        /// </summary>
        public double SystemStatus { get; set; }

        public double SystemInWater { get; set; }

        public double MeanVelocity { get; set; }

        public double VelocityX { get; set; }

        public double VelocityY { get; set; }

        public double VelocityZ { get; set; }

        public double VelocityE { get; set; }

        public double VelocityBeam1 { get; set; }

        public double VelocityBeam2 { get; set; }

        public double VelocityBeam3 { get; set; }

        public double VelocityBeam4 { get; set; }

        /// <summary>
        /// The per-cell arrays are null until assigned, and nothing here checks that they have the
        /// same length.
        /// </summary>
        public double[] VelocityCellNumber { get; set; }

        public double[] VelocityCellX { get; set; }

        public double[] VelocityCellY { get; set; }

        public double[] VelocityCellBeam1 { get; set; }

        public double[] VelocityCellBeam2 { get; set; }

        public double[] VelocityCellAmp1 { get; set; }

        public double[] VelocityCellAmp2 { get; set; }
    }
}
