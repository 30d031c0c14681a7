using System;
using System.IO;
using System.Linq;
using System.Threading;
using Components3;
using Talrarel.BusinessLogic.Export;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// A recorded data file, read once: its configuration (with the workspace file's changes) and
    /// per-sample arrays of the flow data table, with the index of each sample's first profile
    /// subsample. Profile values are read on demand by ProfileData and ProfileDerivedData.
    /// </summary>
    public class DeviceFileData
    {
        /// <summary>
        /// Reads the file at <paramref name="filePath"/>. Throws IOException when the file cannot
        /// be opened and OperationCanceledException when the token is canceled.
        /// </summary>
        public DeviceFileData(string filePath, CancellationTokenSource cancellationTokenSource)
        {
            FilePath = filePath;

            string errorString = null;
            YdfDataSession session = OpenFileAndApplyWorkspaceFileChanges(filePath, cancellationTokenSource, ref errorString);
            try
            {
                DeviceConfiguration = new DeviceConfiguration(session);

                YdfTable flowTable = session.Tables["flowData"];
                int sampleCount = flowTable == null ? 0 : (int)flowTable.SampleCount;
                if (sampleCount == 0)
                {
                    SampleNumber = new int[0];
                    SampleTime = new DateTime[0];
                }
                else
                {
                    SampleNumber = (int[])GetTableFieldData<int>(flowTable, "SampleNumber", 0, sampleCount, 0, "", 0);
                    SampleTime = (DateTime[])GetTableFieldData<DateTime>(flowTable, "SampleTime", 0, sampleCount, 0, "", DateTime.MinValue);
                    CellEnds = (double[])GetTableFieldData<double>(flowTable, "CellEnd", 0, sampleCount, 0, BaseUnits.Length.IqUnitName, double.NaN);
                }

                if (CellEnds != null && CellEnds.Any(c => !c.IsNaNOrInfinity()))
                {
                    MaxCellEnd = CellEnds.Where(c => !c.IsNaNOrInfinity()).Max();
                }

                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // A subsample belongs to the sample with its sample number; the first one found is
                // the sample's profile.
                FistSubsampleIndex = Enumerable.Repeat(-1, sampleCount).ToArray();
                GoodCells = Enumerable.Range(0, sampleCount).Select(i => new ushort[0]).ToArray();
                YdfTable subsampleTable = session.Tables["FlowSubData"];
                if (subsampleTable != null && subsampleTable.SampleCount > 0)
                {
                    var subsampleNumbers = (int[])GetTableFieldData<int>(subsampleTable, "SampleNumber", 0, (int)subsampleTable.SampleCount, 0, "", 0);
                    for (int sampleIndex = 0; sampleIndex < sampleCount && subsampleNumbers != null; sampleIndex++)
                    {
                        int subsampleIndex = Array.IndexOf(subsampleNumbers, SampleNumber[sampleIndex]);
                        FistSubsampleIndex[sampleIndex] = subsampleIndex;
                        if (subsampleIndex < 0)
                        {
                            continue;
                        }

                        YdfSample flowSubSample = subsampleTable.Samples[(uint)subsampleIndex].SubSamples["UswFlow"];
                        if (flowSubSample != null)
                        {
                            GoodCells[sampleIndex] = Enumerable.Range(0, BeamInfo.NumberOfSupportedBeams)
                                .Select(j => (ushort)flowSubSample.ReadFieldEx("NumberGoodCells", (uint)j, "", (byte)YdfFieldTypes.eYdfUInt16).DbNullReplace((ushort)0))
                                .ToArray();
                        }
                    }
                }
            }
            finally
            {
                session.Close();
            }
        }

        public string FilePath { get; private set; }

        /// <summary>
        /// The configuration recorded in the file, with the workspace file's changes applied.
        /// </summary>
        public DeviceConfiguration DeviceConfiguration { get; private set; }

        public bool IsEliteOptionEnabled
        {
            get { return DeviceConfiguration.IsEliteOptionEnabled; }
        }

        public bool IsSideLooking
        {
            get { return DeviceConfiguration.IsSideLooking; }
        }

        public double HeadingOffsetDegrees
        {
            get { return DeviceConfiguration.ChannelShapeConfiguration.HeadingOffsetDegrees; }
        }

        public int[] SampleNumber { get; private set; }

        public DateTime[] SampleTime { get; private set; }

        /// <summary>
        /// The end of the velocity cells of each sample, in meters; null when the file records
        /// none.
        /// </summary>
        public double[] CellEnds { get; private set; }

        /// <summary>
        /// The largest valid cell end of the file, or null when there is none.
        /// </summary>
        public double? MaxCellEnd { get; private set; }

        /// <summary>
        /// For each sample, the index of its first subsample in the FlowSubData table, or -1 when
        /// no profile was recorded with the sample.
        /// </summary>
        public int[] FistSubsampleIndex { get; private set; }

        /// <summary>
        /// For each sample, the good cell count of each beam; empty for a sample without a
        /// profile.
        /// </summary>
        public ushort[][] GoodCells { get; private set; }

        /// <summary>
        /// Returns the index of the sample nearest to <paramref name="sampleIndex"/> that has a
        /// profile, the sample itself first and a later sample before an earlier one at the same
        /// distance, or -1 when no sample has one.
        /// </summary>
        public int FindIndexOfNearestSampleWithProfile(int sampleIndex)
        {
            for (int distance = 0; distance < FistSubsampleIndex.Length; distance++)
            {
                foreach (int index in new[] { sampleIndex + distance, sampleIndex - distance })
                {
                    if (index >= 0 && index < FistSubsampleIndex.Length && FistSubsampleIndex[index] >= 0)
                    {
                        return index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads <paramref name="sampleCount"/> samples of a field from
        /// <paramref name="startSampleIndex"/>: a boxed T[sampleCount] for an element count of 0,
        /// else T[sampleCount, elementCount]; null when the table has no such field.
        /// </summary>
        public static object GetTableFieldData<T>(YdfTable table, string fieldName, uint startSampleIndex, int sampleCount, int elementCount, string units, T badValue)
        {
            return MatlabExporter.GetTableFieldData(table, fieldName, startSampleIndex, (uint)sampleCount, elementCount, units, badValue);
        }

        /// <summary>
        /// Opens a recorded data file and writes the settings of its workspace file, when there
        /// is one, into the file's setup structure, so that a configuration read from the session
        /// has the user's channel, flow and water settings. A workspace file that cannot be read
        /// is left out and its error is returned in <paramref name="errorString"/>.
        /// </summary>
        public static YdfDataSession OpenFileAndApplyWorkspaceFileChanges(string filePath, CancellationTokenSource cancellationTokenSource, ref string errorString)
        {
            YdfDataSession session = new YdfDataSessionClass();
            if (!session.OpenDirectFile(filePath, YdfDefines.CAP_BUFSIZE_COMPLETE_DIRECT, null) &&
                session.SessionState != eYdfSessionState.PENDING_DATA)
            {
                throw new IOException(Lang.Common_ErrorReadingFile);
            }

            try
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                string workspacePath = GlobalUtilities.GetWorkspaceFilePath(filePath);
                if (File.Exists(workspacePath))
                {
                    try
                    {
                        var workspaceFile = new WorkspaceFile(workspacePath);
                        YtsFixedValue iqSetup = session.SensorInfo.Structures["IQSetup"];
                        ushort firmwareVersion = session.SensorInfo.SystemInfo.InstrumentVersion;

                        // The same fields that DeviceConfiguration.SaveToDevice writes.
                        workspaceFile.ChannelShapeConfiguration.SaveToStructure(iqSetup, firmwareVersion);
                        workspaceFile.FlowSettingsConfiguration.SaveToStructure(iqSetup, firmwareVersion, DeviceConfiguration.GetIqTypeFromSensorInfo(session.SensorInfo));
                        iqSetup.Set("basicSetup.userSalinity", BaseUnits.Salinity.IqUnitName, workspaceFile.WaterSalinity);
                        iqSetup.Set("advancedSetup.useMeasuredTemperature", "", (byte)workspaceFile.WaterTemperatureMode);
                        iqSetup.Set("advancedSetup.userTemperature", "", workspaceFile.WaterTemperature);
                        iqSetup.Set("advancedSetup.fixedSoundSpeed", "",
                            workspaceFile.WaterSoundSpeedMode == IqSoundSpeedMode.Fixed ? workspaceFile.WaterSoundSpeed : 0);
                    }
                    catch (Exception ex)
                    {
                        if (!GlobalUtilities.IsCommonException(ex))
                        {
                            throw;
                        }
                        errorString = ex.Message;
                    }
                }
            }
            catch
            {
                session.Close();
                throw;
            }

            return session;
        }
    }
}
