/*
 * Opens a flow data file through a Components3 data session and turns one subsample of it into
 * per-beam profiles of points for export. OpenExportFile must run first: it creates the session
 * and finds the "flowData" and "FlowSubData" tables. GetProfileData then fills the shared Beams,
 * Data and GoodCells fields. It either scales one native field or computes SNR or transformed
 * velocities, with reverse flow taken from the device configuration. CloseExportFile unloads the
 * tables and closes the session, so it needs a session that was already opened.
 */
using Components3;
using System;
using System.IO;
using System.Windows;
using Talrarel.BusinessLogic.Devices;
using System.Linq;

namespace Talrarel.BusinessLogic.Export
{
    public class ProfileExporter
    {
        /// <summary>
        /// Sets the length of the per-beam SNR scale and offset arrays, so beam indices 0 to 4 are
        /// valid there.
        /// </summary>
        public const int BeamCount = 5;

        public YdfTable FlowTable;
        public YdfTable FlowSubsampleTable;
        /// <summary>
        /// Created by OpenExportFile; CloseExportFile and both profile paths use it without a null
        /// check.
        /// </summary>
        public YdfDataSession C3Session;

        /// <summary>
        /// One array per beam, each point being the converted value at X and that cell's depth at
        /// Y; a beam's entry is null when its field was not loaded or was hidden.
        /// </summary>
        public Point[][] Data;
        public ProfileDataPerBeam[] Beams;
        /// <summary>
        /// Filled by GetGoodCellsPerBeam after each profile load; the loop writes entries 0 and 1.
        /// </summary>
        public ushort[] GoodCells;

        /// <summary>
        /// Reports failure only by throwing IOException and otherwise returns true; a file whose
        /// "flowData" table is missing or empty counts as a failure.
        /// </summary>
        public bool OpenExportFile(string filePath)
        {
            int sampleCount = 0;

            try
            {
                // If opening returns false but the session still reports Started, the open is
                // accepted.
                C3Session = new YdfDataSessionClass();

                // Open file
                if (!C3Session.OpenDirectFile(filePath, 2 * 1024 * 1024, null))
                    if (C3Session.SessionState != eYdfSessionState.Started)
                        throw new IOException();

                FlowTable = C3Session.Tables["flowData"] as YdfTable;

                if (FlowTable != null)
                    sampleCount = (int)FlowTable.SampleCount;

                // sampleCount stays 0 when the "flowData" table is absent, so a missing table and
                // an empty one both end up here.
                if (sampleCount == 0)
                    throw new IOException(Globals.Localization.Lang.Common_NoSamples);

                FlowSubsampleTable = C3Session.Tables["FlowSubData"] as YdfTable;
            }
            catch (Exception)
            {
                // Any failure, including the localized no-samples exception above, is replaced by
                // a new IOException with no message.
                throw new IOException();
            }

            return true;
        }

        /// <summary>
        /// Unloads whichever tables were found before closing the session.
        /// </summary>
        public bool CloseExportFile()
        {
            if (FlowTable != null)
                FlowTable.Unload();

            if (FlowSubsampleTable != null)
                FlowSubsampleTable.Unload();

            C3Session.Close();

            return true;
        }

