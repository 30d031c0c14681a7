// Plain stand-in for the instrument (no real instrument is reached): data collection. "start"
// begins a run at the instrument's clock; a sample falls due every flow sample interval (read from
// IQSetup at the start) and holds the readings of Water.cs. While the run goes on its samples are
// written to a recorder file named after basicSetup.fileName (when the recorder is enabled), the
// last 100 are the real-time samples, and the site memory (iqState) adds up their volumes.
// "stop" ends the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Components3.Instrument
{
    internal sealed partial class Device
    {
        /// <summary>
        /// Real-time samples kept while running.
        /// </summary>
        private const int RealtimeWindow = 100;

        /// <summary>
        /// Cells in a profile reply.
        /// </summary>
        private const int ProfileCells = 128;

        private bool Start(DeviceState state, uint sampleLimit)
        {
            if (state.GetBool("Running"))
            {
                return false;
            }
            YtsFixedValue iqSetup = LoadStructure("IQSetup");
            double interval = Water.Number(iqSetup, "basicSetup.flowSampleInterval", "s");
            state.Set("Running", 1);
            state.Set("RunStart", Now(state));
            state.Set("RunSampleInterval", Math.Max(1, interval));
            state.Set("RunSampleLimit", (long)sampleLimit);
            state.Set("RunFirstSampleNumber", state.GetLong("LastSampleNumber") + 1);
            state.Set("RunSampleCount", 0);
            state.Set("RunVolumeFromSample", 0);
            state.Set("Bank", state.GetLong("Bank") + 1);
            state.Set("RunFile", IsRecorderEnabled(state, iqSetup) ? NewRecorderFileName(iqSetup) : "");
            state.Save();
            WriteRunFile(state);
            return true;
        }

        private bool Stop(DeviceState state)
        {
            if (!state.GetBool("Running"))
            {
                return false;
            }
            long count = RunSampleCount(state);
            AddRunVolumes(state, count);
            state.Set("RunSampleCount", count);
            state.Set("Running", 0);
            state.Set("LastSampleNumber", state.GetLong("RunFirstSampleNumber") + count - 1);
            WriteRunFile(state);
            state.Save();
            return true;
        }

        /// <summary>
        /// Zeroes the site memory: the volumes and the bank count.
        /// </summary>
        private void ResetSiteMemory(DeviceState state)
        {
            state.Set("VolumePositive", 0.0);
            state.Set("VolumeNegative", 0.0);
            state.Set("Bank", 0);
            state.Set("RunVolumeFromSample", RunSampleCount(state));
            state.Save();
        }

        /// <summary>
        /// Samples of the run so far (of the last run when stopped).
        /// </summary>
        private long RunSampleCount(DeviceState state)
        {
            if (!state.GetBool("Running"))
            {
                return state.GetLong("RunSampleCount");
            }
            double elapsed = (Now(state) - state.GetTime("RunStart")).TotalSeconds;
            long count = (long)Math.Floor(elapsed / state.GetDouble("RunSampleInterval"));
            return Math.Max(0, Math.Min(count, state.GetLong("RunSampleLimit")));
        }

        /// <summary>
        /// Number of the last sample taken (0 before the first).
        /// </summary>
        private long LastSampleNumber(DeviceState state)
        {
            long count = RunSampleCount(state);
            return state.GetBool("Running") ? state.GetLong("RunFirstSampleNumber") + count - 1 : state.GetLong("LastSampleNumber");
        }

        /// <summary>
        /// Adds the volumes of the run's samples not yet counted into the site memory.
        /// </summary>
        private void AddRunVolumes(DeviceState state, long count)
        {
            double volume = Measure(state).Flow * state.GetDouble("RunSampleInterval") * (count - state.GetLong("RunVolumeFromSample"));
            state.Set(volume >= 0 ? "VolumePositive" : "VolumeNegative", state.GetDouble(volume >= 0 ? "VolumePositive" : "VolumeNegative") + volume);
        }

        /// <summary>
        /// The recorder is always on before firmware 3102 (and above 3500); from 3102 either of
        /// two settings turns it on.
        /// </summary>
        private bool IsRecorderEnabled(DeviceState state, YtsFixedValue iqSetup)
        {
            ushort version = FirmwareVersion(state);
            if (version < 3102 || version > 3500)
            {
                return true;
            }
            return Water.Number(iqSetup, "advancedSetup.recorderEnabled", "") != 0
                || Water.Number(LoadStructure("Setup"), "daqSetup.recorderEnabled", "") != 0;
        }

        /// <summary>
        /// The running flow state (site memory) that the instrument reports as "iqState".
        /// </summary>
        private YtsFixedValue IqState(DeviceState state)
        {
            YtsFixedValue iqSetup = LoadStructure("IQSetup");
            Water water = Measure(state);
            long count = RunSampleCount(state);
            double positive = state.GetDouble("VolumePositive");
            double negative = state.GetDouble("VolumeNegative");
            if (state.GetBool("Running"))
            {
                double run = water.Flow * state.GetDouble("RunSampleInterval") * (count - state.GetLong("RunVolumeFromSample"));
                positive += Math.Max(run, 0);
                negative += Math.Min(run, 0);
            }
            var s = new YtsFixedValue("iqState");
            s.Set("flowSampleNumber", "", LastSampleNumber(state));
            s.Set("flowSampleTime", "", count > 0 ? SampleTime(state, count) : state.GetTime("RunStart"));
            s.Set("flowSampleDuration", "s", Water.Number(iqSetup, "basicSetup.flowSampleDuration", "s"));
            s.Set("flowSampleInterval", "s", Water.Number(iqSetup, "basicSetup.flowSampleInterval", "s"));
            s.Set("flow", "m3/s", count > 0 ? water.Flow : 0.0);
            s.Set("volumeTotal", "m3", positive + negative);
            s.Set("volumePositive", "m3", positive);
            s.Set("volumeNegative", "m3", negative);
            // Exponent of the power law that the flow of a side-looking beam follows.
            s.Set("bestFilteredM", "", 1.0 / 6.0);
            s.Set("pressureOffsetAdjust", "dbar", state.GetDouble("PressureOffset"));
            s.Set("lastPressAdjust", "", state.GetTime("PressureAdjustTime"));
            s.Set("iqBoxVersion", "", (ushort)state.GetLong("IqBoxVersion"));
            s.Set("iqBoxFlags", "", (ushort)state.GetLong("IqBoxFlags"));
            s.Set("overPressureState", "", water.RawPressure > 50 ? 1 : 0);
            return s;
        }

        private static DateTime SampleTime(DeviceState state, long sampleIndex)
        {
            return state.GetTime("RunStart").AddTicks((long)(state.GetDouble("RunSampleInterval") * sampleIndex * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Adds samples <paramref name="first"/> to <paramref name="last"/> (1-based) of the run to
        /// a table, with the fields of the flow data.
        /// </summary>
        private void AddFlowSamples(YdfTable table, DeviceState state, Water water, long first, long last)
        {
            for (long k = first; k <= last; k++)
            {
                YdfSample sample = table.AddSample();
                sample.WriteField("SampleNumber", 0, "", (uint)(state.GetLong("RunFirstSampleNumber") + k - 1));
                sample.WriteField("SampleTime", 0, "", SampleTime(state, k));
                sample.WriteField("Depth", 0, "m", water.Depth);
                sample.WriteField("Stage", 0, "m", water.Stage);
                sample.WriteField("Flow", 0, "m3/s", water.Flow);
                sample.WriteField("Temp", 0, "C", water.Temperature);
                sample.WriteField("SoundSpeed", 0, "m/s", water.SoundSpeed);
                sample.WriteField("AdjustedPressure", 0, "dbar", water.AdjustedPressure);
                sample.WriteField("Batt", 0, "V", water.BatteryVoltage);
                sample.WriteField("Pitch", 0, "deg", water.Pitch);
                sample.WriteField("Roll", 0, "deg", water.Roll);
                sample.WriteField("SystemInWater", 0, "", (byte)(water.InWater ? 1 : 0));
                sample.WriteField("SystemStatus", 0, "", (ushort)0);
                sample.WriteField("Vel_Mean", 0, "mm/s", water.MeanVelocity * 1000);
                for (uint i = 0; i < 4; i++)
                {
                    sample.WriteField("VelXYZ", i, "mm/s", i < 3 ? water.VelocityXyz[i] * 1000 : 0.0);
                    sample.WriteField("Vel", i, "mm/s", water.BeamVelocity[i] * 1000);
                }
            }
        }

        /// <summary>
        /// The real-time samples as a data file's text: table 0 the cell velocities, table 1 the
        /// sensor and flow values (see YssDataSessionConstants); empty tables while stopped.
        /// </summary>
        private string RealtimeSamples(DeviceState state)
        {
            var session = new YdfDataSession();
            session.SensorInfo.SystemInfo = SystemInfo(state);
            YdfTable cells = session.CreateTable("Realtime");
            YdfTable sensors = session.CreateTable("RealtimeSensor");
            long count = state.GetBool("Running") ? RunSampleCount(state) : 0;
            if (count > 0)
            {
                Water water = Measure(state);
                YtsFixedValue iqSetup = LoadStructure("IQSetup");
                long first = Math.Max(1, count - RealtimeWindow + 1);
                AddFlowSamples(sensors, state, water, first, count);
                double blank = Water.Number(iqSetup, "advancedSetup.SLblankingDistance", "m");
                double size = Water.Number(iqSetup, "advancedSetup.SLcellSize", "m");
                for (long k = first; k <= count; k++)
                {
                    YdfSample sample = cells.AddSample();
                    sample.WriteField("SampleNumber", 0, "", (uint)(state.GetLong("RunFirstSampleNumber") + k - 1));
                    sample.WriteField("SampleTime", 0, "", SampleTime(state, k));
                    for (int c = 0; c < 10; c++)
                    {
                        double range = blank + (c + 0.5) * size;
                        string name = "Cell" + (c + 1).ToString("00", CultureInfo.InvariantCulture);
                        double[] values =
                        {
                            range / 10, water.VelocityXyz[0] * 1000, water.VelocityXyz[1] * 1000, water.VelocityXyz[0] * 1000,
                            water.VelocityXyz[1] * 1000, water.VelocityXyz[2] * 1000, 0, water.Amplitude(0, range, size, false), water.Amplitude(1, range, size, false)
                        };
                        for (uint e = 0; e < values.Length; e++)
                        {
                            sample.WriteField(name, e, "", values[e]);
                        }
                    }
                }
            }
            var text = new StringWriter(CultureInfo.InvariantCulture);
            YdfTextFormat.Write(session, text);
            return text.ToString();
        }

        /// <summary>
        /// The "Sensors" reply (seven floats) or the "SensorsVb" reply (nine, ten above firmware
        /// 2100).
        /// </summary>
        private void WriteSensors(DeviceState state, bool verticalBeam, YcpWriter output)
        {
            Water water = Measure(state);
            output.WriteFloat(LastSampleNumber(state));
            output.WriteFloat((float)water.Temperature);
            output.WriteFloat((float)water.AdjustedPressure);
            output.WriteFloat((float)water.BatteryVoltage);
            output.WriteFloat((float)water.ExternalBatteryVoltage);
            output.WriteFloat((float)water.Pitch);
            output.WriteFloat((float)water.Roll);
            if (verticalBeam)
            {
                output.WriteFloat((float)water.Depth);
                output.WriteFloat(water.InWater ? 1 : 0);
                if (FirmwareVersion(state) > 2100)
                {
                    output.WriteFloat((float)water.SoundSpeed);
                }
            }
        }

        /// <summary>
        /// The "GetIQProfile" reply: the last sample's state and the velocity profile of the
        /// side-looking cells (128 slots, the cells of advancedSetup.SLcellCount filled).
        /// </summary>
        private void WriteProfile(DeviceState state, YcpWriter output)
        {
            YtsFixedValue iqSetup = LoadStructure("IQSetup");
            Water water = Measure(state);
            ushort version = FirmwareVersion(state);
            int cells = Math.Min(ProfileCells, (int)Water.Number(iqSetup, "advancedSetup.SLcellCount", ""));
            double blank = Water.Number(iqSetup, "advancedSetup.SLblankingDistance", "m");
            double size = Water.Number(iqSetup, "advancedSetup.SLcellSize", "m");
            Func<int, double, ushort> amplitude = (beam, range) => (ushort)Math.Min(65534, Math.Round(water.Amplitude(beam, range, size, false)));
            double firstCell = blank + size / 2;
            double pitch = water.Pitch * Math.PI / 180;
            double roll = water.Roll * Math.PI / 180;

            output.WriteDword((uint)state.GetLong("Bank"));
            output.WriteInt64(LastSampleNumber(state));
            output.WriteWord(amplitude(0, firstCell));
            output.WriteWord(amplitude(1, firstCell));
            output.WriteWord(amplitude(0, firstCell));
            output.WriteWord(amplitude(1, firstCell));
            output.WriteWord(amplitude(4, Math.Max(water.Depth, 0.1)));
            WriteShorts(output, 4, (short)Math.Round(water.Pitch * 100));
            WriteShorts(output, 4, (short)Math.Round(water.Roll * 100));
            if (version >= 2204)
            {
                WriteShorts(output, 4, (short)Math.Round(Math.Cos(pitch) * Math.Cos(roll) * 1000));
            }
            WriteShorts(output, 4, (short)Math.Round(water.SoundSpeed));
            for (int i = 0; i < 3; i++)
            {
                output.WriteWord((ushort)Math.Max(0, Math.Min(65535, Math.Round(water.RawPressure * 100))));
            }
            output.WriteDouble(0);
            for (int i = 0; i < 3; i++)
            {
                output.WriteFloat((float)water.Pitch);
            }
            for (int i = 0; i < 3; i++)
            {
                output.WriteFloat((float)water.Roll);
            }
            output.WriteFloat((float)Water.Number(iqSetup, "basicSetup.headingOffsetDeg", ""));
            if (version >= 2204)
            {
                output.WriteFloat(0);
            }
            output.WriteFloat((float)water.Depth);
            output.WriteFloat((float)(1 / water.SoundSpeed));
            output.WriteFloat((float)water.Salinity);
            output.WriteWord((ushort)Math.Round(water.BatteryVoltage * 1000));
            output.WriteWord(0);
            for (int i = 0; i < 3; i++)
            {
                output.WriteDouble(water.VelocityXyz[i]);
            }
            var ranges = Enumerable.Range(0, ProfileCells).Select(c => blank + (c + 0.5) * size).ToArray();
            WriteCells(output, cells, c => amplitude(0, ranges[c]), 65535);
            WriteCells(output, cells, c => amplitude(1, ranges[c]), 65535);
            short vx = (short)Math.Round(water.VelocityXyz[0] * 1000);
            short vy = (short)Math.Round(water.VelocityXyz[1] * 1000);
            short vz = (short)Math.Round(water.VelocityXyz[2] * 1000);
            WriteCells(output, cells, c => (ushort)vx, 0);
            WriteCells(output, cells, c => (ushort)vx, 0);
            WriteCells(output, cells, c => (ushort)vy, 0);
            WriteCells(output, cells, c => (ushort)vy, 0);
            WriteCells(output, cells, c => (ushort)vz, 0);
            output.WriteByte((byte)cells);
            output.WriteByte((byte)cells);
            output.WriteByte((byte)cells);
        }

        private static void WriteShorts(YcpWriter output, int count, short value)
        {
            for (int i = 0; i < count; i++)
            {
                output.WriteShort(value);
            }
        }

        /// <summary>
        /// Writes 128 16-bit cells: the first <paramref name="cells"/> from
        /// <paramref name="value"/>, the rest <paramref name="empty"/>.
        /// </summary>
        private static void WriteCells(YcpWriter output, int cells, Func<int, ushort> value, ushort empty)
        {
            for (int c = 0; c < ProfileCells; c++)
            {
                output.WriteWord(c < cells ? value(c) : empty);
            }
        }
    }
}
