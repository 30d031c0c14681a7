/*
 * Loads a snapshot of velocity profile data for the sample nearest a requested index in a
 * measurement file. ProfileData moves the index to the nearest sample that has a profile and reads
 * Depth and CellEnd from the flowData table. It then builds one ProfileDataPerBeam per beam from
 * the FlowSubData table; each reads its header sub-sample and its profile burst table.
 * ProfileFields lists the four loadable fields, and callers pass a bool mask in the same order to
 * choose which columns are read. Tables are unloaded and the direct-mode session is closed in
 * nested finally blocks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Components3;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Snapshot of current velocity profile values
    /// </summary>
    public class ProfileData
    {
        public const int BeamCount = 2;
        /// <summary>
        /// Holds two beams normally and five in service mode, where index 4 is read from the VB
        /// header and the VbProfile table.
        /// </summary>
        public ProfileDataPerBeam[] Beams { get; private set; }
        /// <summary>
        /// Four NumberGoodCells values from the UswFlow sub-sample, filled at the end of the
        /// constructor whatever the beam count.
        /// </summary>
        public ushort[] GoodCells { get; private set; }

        public int SampleIndex { get; private set; }
        public int SampleNumber { get; private set; }
        public DateTime SampleTime { get; private set; }
        public double Depth { get; private set; }
        public double CellEnd { get; private set; }



        public double HeadingOffsetDegrees { get; private set; }

        /// <summary>
        /// fieldsToLoad must have exactly AllProfileFields.Count (4) entries, aligned by position
        /// with that list; sampleIndex is replaced by the nearest sample that has a profile.
        /// </summary>
        public ProfileData(DeviceFileData deviceFileData, int sampleIndex, bool[] fieldsToLoad, bool isServiceModeEnabled)
        {
            if (fieldsToLoad.Length != ProfileFields.AllProfileFields.Count)
                throw new ArgumentException();

            // finds next subsample with profile.
            sampleIndex = deviceFileData.FindIndexOfNearestSampleWithProfile(sampleIndex);

            // A negative index means the file has no sample with a profile.
            if (sampleIndex < 0) throw new System.IO.IOException(Lang.Exceptions_Noprofiles);

            SampleIndex = sampleIndex;
            SampleNumber = deviceFileData.SampleNumber[SampleIndex];
            SampleTime = deviceFileData.SampleTime[SampleIndex];
            HeadingOffsetDegrees = 0;


            // subsampleIndex is same for all tables.
            var subsampleIndex = deviceFileData.FistSubsampleIndex[SampleIndex];

            var session = new YdfDataSessionClass();
            // Opening fails only if OpenDirectFile returns false and the session is also not in
            // direct mode, so a false return on a session already opened directly goes on; 2 *
            // 1024 * 1024 is 2,097,152.
            if (!session.OpenDirectFile(deviceFileData.FilePath, 2 * 1024 * 1024) &&
                session.SessionState != eYdfSessionState.YdfOpenedInDirectMode)
                throw new System.IO.IOException();
            try
            {
                // Both start as null so the finally block unloads only the tables that were
                // actually fetched.
                YdfTable flowTable = null;
                YdfTable flowSubsampleTable = null;
                try
                {
                    flowTable = session.get_Tables("flowData");
                    flowSubsampleTable = session.get_Tables("FlowSubData");

                    // Reads one Depth value at the sample in the base length unit, with NaN as the
                    // default; NaN is then stored as 0.
                    Depth = ((double[]) DeviceFileData.GetTableFieldData<double>(flowTable, "Depth",
                        (uint)sampleIndex, 1, 0, Talrarel.Framework.Units.BaseUnits.Length.IqUnitName, Double.NaN))[0];
                    if(Double.IsNaN(Depth)){
                        Depth = 0;
                    }


                    // values for Cell End were known to be all zero for versions < 078, so we ignore them.
                    // those versions are not allowed by our device software and the ... C3Lib.DLL.
                    if (Convert.ToDouble(deviceFileData.DeviceConfiguration.FirmwareVersion) > 0.78)
                    {
                        // Only firmware above 0.78 reads CellEnd from the file; a version of
                        // exactly 0.78 takes the else branch and uses Depth.
                        CellEnd =
                            ((double[]) DeviceFileData.GetTableFieldData<double>(flowTable,
                                "CellEnd",
                                (uint) sampleIndex, 1, 0, Talrarel.Framework.Units.BaseUnits.Length.IqUnitName, Double.NaN))[0];
                    }
                    else
                    {
                        // Depth has already had NaN replaced by 0 at this point.
                        CellEnd = Depth;
                    }
                    if (Double.IsNaN(CellEnd))
                    {
                        CellEnd = 0;
                    }
                    // Below instrument version 178, HeadingOffsetDegrees keeps the 0 set earlier.
                    if (deviceFileData.DeviceConfiguration.InstrumentVersion >= 178) /* v1.78 */
                                    {
                       HeadingOffsetDegrees = deviceFileData.HeadingOffsetDegrees;
                    }

                    // Sized for four counts regardless of how many beams are built.
                    GoodCells = new ushort[4];
                    var sensors = 2;
                    if(isServiceModeEnabled){
                        sensors = 5;
                    }
                    // Beams 0 and 1 exist in both modes, so the fallbacks below can index them
                    // directly.
                    Beams = Enumerable.Range(0, sensors).Select(i =>
                                    new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, fieldsToLoad))
                                         .ToArray();

                    // if VB / internal UsW mode, the CellSize from the VB profile is not loaded.
                    if (Beams[1].CellSize == 0)
                        Beams[1].CellSize = Beams[0].CellSize;

                    // Order matters: beam 1 copies from beam 0, then beam 0 copies from beam 1, so
                    // one nonzero size fills both; for example beam 0 at 0 and beam 1 at 0.2
                    // leaves both at 0.2.
                    if (Beams[0].CellSize == 0)
                        Beams[0].CellSize = Beams[1].CellSize;

                    // still didnt work. at least we need somethign reasonable for broadband mode.
                    if (Beams[1].CellSize == 0)
                        Beams[1].CellSize = Beams[1].PulseSeparation / 2;

                    // When both beams were 0, each falls back to half its own pulse separation,
                    // e.g. a separation of 0.4 gives 0.2.
                    if (Beams[0].CellSize == 0)
                        Beams[0].CellSize = Beams[0].PulseSeparation / 2;

                    // good cells per beam.
                    GetGoodCellsPerBeam(flowSubsampleTable, subsampleIndex);
                }
                finally
                {
                    // Tables are unloaded before the session is closed by the outer finally.
                    if (flowTable != null)
                        flowTable.Unload();
                    if (flowSubsampleTable != null)
                        flowSubsampleTable.Unload();
                }
            }
            finally
            {
                session.Close();
            }
        }



        /// <summary>
        /// Reads elements 0 to 3 of the NumberGoodCells field from the UswFlow sub-sample of the
        /// given subsample; GoodCells must already be allocated, because its length sets how many
        /// elements are read.
        /// </summary>
        private void GetGoodCellsPerBeam(YdfTable subsamplesTable, int subsampleIndex)
        {
            var flowSubSample = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples["UswFlow"];
            for (var j = 0; j < GoodCells.Length; j++)
            {
                GoodCells[j] = (ushort)flowSubSample.ReadFieldEx("NumberGoodCells", (uint)j, "", (byte)YdfFieldTypes.eYdfUInt16);
            }
        }
    }

    /// <summary>
    /// Header settings and per-cell field values for one beam of one subsample; beam 4 reads the VB
    /// sub-sample and table, and every other id reads PrfHeader-n and Profile-n.
    /// </summary>
    public class ProfileDataPerBeam
    {
        /// <summary>
        /// Cast straight from the stored byte, so a byte outside 0 to 2 keeps its raw number and
        /// matches none of the named methods.
        /// </summary>
        public EPingMethod PingMethod;


        public enum EPingMethod
        {
            Incoherent = 0,
            PulseCoherent = 1,
            Broadband = 2
        }
        public double BlankingDistance { get; private set; }
        /// <summary>
        /// Publicly settable so ProfileData can fill in a zero size from the other beam.
        /// </summary>
        public double CellSize { get; set; }
        public double PulseLength { get; private set; }
        public double PulseSeparation { get; private set; }
        public double Pings { get; private set; }
        public double VelAmbiguity { get; private set; }
        public int CellCount { get; private set; }

        /// <summary>
        /// Depths of the first and last cell; null when there are no cells or the computed depth is
        /// NaN.
        /// </summary>
        public double? DepthMin { get; private set; }
        public double? DepthMax { get; private set; }
        /// <summary>
        /// Indexed by ProfileField.FieldIndex rather than by position in the mask; an entry stays
        /// null if the field was not requested or its column is missing.
        /// </summary>
        public double[][] FieldValues { get; private set; }
        public double?[] FieldMin { get; private set; }
        public double?[] FieldMax { get; private set; }



        public ProfileDataPerBeam(YdfTable subsamplesTable, int subsampleIndex, int beamId, bool[] fieldsToLoad)
        {
            // Sized to the largest FieldIndex plus one, which is 4 for the current fields.
            FieldValues = new double[ProfileFields.AllProfileFields.Max(f => f.FieldIndex) + 1][];
            FieldMin = new double?[FieldValues.Length];
            FieldMax = new double?[FieldValues.Length];

            // read beam header values.
            var headerSubSampleName = (beamId == 4) ? "VB" : ("PrfHeader-" + beamId.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            var subSample = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples[headerSubSampleName];
            // With no header sub-sample the constructor stops here: header values and CellCount
            // stay 0, and every field value and min/max entry stays null.
            if (subSample == null)
            {
                return;
            }

            PingMethod = (EPingMethod)(byte)subSample.ReadFieldEx("PingMethod", 0, "", (byte)YdfFieldTypes.eYdfUInt8);

            BlankingDistance = (double)subSample.ReadFieldEx("BlankingDistance", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
            CellSize = (double)subSample.ReadFieldEx("CellSize", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
            PulseLength = (double)subSample.ReadFieldEx("PulseLength", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
            PulseSeparation = (double)subSample.ReadFieldEx("PulseSeparation", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
            Pings = (double)subSample.ReadFieldEx("Pings", 0, "", (byte)YdfFieldTypes.eYdfDouble);
            VelAmbiguity = (double)subSample.ReadFieldEx("VelAmbiguity", 0, Talrarel.Framework.Units.VelocityMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);

            // Sizes at or below 0.0001 count as missing: Broadband uses half the pulse separation
            // (0.4 gives 0.2), Incoherent uses half the pulse length (0.1 gives 0.05), and
            // PulseCoherent uses the full pulse length; any other method leaves it unchanged.
            if (CellSize <= 0.0001)
            {
                if (PingMethod == EPingMethod.Broadband) CellSize = PulseSeparation / 2;
                if (PingMethod == EPingMethod.Incoherent) CellSize = PulseLength / 2;
                if (PingMethod == EPingMethod.PulseCoherent) CellSize = PulseLength;
            }

            // A missing blanking distance is replaced by the larger of the beam 0 and beam 1
            // header values.
            if (BlankingDistance <= 0.0001)
            {
                var subSample1 = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples["PrfHeader-0"];
                var subSample2 = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples["PrfHeader-1"];

                var bd1 = (double)subSample1.ReadFieldEx("BlankingDistance", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
                var bd2 = (double)subSample2.ReadFieldEx("BlankingDistance", 0, Talrarel.Framework.Units.LengthMeasurementType.Instance.BaseUnit.IqUnitName, (byte)YdfFieldTypes.eYdfDouble);
                BlankingDistance = Math.Max(bd1, bd2);
            }

            // read profile cell values
            var profileTableName = (beamId == 4) ? "VbProfile" : "Profile-" + beamId.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
            // The burst for this subsample supplies the cell count, one sample per cell.
            var table = subsamplesTable.BurstTables[profileTableName].Bursts[(uint)subsampleIndex];

            CellCount = (int)table.SampleCount;
            // The load state is recorded first so that only a table loaded here is unloaded
            // afterwards.
            var loaded = table.Loaded;
            if (!loaded)
            {
                // sometimes profile table is not loaded, if bottom table is the master table and there is no vb bottom track.
                table.Load();
            }
            try
            {
                for (int i = 0; i < ProfileFields.AllProfileFields.Count; i++)
                {
                    if (fieldsToLoad[i])
                    {
                        var fieldInfo = ProfileFields.AllProfileFields[i];

                        // Two requested fields that share a FieldIndex throw instead of
                        // overwriting each other.
                        if (FieldValues[fieldInfo.FieldIndex] != null)
                            throw new ArgumentException(Lang.Exceptions_Duplicatefieldindex);

                        // A column missing from the table leaves that field's entry null without
                        // an error.
                        var col = table.GetColumn(fieldInfo.NativeName);
                        if (col != null)
                            FieldValues[fieldInfo.FieldIndex] =
                                (double[]) col.ReadSafeArray(0, (uint) CellCount, fieldInfo.UnitsNativeName);
                    }
                }
            }
            finally
            {
                if (!loaded)
                {
                    table.Unload();
                }
            }

            // With no cells, DepthMin and DepthMax stay null and FieldMin and FieldMax keep their
            // all-null arrays.
            if (CellCount > 0)
            {
                DepthMin = GetCellDepth(0).NaNDoubleToNullDouble();
                DepthMax = GetCellDepth(CellCount - 1).NaNDoubleToNullDouble();

                // NaN cells become null, and Min and Max over nullable values skip nulls, so a
                // column with only NaN values yields null.
                FieldMin =
                    FieldValues.Select(a => a == null ? (double?)null : a.Min(d => d.NaNDoubleToNullDouble())).ToArray();

                FieldMax =
                    FieldValues.Select(a => a == null ? (double?)null : a.Max(d => d.NaNDoubleToNullDouble())).ToArray();
            }
        }
            

        /// <summary>
        /// Depth of a cell's centre from blanking distance, cell size and half the pulse length,
        /// plus the pulse separation for Broadband; for example blanking 0.1, cell size 0.2, pulse
        /// 0.1, Incoherent, cell 0 gives 0.1 + 0.5 * 0.2 + 0.05 = 0.25.
        /// </summary>
        public double GetCellDepth(int cellIndex)
        {
            // from manual vTC ranger v 2.11
            var depth = BlankingDistance + (cellIndex + 0.5) * CellSize + (PulseLength / 2) + (PingMethod == EPingMethod.Broadband ? PulseSeparation : 0);

            return depth;
        }
    }

    public static class ProfileFields
    {
        /// <summary>
        /// Builds a mask with true only at the given field's position; fields are compared by
        /// reference, so a field not in the list gives an all-false mask.
        /// </summary>
        public static bool[] GetSingleFieldToLoad(ProfileField profileField)
        {
            return AllProfileFields.Select(f => f == profileField).ToArray();
        }

        /// <summary>
        /// Each FieldIndex here equals the field's position in AllProfileFields; the second
        /// argument is the column name and the third is the unit name passed to ReadSafeArray, with
        /// "" for unitless values.
        /// </summary>
        public static readonly ProfileField VelocityBeam = new ProfileField(0, "Vel", Talrarel.Framework.Units.VelocityMeasurementType.Instance.BaseUnit.IqUnitName);
        public static readonly ProfileField VelocityStandardDeviation = new ProfileField(1, "VelStd", Talrarel.Framework.Units.VelocityMeasurementType.Instance.BaseUnit.IqUnitName);
        public static readonly ProfileField Correlation = new ProfileField(2, "CorScore", "");
        public static readonly ProfileField SignalStrength = new ProfileField(3, "Amp", "");

        /// <summary>
        /// This order defines the positions of every fieldsToLoad mask.
        /// </summary>
        public static readonly ReadOnlyCollection<ProfileField> AllProfileFields = new ReadOnlyCollection<ProfileField>(
            new[] { VelocityBeam, VelocityStandardDeviation, Correlation, SignalStrength });
    }

    public class ProfileField
    {
        /// <summary>
        /// Internal, so the shared instances in ProfileFields are the fields callers use.
        /// </summary>
        internal ProfileField(int fieldIndex, string nativeName, string unitsNativeName)
        {
            FieldIndex = fieldIndex;
            NativeName = nativeName;
            UnitsNativeName = unitsNativeName;
        }

        public int FieldIndex { get; private set; }
        public string NativeName { get; private set; }
        public string UnitsNativeName { get; private set; }
    }
}