        /// <summary>
        /// Returns false only on IOException; ArgumentException from a wrong fieldsToLoad length
        /// and NotImplementedException from an unknown derived type reach the caller.
        /// </summary>
        public bool GetProfileData(int subsampleIndex, DeviceFileData selectedDeviceFileData, ProfileDerivedData.DerivedDataType derivedData, bool[] fieldsToLoad, bool bNativeField, int fieldIndex, bool isServiceModeEnabled)
        {
            try
            {
                if (bNativeField)
                {
                    ProfileData(subsampleIndex, fieldsToLoad, fieldIndex);
                }
                else
                {
                    const double REVERSE_NORMAL = 1.0;
                    const double REVERSE_BASS = -1.0;

                    const double NORMAL_ORIENTATION = 1.0;
                    const double BASSET_ORIENTATION = -1.0;

                    double vReverse = REVERSE_NORMAL;

                    if (selectedDeviceFileData.DeviceConfiguration.FlowSettingsConfiguration.UseReverseFlow)
                        vReverse = REVERSE_BASS;

                    double vOrientation = NORMAL_ORIENTATION;

                    if (selectedDeviceFileData.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight && selectedDeviceFileData.DeviceConfiguration.ChannelShapeConfiguration.ChannelType != ChannelType.None)
                        vOrientation = BASSET_ORIENTATION;

                    bool reverseFlow = false;

                    // The product is negative only when exactly one factor is -1: reverse flow
                    // with the right-looking orientation gives -1 * -1 = 1 and no reversal, while
                    // reverse flow alone gives -1 * 1 = -1 and reversal.
                    if (vReverse * vOrientation < 0)
                        reverseFlow = true;

                    // The sample index is the position of subsampleIndex within
                    // FistSubsampleIndex, or -1 if it is not listed there.
                    ProfileDerivedData(subsampleIndex, Array.IndexOf(selectedDeviceFileData.FistSubsampleIndex, subsampleIndex), derivedData, isServiceModeEnabled, reverseFlow);
                }

                return true; ;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private void ProfileData(int subsampleIndex, bool[] fieldsToLoad, int fieldIndex)
        {
            // fieldsToLoad must hold one flag per entry of ProfileFields.AllProfileFields.
            if (fieldsToLoad.Length != ProfileFields.AllProfileFields.Count)
                throw new ArgumentException();

            // GoodCells is allocated before GetGoodCellsPerBeam, which writes into it.
            GoodCells = new ushort[4];

            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(FlowSubsampleTable, subsampleIndex, i, fieldsToLoad)).ToArray();

            GetGoodCellsPerBeam(FlowSubsampleTable, subsampleIndex);

            double ampScale = 1.0;
            double ampOffset = 0.0;

            // On instruments below this version, field index 3 gets the same conversion as the
            // older branch of the SNR case, and all other fields keep scale 1 and offset 0.
            if (C3Session.SensorInfo.SystemInfo.InstrumentVersion < 2206)
            {
                if (fieldIndex == 3)
                {
                    // Convert amp to nominal count units
                    ampScale = 1.1982;
                    ampOffset = 62.25;
                }
            }

            Data = Beams.Select(b =>
            {
                // Computes (v + ampOffset) / ampScale; for example, with the older constants v =
                // 57.57 gives (57.57 + 62.25) / 1.1982 = 100.
                return b.FieldValues[fieldIndex] == null ? null : b.FieldValues[fieldIndex].Select((v, i) => new Point((v + ampOffset) / ampScale, b.GetCellDepth(i))).ToArray();

            }).ToArray();

        }

        /// <summary>
        /// Chooses how to fill Beams and Data from derivedData, then refreshes GoodCells for the
        /// subsample.
        /// </summary>
        private void ProfileDerivedData(int subsampleIndex, int sampleIndex, ProfileDerivedData.DerivedDataType derivedData, bool isServiceModeEnabled, bool reverseFlow)
        {
            switch (derivedData)
            {
                case Devices.ProfileDerivedData.DerivedDataType.Snr:

                    YtsFixedValue measInfoFixed = C3Session.SensorInfo.Structures["Info"];

                    // These defaults apply to every beam that gets no value of its own from the
                    // instrument.
                    double[] snrScale = new double[BeamCount] { 0.14, 0.14, 0.14, 0.14, 0.14 };
                    double[] snrOffset = new double[BeamCount];
                    double ampScale = 1.0;
                    double ampOffset = 0.0;

                    // Newer instruments supply their own scale and offset for beams 0, 1 and 4; a
                    // value within 0.0001 of zero counts as not supplied, so the default stays.
                    if (C3Session.SensorInfo.SystemInfo.InstrumentVersion >= 2206)
                    {
                        double tol = 0.0001;
                        double val;
                        double val2;

                        val  = (double)measInfoFixed.Get("beamInfo[0].snrScale",  "", 12);
                        val2 = (double)measInfoFixed.Get("beamInfo[0].snrOffset", "", 12);
                        if (Math.Abs(val) > tol)
                            snrScale[0] = val;
                        if (Math.Abs(val2) > tol)
                            snrOffset[0] = val2;

                        val  = (double)measInfoFixed.Get("beamInfo[1].snrScale",  "", 12);
                        val2 = (double)measInfoFixed.Get("beamInfo[1].snrOffset", "", 12);
                        if (Math.Abs(val) > tol)
                            snrScale[1] = val;
                        if (Math.Abs(val2) > tol)
                            snrOffset[1] = val2;

                        val  = (double)measInfoFixed.Get("beamInfo[4].snrScale",  "", 12);
                        val2 = (double)measInfoFixed.Get("beamInfo[4].snrOffset", "", 12);
                        if (Math.Abs(val) > tol)
                            snrScale[4] = val;
                        if (Math.Abs(val2) > tol)
                            snrOffset[4] = val2;
                    }
                    else
                    {
                        // Older instruments convert amplitude with the same constants ProfileData
                        // uses for field index 3, and they keep the default SNR scale.
                        ampOffset = 62.25;
                        ampScale = 1.1982;
                    }

                    Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(FlowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.SignalStrength))).ToArray();

                    // Noise levels for this sample are read from the flow table and indexed as
                    // noise[0, beam], with NaN as the fallback value passed in.
                    double[,] noise = (double[,])DeviceFileData.GetTableFieldData<double>(FlowTable, "NoiseLevel", (uint)sampleIndex, 1, 5, "", double.NaN);

                    Data = Beams.Select((b, bi) =>
                    {
                        // SNR is ((v + ampOffset) / ampScale - noise) * snrScale + snrOffset; for
                        // example, on a newer instrument v = 100, noise 40, scale 0.14 and offset
                        // 0 give 60 * 0.14 = 8.4.
                        return b.FieldValues[ProfileFields.SignalStrength.FieldIndex].Select((v, vi) => new Point((((v + ampOffset) / ampScale - noise[0, bi]) * snrScale[bi]) + snrOffset[bi], b.GetCellDepth(vi))).ToArray();

                    }).ToArray();

                    // The fifth beam is kept only in service mode and only when Data has at least
                    // five entries.
                    if (!isServiceModeEnabled && Data.Length >= 5)
                        Data[4] = null;

                    break;



                case Devices.ProfileDerivedData.DerivedDataType.VelocityXyz:

                    Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(FlowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();

                    double vObsFactorXYZ = 1.0;

                    // Reverse flow is passed on as a -1 factor when the transformation matrix is
                    // built; the VelocityObs case does the same.
                    if (reverseFlow)
                        vObsFactorXYZ = -1.0;

                    Data = Devices.ProfileDerivedData.GetVelocityXyz(Beams, Devices.ProfileDerivedData.GetTransformationMatrix(C3Session, vObsFactorXYZ));

                    break;

                case Devices.ProfileDerivedData.DerivedDataType.VelocityObs:

                    Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(FlowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();

                    double vObsFactorObs = 1.0;

                    if (reverseFlow)
                        vObsFactorObs = -1.0;

                    Data = Devices.ProfileDerivedData.GetVelocityObs(Beams, Devices.ProfileDerivedData.GetTransformationMatrix(C3Session, vObsFactorObs));

                    break;

                default:
                    throw new NotImplementedException();
            }

            // Reallocating GoodCells here clears the counts left by any earlier load before they
            // are read again.
            GoodCells = new ushort[4];

            GetGoodCellsPerBeam(FlowSubsampleTable, subsampleIndex);
        }

        /// <summary>
        /// Reads element bi of the "NumberGoodCells" field from the "UswFlow" subsample of the
        /// given subsample row and stores it per beam as ushort.
        /// </summary>
        private void GetGoodCellsPerBeam(YdfTable subsamplesTable, int subsampleIndex)
        {
            string key = "UswFlow";
            YdfSample subSample = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples[key];

            for (int bi = 0; bi < 2; bi++ )
            {
                GoodCells[bi] = (ushort)subSample.ReadFieldEx("NumberGoodCells", (uint)bi, "", 6);
            }
        }
    }
}
