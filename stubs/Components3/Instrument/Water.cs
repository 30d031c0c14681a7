// Plain stand-in for the instrument (no real instrument is reached): what the instrument measures,
// computed from the water it stands in (the water keys of its state: depth above the instrument,
// mean velocity, temperature, air pressure, battery, tilt, noise and echo level) and from its
// settings (channel shape, mounting height, sound speed, salinity, beam geometry, cells). The
// area follows the channel type: irregular (survey points), trapezoid or round pipe; other types
// give no area and so no flow.
using System;
using System.Globalization;

namespace Components3.Instrument
{
    /// <summary>
    /// One set of readings of the instrument.
    /// </summary>
    internal sealed class Water
    {
        /// <summary>Beams the instrument has.</summary>
        internal const int BeamCount = 5;

        /// <summary>Pressure of one metre of water, dbar.</summary>
        private const double DbarPerMetre = 0.980665;

        private Water()
        {
        }

        /// <summary>Water above the instrument, m.</summary>
        public double Depth { get; private set; }

        /// <summary>Water level above the channel bottom, m.</summary>
        public double Stage { get; private set; }

        /// <summary>Wetted area, m2.</summary>
        public double Area { get; private set; }

        /// <summary>Mean velocity, m/s.</summary>
        public double MeanVelocity { get; private set; }

        /// <summary>Flow, m3/s.</summary>
        public double Flow { get; private set; }

        /// <summary>C.</summary>
        public double Temperature { get; private set; }

        /// <summary>m/s.</summary>
        public double SoundSpeed { get; private set; }

        /// <summary>ppt.</summary>
        public double Salinity { get; private set; }

        /// <summary>Pressure at the sensor, dbar.</summary>
        public double RawPressure { get; private set; }

        /// <summary>Pressure less the offset set in air, dbar.</summary>
        public double AdjustedPressure { get; private set; }

        public double BatteryVoltage { get; private set; }

        public double ExternalBatteryVoltage { get; private set; }

        /// <summary>Degrees.</summary>
        public double Pitch { get; private set; }

        /// <summary>Degrees.</summary>
        public double Roll { get; private set; }

        public bool InWater { get; private set; }

        /// <summary>Velocity in instrument x, y, z, m/s.</summary>
        public double[] VelocityXyz { get; private set; }

        /// <summary>Velocity along each beam, m/s.</summary>
        public double[] BeamVelocity { get; private set; }

        /// <summary>Noise level, counts.</summary>
        public double NoiseLevel { get; private set; }

        private double _echo;
        private double _maxRange;
        private double[] _azimuth;
        private double[] _elevation;
        private double[] _frequency;

        /// <summary>
        /// The readings now, from the state and the settings.
        /// </summary>
        public static Water Measure(DeviceState state, YtsFixedValue iqSetup, YtsFixedValue info)
        {
            var w = new Water();
            w.Depth = Math.Max(0, state.GetDouble("WaterDepth"));
            w.Stage = w.Depth + Number(iqSetup, "flowSetup.instrument_Z", "m");
            w.Area = WettedArea(iqSetup, w.Stage);
            w.MeanVelocity = state.GetDouble("MeanVelocity");
            w.InWater = w.Depth > 0;
            w.Flow = w.InWater ? w.MeanVelocity * w.Area : 0;
            w.Temperature = state.GetDouble("WaterTemperature");
            w.Salinity = Number(iqSetup, "basicSetup.userSalinity", "ppt");
            double fixedSoundSpeed = Number(iqSetup, "advancedSetup.fixedSoundSpeed", "m/s");
            double t = w.Temperature;
            // Medwin's formula for the speed of sound in water.
            w.SoundSpeed = fixedSoundSpeed > 0 ? fixedSoundSpeed
                : 1449.2 + 4.6 * t - 0.055 * t * t + 0.00029 * t * t * t + (1.34 - 0.01 * t) * (w.Salinity - 35) + 0.016 * w.Depth;
            w.RawPressure = state.GetDouble("AirPressure") + DbarPerMetre * w.Depth;
            w.AdjustedPressure = w.RawPressure - state.GetDouble("PressureOffset");
            w.BatteryVoltage = state.GetDouble("BatteryVoltage");
            w.ExternalBatteryVoltage = state.GetDouble("ExternalBatteryVoltage");
            w.Pitch = state.GetDouble("Pitch");
            w.Roll = state.GetDouble("Roll");
            w.NoiseLevel = state.GetDouble("NoiseLevel");
            w._echo = state.GetDouble("EchoAmplitude");
            w._maxRange = Number(iqSetup, "advancedSetup.maxRange", "m");

            w.VelocityXyz = new[] { w.InWater ? w.MeanVelocity : 0, 0.0, 0.0 };
            w._azimuth = new double[BeamCount];
            w._elevation = new double[BeamCount];
            w._frequency = new double[BeamCount];
            w.BeamVelocity = new double[BeamCount];
            for (int i = 0; i < BeamCount; i++)
            {
                string beam = "beamInfo[" + i.ToString(CultureInfo.InvariantCulture) + "].";
                w._azimuth[i] = Number(info, beam + "beamAzimuth", "rad");
                w._elevation[i] = Number(info, beam + "beamElevation", "rad");
                w._frequency[i] = Number(info, beam + "systemFrequency", "Hz");
                w.BeamVelocity[i] = w.VelocityXyz[0] * Math.Cos(w._elevation[i]) * Math.Cos(w._azimuth[i])
                    + w.VelocityXyz[1] * Math.Cos(w._elevation[i]) * Math.Sin(w._azimuth[i])
                    + w.VelocityXyz[2] * Math.Sin(w._elevation[i]);
            }
            return w;
        }

