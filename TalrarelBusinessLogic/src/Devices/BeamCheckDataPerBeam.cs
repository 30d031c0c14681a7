/*
 * Loads the beam check data of one beam for one subsample from a YDF subsamples table. The
 * constructor reads the sample time, the noise of four beams, the ping settings from the beam's
 * header subsample, and then the selected profile columns from the beam's burst table. Beam id 2
 * uses its own key names; other ids build keys from the number. Per-field minimum and maximum
 * values and a depth range are filled only when the table has cells. GetCellDepth turns a cell
 * index into a depth from the loaded settings.
 */
using System;
using System.Globalization;
using System.Linq;
using Components3;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public class BeamCheckDataPerBeam
    {
        public enum EPingMethod
        {
            Incoherent = 0,
            PulseCoherent = 1,
            Broadband = 2,

        }
        public EPingMethod PingMethod;
        public double BlankingDistance { get; private set; }
        public double CellSize { get; set; }
        public double PulseLength { get; private set; }
        public double PulseSeparation { get; private set; }
        public double Pings { get; private set; }
        public double VelAmbiguity { get; private set; }
        public int CellCount { get; private set; }
        public double? DepthMin { get; private set; }
        public double? DepthMax { get; private set; }
        public double[][] FieldValues { get; private set; }
        public double?[] FieldMin { get; private set; }
        public double?[] FieldMax { get; private set; }
        public double[] noise { get; private set; }
        public DateTime SampleTime { get; private set; }

        public BeamCheckDataPerBeam(YdfTable subsamplesTable, int subsampleIndex, int beamId, bool[] fieldsToLoad)
        {
            // Sized by the largest FieldIndex plus one so each field can be stored at its own
            // index; fields that are not loaded stay null.
            FieldValues = new double[ProfileFields.AllProfileFields.Max(f => f.FieldIndex) + 1][];
            FieldMin = new double?[FieldValues.Length];
            FieldMax = new double?[FieldValues.Length];

            var colSubSampleTime = subsamplesTable.GetColumn("SubSampleTime");
            var subSampleTimes = (double[])colSubSampleTime.ReadSafeArray(0, colSubSampleTime.Count);
            var timeBase = new DateTime(2000, 1, 1, 0, 0, 0);
            // A NaN or infinite time falls back to the time base; otherwise the stored value is
            // divided by 1e6 and added as seconds, so it is kept in microseconds.
            if (subSampleTimes[subsampleIndex].IsNaNOrInfinity())
            {
                SampleTime = timeBase;
            }
            else
            {
                SampleTime = timeBase.AddSeconds(subSampleTimes[subsampleIndex] / 1e6);
            }
            var subSampleKeyName = beamId == 2 ? "VB" : "BeamCheckHdr-" + beamId.ToString(NumberFormatInfo.InvariantInfo);
            var subsample = subsamplesTable.Samples[subsampleIndex].SubSamples[subSampleKeyName];

            //Noise for all Beams
            string subsampleKeyName = "Noise";
            var subSampleNoise = subsamplesTable.Samples[subsampleIndex].SubSamples[subsampleKeyName];
            // Noise is always read from the shared "Noise" subsample for four beams, whatever
            // beamId is.
            noise = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // The unboxing cast only succeeds if the returned object is a boxed ushort.
                noise[i] = (ushort)subSampleNoise.ReadFieldEx("BeamNoise", (uint)i, "", (byte)TALRARELReadBuildMode.READ_D);
            }
            // A byte outside 0 to 2 still converts, giving an enum value with no name.
            PingMethod = (EPingMethod)(byte)subsample.ReadFieldEx("PingMethod", 0, "", (byte)TALRARELReadBuildMode.READ_IX);

            // Lengths are read in the base length unit, so every term in GetCellDepth shares one
            // unit.
            BlankingDistance = (double)subsample.ReadFieldEx("BlankingDistance", 0, LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)TALRARELReadBuildMode.READ_FX);
            CellSize = (double)subsample.ReadFieldEx("CellSize", 0, LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)TALRARELReadBuildMode.READ_FX);
            PulseLength = (double)subsample.ReadFieldEx("PulseLength", 0, LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)TALRARELReadBuildMode.READ_FX);
            Pings = (double)subsample.ReadFieldEx("Pings", 0, "", (byte)TALRARELReadBuildMode.READ_FX);
            // For beam ids of 2 and up these two stay at zero.
            if (beamId < 2)
            {
                PulseSeparation = (double)subsample.ReadFieldEx("PulseSeparation", 0, LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)TALRARELReadBuildMode.READ_FX);
                VelAmbiguity = (double)subsample.ReadFieldEx("VelAmbiguity", 0, VelocityMeasurementType.Instance.BaseUnit.IqUnitName, (byte)TALRARELReadBuildMode.READ_FX);
            }

            // A near-zero cell size is replaced by half the pulse separation; for ids of 2 and up
            // that separation is still zero.
            if (Math.Abs(CellSize) < 0.0001)
            {
                // VB firmware doesn't store values for Cell Size and Pulse Separation
                CellSize = (PulseSeparation / 2.0);
            }

            var profiletableKeyname = beamId == 2 ? "VbProfile" : "BeamCheck-" + beamId.ToString(NumberFormatInfo.InvariantInfo);
            var bctable = subsamplesTable.BurstTables[profiletableKeyname].Bursts[subsampleIndex];
            CellCount = (int)bctable.SampleCount;
            // Keeps the table's previous load state so the finally block only unloads a table this
            // constructor loaded.
            var bcTableWasLoaded = bctable.Loaded;
            if (!bcTableWasLoaded)
            {
                bctable.Load();
            }
            try
            {
                // fieldsToLoad is indexed in step with AllProfileFields and needs at least as many
                // entries.
                for (int a = 0; a < ProfileFields.AllProfileFields.Count; a++)
                {
                    if (fieldsToLoad[a])
                    {
                        var field = ProfileFields.AllProfileFields[a];
                        // A second field mapping to an index already filled throws; the finally
                        // block still runs.
                        if (FieldValues[field.FieldIndex] != null)
                        {
                            throw new ArgumentException(Lang.Exceptions_Duplicatefieldindex);
                        }
                        var col = bctable.GetColumn(field.NativeName);
                        // A missing column leaves that field's slot null.
                        if (col != null)
                        {
                            FieldValues[field.FieldIndex] = (double[])col.ReadSafeArray(0, (uint)CellCount, field.UnitsNativeName);
                        }
                    }
                }
            }
            finally
            {
                if (!bcTableWasLoaded)
                {
                    bctable.Unload();
                }
            }

            if (CellCount > 0)
            {
                // NaN depths become null.
                DepthMin = GetCellDepth(0).NaNDoubleToNullDouble();
                DepthMax = GetCellDepth(CellCount - 1).NaNDoubleToNullDouble();
                // Min and Max over nullable doubles skip nulls, so an all-NaN column gives null.
                FieldMin = FieldValues.Select(a => (a != null) ? a.Min(d => d.NaNDoubleToNullDouble()) : null).ToArray();
                FieldMax = FieldValues.Select(a => (a != null) ? a.Max(d => d.NaNDoubleToNullDouble()) : null).ToArray();
            }
        }

        /// <summary>
        /// Depth of the centre of a cell, adding the pulse separation only for broadband pings.
        /// Example: blanking 0.5, cell size 0.2, pulse length 0.4, cell 0 gives 0.5 + 0.1 + 0.2 =
        /// 0.8; with broadband and separation 1.0 it gives 1.8.
        /// </summary>
        public double GetCellDepth(int cellIndex)
        {
            return BlankingDistance + (cellIndex + 0.5) * CellSize + PulseLength / 2.0 + ((PingMethod != EPingMethod.Broadband) ? 0.00 : PulseSeparation);
        }
    }
}
