// Replacement for the beam-check ("mini-ping") data types of Components3: MiniPingConfig (what
// to ping), MiniPingInfo with MiniPingSysInfo and MiniPingBeamInfo (beam geometry and cell
// range), and MiniPingData (pings accumulated and averaged, from a .bng file or the live link).
// MiniPingData is partial: the live session adds its Accumulate(MiniPingClient) elsewhere,
// through AccumulatePing.
//
// In a .bng data file (format: YdfDataSession.cs) the structures and pings are:
//   structure MiniPingSysInfo   beamCount u8; beam[i].azimuth f32 rad; beam[i].elevation f32 rad
//   structure MiniPingInfo3     beam[i].rangeOffset f64 m; beam[i].rangeScale f64 m
//                               (cell k of beam i lies at rangeOffset + k * rangeScale)
//   structure MiniPingConfig3   beamMask, f0divider, flushTxBeforePing, use16bitData,
//                               useSineCosine (i32); beam[i].pulseLength, beam[i].blankLength,
//                               beam[i].range (f32 cm); beam[i].receiverAttenuation (u8)
//   table 0, one sample a ping: SampleNumber, SampleTime, and per beam i a sub-sample "Beam-<i>"
//                               with Amplitude (counts, one element a cell) and Noise (counts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Components3
{
    /// <summary>
    /// What the instrument is asked to ping.
    /// </summary>
    public class MiniPingConfig
    {
        private readonly List<MiniPingBeamConfig> _beams = new List<MiniPingBeamConfig>();

        /// <summary>Bit n set = beam n pinged.</summary>
        public int BeamMask { get; set; }

        public int F0divider { get; set; }

        public int FlushTxBeforePing { get; set; }

        public int Use16bitData { get; set; }

        public int UseSineCosine { get; set; }

        /// <summary>
        /// The settings of one beam (changes to it change this configuration).
        /// </summary>
        public MiniPingBeamConfig get_BeamConfig(int beam)
        {
            while (_beams.Count <= beam)
            {
                _beams.Add(new MiniPingBeamConfig());
            }
            return _beams[beam];
        }

        /// <summary>
        /// Takes the configuration from a "MiniPingConfig3" structure.
        /// </summary>
        public void ReadFromStructure(YtsFixedValue config)
        {
            BeamMask = MiniPingInfo.ReadInt(config, "beamMask");
            F0divider = MiniPingInfo.ReadInt(config, "f0divider");
            FlushTxBeforePing = MiniPingInfo.ReadInt(config, "flushTxBeforePing");
            Use16bitData = MiniPingInfo.ReadInt(config, "use16bitData");
            UseSineCosine = MiniPingInfo.ReadInt(config, "useSineCosine");
            _beams.Clear();
            for (int i = 0; config.Get(MiniPingInfo.BeamPath(i, "range"), "") is IConvertible; i++)
            {
                MiniPingBeamConfig beam = get_BeamConfig(i);
                beam.PulseLengthInCm = (float)MiniPingInfo.ReadDouble(config, MiniPingInfo.BeamPath(i, "pulseLength"), "cm");
                beam.BlankLengthInCm = (float)MiniPingInfo.ReadDouble(config, MiniPingInfo.BeamPath(i, "blankLength"), "cm");
                beam.RangeInCm = (float)MiniPingInfo.ReadDouble(config, MiniPingInfo.BeamPath(i, "range"), "cm");
                beam.ReceiverAttenuation = MiniPingInfo.ReadInt(config, MiniPingInfo.BeamPath(i, "receiverAttenuation")) != 0;
            }
        }

        /// <summary>
        /// The configuration as a "MiniPingConfig3" structure.
        /// </summary>
        public YtsFixedValue ToStructure()
        {
            var config = new YtsFixedValue("MiniPingConfig3");
            config.Set("beamMask", "", BeamMask);
            config.Set("f0divider", "", F0divider);
            config.Set("flushTxBeforePing", "", FlushTxBeforePing);
            config.Set("use16bitData", "", Use16bitData);
            config.Set("useSineCosine", "", UseSineCosine);
            for (int i = 0; i < _beams.Count; i++)
            {
                config.Set(MiniPingInfo.BeamPath(i, "pulseLength"), "cm", _beams[i].PulseLengthInCm);
                config.Set(MiniPingInfo.BeamPath(i, "blankLength"), "cm", _beams[i].BlankLengthInCm);
                config.Set(MiniPingInfo.BeamPath(i, "range"), "cm", _beams[i].RangeInCm);
                config.Set(MiniPingInfo.BeamPath(i, "receiverAttenuation"), "", (byte)(_beams[i].ReceiverAttenuation ? 1 : 0));
            }
            return config;
        }
    }

    /// <summary>
    /// The creatable name of <see cref="MiniPingConfig"/>.
    /// </summary>
    public class MiniPingConfigClass : MiniPingConfig
    {
    }

    /// <summary>
    /// Ping settings of one beam.
    /// </summary>
    public class MiniPingBeamConfig
    {
        public float PulseLengthInCm { get; set; }

        public float BlankLengthInCm { get; set; }

        public float RangeInCm { get; set; }

        public bool ReceiverAttenuation { get; set; }
    }

    /// <summary>
    /// Geometry and cell ranges of the beams that pinged.
    /// </summary>
    public class MiniPingInfo
    {
        private readonly List<MiniPingBeamInfo> _beams = new List<MiniPingBeamInfo>();

        public MiniPingInfo()
        {
            SysInfo = new MiniPingSysInfo();
        }

        public MiniPingSysInfo SysInfo { get; private set; }

        /// <summary>
        /// Cell range of one beam (zero for a beam the info does not describe).
        /// </summary>
        public MiniPingBeamInfo get_BeamInfo(uint beam)
        {
            return beam < _beams.Count ? _beams[(int)beam] : new MiniPingBeamInfo();
        }

        /// <summary>
        /// Takes the info from the "MiniPingInfo3" and "MiniPingSysInfo" structures.
        /// </summary>
        public void ReadFromStructure(YtsFixedValue info, YtsFixedValue sysInfo)
        {
            SysInfo.ReadFromStructure(sysInfo);
            _beams.Clear();
            for (int i = 0; i < SysInfo.BeamCount; i++)
            {
                _beams.Add(new MiniPingBeamInfo
                {
                    RangeOffsetM = ReadDouble(info, BeamPath(i, "rangeOffset"), "m"),
                    RangeScaleM = ReadDouble(info, BeamPath(i, "rangeScale"), "m")
                });
            }
        }

        internal static string BeamPath(int beam, string field)
        {
            return "beam[" + beam.ToString(CultureInfo.InvariantCulture) + "]." + field;
        }

        internal static double ReadDouble(YtsFixedValue structure, string path, string unit)
        {
            object value = structure == null ? DBNull.Value : structure.Get(path, unit, 12);
            return value is DBNull ? 0 : (double)value;
        }

        internal static int ReadInt(YtsFixedValue structure, string path)
        {
            object value = structure == null ? DBNull.Value : structure.Get(path, "", 7);
            return value is DBNull ? 0 : (int)value;
        }
    }

    /// <summary>
    /// The creatable name of <see cref="MiniPingInfo"/>.
    /// </summary>
    public class MiniPingInfoClass : MiniPingInfo
    {
    }

    /// <summary>
    /// Cell range of one beam.
    /// </summary>
    public class MiniPingBeamInfo
    {
        /// <summary>Range of cell 0, in metres.</summary>
        public double RangeOffsetM { get; set; }

        /// <summary>Range step from one cell to the next, in metres.</summary>
        public double RangeScaleM { get; set; }
    }

    /// <summary>
    /// The creatable name of <see cref="MiniPingBeamInfo"/>.
    /// </summary>
    public class MiniPingBeamInfoClass : MiniPingBeamInfo
    {
    }

    /// <summary>
    /// Number and directions of the beams.
    /// </summary>
    public class MiniPingSysInfo
    {
        private float[] _azimuth = new float[0];
        private float[] _elevation = new float[0];

        public uint BeamCount
        {
            get { return (uint)_azimuth.Length; }
        }

        /// <summary>Azimuth of each beam in radians.</summary>
        public float[] BeamAzimuth
        {
            get { return _azimuth; }
        }

        /// <summary>Elevation of each beam in radians.</summary>
        public float[] BeamElevation
        {
            get { return _elevation; }
        }

        public float get_BeamAzimuth(uint beam)
        {
            return _azimuth[beam];
        }

        public float get_BeamElevation(uint beam)
        {
            return _elevation[beam];
        }

        /// <summary>
        /// Takes the beams from a "MiniPingSysInfo" structure.
        /// </summary>
        public void ReadFromStructure(YtsFixedValue sysInfo)
        {
            int count = MiniPingInfo.ReadInt(sysInfo, "beamCount");
            _azimuth = new float[count];
            _elevation = new float[count];
            for (int i = 0; i < count; i++)
            {
                _azimuth[i] = (float)MiniPingInfo.ReadDouble(sysInfo, MiniPingInfo.BeamPath(i, "azimuth"), "rad");
                _elevation[i] = (float)MiniPingInfo.ReadDouble(sysInfo, MiniPingInfo.BeamPath(i, "elevation"), "rad");
            }
        }
    }

    /// <summary>
    /// Amplitude statistics of one beam over the pings accumulated.
    /// </summary>
    public class MiniPingStats
    {
        /// <summary>Largest averaged cell amplitude, counts.</summary>
        public double ampMax;

        /// <summary>Smallest averaged cell amplitude, counts.</summary>
        public double ampMin;

        /// <summary>Mean noise level, counts.</summary>
        public double noiseLevel;
    }

    /// <summary>
    /// Pings accumulated per beam: averaged amplitude profiles and their statistics.
    /// </summary>
    public partial class MiniPingData
    {
        /// <summary>Beam slots always present in <see cref="Stats"/> (beams 0 to 4).</summary>
        private const int MinimumBeams = 5;

        private readonly List<double[]> _amplitudeSums = new List<double[]>();
        private readonly List<double> _noiseSums = new List<double>();
        private readonly List<int> _pingCounts = new List<int>();
        private readonly MiniPingStatsCollection _stats;

        public MiniPingData()
        {
            _stats = new MiniPingStatsCollection(this);
            Reset();
        }

        /// <summary>
        /// Number of pings accumulated since the last <see cref="Reset"/>.
        /// </summary>
        public int PingsAccumulated { get; private set; }

        /// <summary>
        /// Statistics per beam; a beam without pings has zeros.
        /// </summary>
        public MiniPingStatsCollection Stats
        {
            get { return _stats; }
        }

        public void Reset()
        {
            _amplitudeSums.Clear();
            _noiseSums.Clear();
            _pingCounts.Clear();
            PingsAccumulated = 0;
        }

        /// <summary>
        /// Adds the ping of one .bng file sample: the "Beam-&lt;i&gt;" sub-sample of each beam
        /// that <paramref name="info"/> describes (of each beam the sample holds, without info).
        /// </summary>
        public void Accumulate(MiniPingInfo info, YdfSample sample)
        {
            int beams = info != null && info.SysInfo.BeamCount > 0 ? (int)info.SysInfo.BeamCount
                : sample.SubSamples.Count(s => s.Key.StartsWith("Beam-", StringComparison.OrdinalIgnoreCase));
            var amplitudes = new float[beams][];
            var noise = new double[beams];
            for (int i = 0; i < beams; i++)
            {
                YdfSample beam = sample.SubSamples["Beam-" + i.ToString(CultureInfo.InvariantCulture)];
                if (beam == null)
                {
                    continue;
                }
                YdfFieldDef def = beam.Schema.Find(beam.Path, "Amplitude");
                uint cells = def == null ? 0 : def.Count;
                amplitudes[i] = new float[cells];
                for (uint k = 0; k < cells; k++)
                {
                    object value = beam.ReadFieldEx("Amplitude", k, "", 12);
                    amplitudes[i][k] = value is DBNull ? float.NaN : (float)(double)value;
                }
                object n = beam.ReadFieldEx("Noise", 0, "", 12);
                noise[i] = n is double ? (double)n : double.NaN;
            }
            AccumulatePing(amplitudes, noise);
        }

        /// <summary>
        /// Starts over and accumulates <paramref name="count"/> pings of
        /// <paramref name="table"/> from <paramref name="firstSample"/> on.
        /// </summary>
        public void AverageData(MiniPingInfo info, YdfTable table, uint firstSample, uint count)
        {
            Reset();
            for (uint i = firstSample; i < firstSample + count && i < table.SampleCount; i++)
            {
                Accumulate(info, table.get_Samples(i));
            }
        }

        /// <summary>
        /// Adds one ping: per beam its cell amplitudes (null for a beam that did not ping) and
        /// its noise level, in counts.
        /// </summary>
        public void AccumulatePing(IList<float[]> amplitudes, IList<double> noise)
        {
            for (int i = 0; i < amplitudes.Count; i++)
            {
                if (amplitudes[i] == null)
                {
                    continue;
                }
                Grow(i + 1);
                double[] sum = _amplitudeSums[i];
                if (sum.Length < amplitudes[i].Length)
                {
                    Array.Resize(ref sum, amplitudes[i].Length);
                    _amplitudeSums[i] = sum;
                }
                for (int k = 0; k < amplitudes[i].Length; k++)
                {
                    sum[k] += amplitudes[i][k];
                }
                _noiseSums[i] += i < noise.Count ? noise[i] : 0;
                _pingCounts[i]++;
            }
            PingsAccumulated++;
        }

        /// <summary>
        /// Averaged amplitude of each cell of a beam, in counts (empty without pings).
        /// </summary>
        public float[] Amplitude(uint beam)
        {
            if (beam >= _pingCounts.Count || _pingCounts[(int)beam] == 0)
            {
                return new float[0];
            }
            int n = _pingCounts[(int)beam];
            return _amplitudeSums[(int)beam].Select(s => (float)(s / n)).ToArray();
        }

        internal MiniPingStats GetStats(int beam)
        {
            if (beam < 0 || beam >= Math.Max(MinimumBeams, _pingCounts.Count))
            {
                throw new ArgumentOutOfRangeException("beam");
            }
            var stats = new MiniPingStats();
            float[] amplitude = Amplitude((uint)beam).Where(a => !float.IsNaN(a)).ToArray();
            if (amplitude.Length > 0)
            {
                stats.ampMax = amplitude.Max();
                stats.ampMin = amplitude.Min();
                stats.noiseLevel = _noiseSums[beam] / _pingCounts[beam];
            }
            return stats;
        }

        private void Grow(int beams)
        {
            while (_pingCounts.Count < beams)
            {
                _amplitudeSums.Add(new double[0]);
                _noiseSums.Add(0);
                _pingCounts.Add(0);
            }
        }
    }

    /// <summary>
    /// Statistics of a <see cref="MiniPingData"/> by beam.
    /// </summary>
    public class MiniPingStatsCollection
    {
        private readonly MiniPingData _data;

        internal MiniPingStatsCollection(MiniPingData data)
        {
            _data = data;
        }

        public MiniPingStats this[int beam]
        {
            get { return _data.GetStats(beam); }
        }

        public MiniPingStats this[uint beam]
        {
            get { return _data.GetStats(checked((int)beam)); }
        }
    }
}