        /// <summary>
        /// Azimuth of a beam, rad.
        /// </summary>
        public double Azimuth(int beam)
        {
            return _azimuth[beam];
        }

        /// <summary>
        /// Elevation of a beam, rad.
        /// </summary>
        public double Elevation(int beam)
        {
            return _elevation[beam];
        }

        /// <summary>
        /// Whether a beam is fitted (has a frequency).
        /// </summary>
        public bool HasBeam(int beam)
        {
            return beam >= 0 && beam < BeamCount && _frequency[beam] > 0;
        }

        /// <summary>
        /// Echo amplitude of a beam at <paramref name="range"/> metres, counts: the echo of the
        /// water falls with range and ends at the maximum range (for the vertical beam, at the
        /// surface, which echoes strongly); noise is always there.
        /// </summary>
        public double Amplitude(int beam, double range, double cellLength, bool attenuated)
        {
            double echo = _echo / Math.Max(range, 0.1);
            bool vertical = Math.Abs(_elevation[beam]) > Math.PI / 4;
            double end = vertical ? Depth : _maxRange;
            if (!InWater || range > end + cellLength / 2)
            {
                echo = 0;
            }
            else if (vertical && Math.Abs(range - Depth) <= cellLength / 2)
            {
                echo += _echo;
            }
            return NoiseLevel + (attenuated ? echo / 4 : echo);
        }

        private static double WettedArea(YtsFixedValue s, double stage)
        {
            if (stage <= 0)
            {
                return 0;
            }
            switch ((int)Number(s, "flowSetup.channelType", ""))
            {
                case 0:
                case 5:
                    return SurveyArea(s, stage);
                case 1:
                case 2:
                    double bottom = Number(s, "flowSetup.bottomWidth", "m");
                    double top = Number(s, "flowSetup.topWidth", "m");
                    double depth = Number(s, "flowSetup.channelDepth", "m");
                    double slope = depth > 0 ? (top - bottom) / (2 * depth) : 0;
                    double h = (int)Number(s, "flowSetup.channelType", "") == 2 ? Math.Min(stage, depth) : stage;
                    return h * (bottom + slope * h);
                case 3:
                    double d = Number(s, "flowSetup.pipeDiameter", "m");
                    if (d <= 0)
                    {
                        return 0;
                    }
                    double filled = Math.Min(stage, d);
                    double theta = 2 * Math.Acos(1 - 2 * filled / d);
                    return d * d / 8 * (theta - Math.Sin(theta));
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Area between the water level and the surveyed bed (points y, z in order across).
        /// </summary>
        private static double SurveyArea(YtsFixedValue s, double stage)
        {
            int count = (int)Number(s, "flowSetup.surveyPointCount", "");
            double area = 0;
            for (int i = 1; i < count; i++)
            {
                double y1 = Number(s, "flowSetup.channel_Y[" + (i - 1).ToString(CultureInfo.InvariantCulture) + "]", "m");
                double z1 = Number(s, "flowSetup.channel_Z[" + (i - 1).ToString(CultureInfo.InvariantCulture) + "]", "m");
                double y2 = Number(s, "flowSetup.channel_Y[" + i.ToString(CultureInfo.InvariantCulture) + "]", "m");
                double z2 = Number(s, "flowSetup.channel_Z[" + i.ToString(CultureInfo.InvariantCulture) + "]", "m");
                double d1 = stage - z1;
                double d2 = stage - z2;
                double width = Math.Abs(y2 - y1);
                if (d1 >= 0 && d2 >= 0)
                {
                    area += (d1 + d2) / 2 * width;
                }
                else if (d1 > 0 || d2 > 0)
                {
                    double wet = Math.Max(d1, d2);
                    area += wet * (wet / (Math.Abs(d1) + Math.Abs(d2))) * width / 2;
                }
            }
            return area;
        }

        /// <summary>
        /// A number of a structure in <paramref name="unit"/>; 0 when the structure lacks it.
        /// </summary>
        internal static double Number(YtsFixedValue s, string path, string unit)
        {
            object value = s == null ? DBNull.Value : s.Get(path, unit, 12);
            return value is double && !double.IsNaN((double)value) ? (double)value : 0;
        }
    }
}
