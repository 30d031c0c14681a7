/*
 * Builds one plottable profile, a set of value-versus-depth point series, for a single sample of a
 * recorded device file. The constructor picks the nearest sample that has profile data and opens
 * the file directly. It reads depth, cell end, good-cell counts and per-beam raw profiles, then
 * turns them into the requested quantity: amplitude, SNR, XYZ velocity, speed, direction or
 * observed velocity. The velocity-based quantities share one 2x2 beam-to-XY matrix from
 * GetTransformationMatrix, built from beam elevation and azimuth in the sensor info. Every result
 * point carries the derived value as X and the cell depth as Y.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using Components3;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    public class ProfileDerivedData
    {
        /// <summary>
        /// Loads everything in one pass and keeps nothing open. Tables are unloaded in the inner
        /// finally before the session is closed in the outer one, so the session is released even
        /// when reading or the derivation throws.
        /// </summary>
        public ProfileDerivedData(DeviceFileData deviceFileData, int sampleIndex, DerivedDataType derivedDataType, bool isServiceModeEnabled)
        {
            // Try to find a sample that has derived data. This does nothing if there are no derived data for the specified subsample.
            sampleIndex = deviceFileData.FindIndexOfNearestSampleWithProfile(sampleIndex);
            // A negative index means no sample in the file has a profile, so there is nothing to
            // derive.
            if (sampleIndex < 0)
            {
                throw new IOException(Lang.Exceptions_Noprofiles);
            }
            SampleIndex = sampleIndex;
            SampleNumber = deviceFileData.SampleNumber[SampleIndex];
            SampleTime = deviceFileData.SampleTime[SampleIndex];

            HeadingOffsetDegrees = 0;

            // The flow-direction and side-looking sign factors are multiplied together and passed
            // as the reverseFlow argument of GetTransformationMatrix, where they flip the sign of
            // the X row. Two flips cancel: -1 * -1 = 1.
            double reverseFlow = 1;
            if (deviceFileData.DeviceConfiguration.FlowSettingsConfiguration.UseReverseFlow)
            {
                reverseFlow = -1;
            }
            double rightLookingIQTransform = 1;
            // The right-looking flip is applied only when a channel type is configured; with
            // ChannelType.None the orientation setting is ignored.
            if (deviceFileData.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight && deviceFileData.DeviceConfiguration.ChannelShapeConfiguration.ChannelType != ChannelType.None)
            {
                rightLookingIQTransform = -1;
            }

            // Profiles are stored per subsample, so ProfileDataPerBeam is addressed by the
            // sample's first subsample index rather than by SampleIndex.
            int subsampleIndex = deviceFileData.FistSubsampleIndex[SampleIndex];
            YdfDataSession c3Session = new YdfDataSessionClass();
            // Opening can report failure while the session is still pending data; that state is
            // accepted and only other failures throw.
            if (!c3Session.OpenDirectFile(deviceFileData.FilePath, YdfDefines.CAP_BUFSIZE_COMPLETE_DIRECT, null) &&
                    c3Session.SessionState != eYdfSessionState.PENDING_DATA)
            {
                throw new IOException();
            }
            try
            {
                YdfTable flowTable = null;
                YdfTable flowSubsampleTable = null;
                try
                {
                    flowTable = c3Session.Tables["flowData"];

                    // Table containing the actual profile ADCP data
                    flowSubsampleTable = c3Session.Tables["FlowSubData"];

                    YtsFixedValue sysInfo = c3Session.SensorInfo.Structures["Info"];
                    BeamInfoConfiguration[] beamInfo = deviceFileData.DeviceConfiguration.BeamInfo;
                    // Takes SNR calibration for five beams, so BeamInfo must have at least five
                    // entries or this line throws IndexOutOfRangeException. The arrays are indexed
                    // by beam number in the SNR case.
                    double[] snrScale = new[] { beamInfo[0].SnrScale, beamInfo[1].SnrScale, beamInfo[2].SnrScale, beamInfo[3].SnrScale, beamInfo[4].SnrScale };
                    double[] snrOffset = new[] { beamInfo[0].SnrOffset, beamInfo[1].SnrOffset, beamInfo[2].SnrOffset, beamInfo[3].SnrOffset, beamInfo[4].SnrOffset };
                    double ampScale = 1, ampOffset = 0;
                    // Below this instrument version the raw signal strength is rescaled as (v +
                    // 62.25) / 1.1982; otherwise scale 1 and offset 0 leave it unchanged. For
                    // example, a raw 10 becomes 72.25 / 1.1982, about 60.3.
                    if (c3Session.SensorInfo.SystemInfo.InstrumentVersion < 2206)
                    {
                        ampScale = 1.1982;
                        ampOffset = 62.25;
                    }

                    // Get Depth.
                    Depth = ((double[])DeviceFileData.GetTableFieldData<double>(flowTable, "Depth", (uint)sampleIndex, 1, 0, BaseUnits.Length.IqUnitName, double.NaN))[0];
                    if (double.IsNaN(Depth))
                    {
                        // This is a bad sample (MT2-10842 or MT2-10815).
                        Depth = 0;
                    }
                    // Same read as Depth: one value at sampleIndex, converted to the length base
                    // unit, with NaN marking a missing value that is then replaced by 0.
                    CellEnd = ((double[])DeviceFileData.GetTableFieldData<double>(flowTable, "CellEnd", (uint)sampleIndex, 1, 0, BaseUnits.Length.IqUnitName, double.NaN))[0];
                    if (double.IsNaN(CellEnd))
                    {
                        // This is a bad sample (MT2-10842 or MT2-10815).
                        CellEnd = 0;
                    }

                    // Get the heading offset in degrees (MT2-10819).
                    if (deviceFileData.DeviceConfiguration.InstrumentVersion >= IqSensor.InstrumentVersionHeadingOffset)
                    {
                        HeadingOffsetDegrees = deviceFileData.HeadingOffsetDegrees;
                    }

                    // Get the number of good cells per beam.
                    GoodCells = new ushort[4]; // 4 beams.
                    // Falls back to four zeros unless this sample's stored good-cell array has
                    // exactly four entries.
                    if (deviceFileData != null && deviceFileData.GoodCells != null && deviceFileData.GoodCells[SampleIndex].Length == 4)
                    {
                        GoodCells = deviceFileData.GoodCells[SampleIndex];
                    }

                    switch (derivedDataType)
                    {
                        case DerivedDataType.Amp:
                            // Every case loads two beams (indices 0 and 1), each with only the one
                            // field that case needs.
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.SignalStrength))).ToArray();
                            // Each point is (corrected amplitude, depth of that cell), one series
                            // per beam.
                            Data = Beams.Select((b, bi) => b.FieldValues[ProfileFields.SignalStrength.FieldIndex].Select((v, vi) => new Point((v + ampOffset) / ampScale, b.GetCellDepth(vi))).ToArray()).ToArray();
                            // Outside service mode a fifth series, when present, is blanked to
                            // null rather than removed, so series indices still match beam
                            // numbers.
                            if (!isServiceModeEnabled && Data.Length >= 5)
                            {
                                Data[4] = null;
                            }
                            break;
                        case DerivedDataType.Snr:
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.SignalStrength))).ToArray();
                            // Noise level is read as a 1 x 5 array for this sample; column bi
                            // holds the noise for beam bi.
                            double[,] noise = (double[,])DeviceFileData.GetTableFieldData<double>(flowTable, "NoiseLevel", (uint)sampleIndex, 1, 5, "", double.NaN);
                            // SNR is the corrected amplitude minus beam noise, then calibrated.
                            // With the identity amplitude correction, raw 50, noise 20, snrScale 1
                            // and snrOffset 0 give 30.
                            Data = Beams.Select((b, bi) => b.FieldValues[ProfileFields.SignalStrength.FieldIndex].Select((v, vi) => new Point(((v + ampOffset) / ampScale - noise[0, bi]) * snrScale[bi] + snrOffset[bi], b.GetCellDepth(vi))).ToArray()).ToArray();
                            if (!isServiceModeEnabled && Data.Length >= 5)
                            {
                                Data[4] = null;
                            }
                            break;
                        case DerivedDataType.VelocityXyz:
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();
                            Data = GetVelocityXyz(Beams, GetTransformationMatrix(c3Session, rightLookingIQTransform*reverseFlow));
                            break;
                        case DerivedDataType.Speed:
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();
                            // Speed uses a sign factor of 1 because the sign factors only negate
                            // the X row, and the magnitude sqrt(x*x + y*y) does not change when x
                            // changes sign.
                            Data = GetSpeed(Beams, GetTransformationMatrix(c3Session, 1));
                            break;
                        case DerivedDataType.Direction:
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();
                            Data = GetDirection(Beams, GetTransformationMatrix(c3Session, rightLookingIQTransform * reverseFlow), HeadingOffsetDegrees);
                            break;
                        case DerivedDataType.VelocityObs:
                            Beams = Enumerable.Range(0, 2).Select(i => new ProfileDataPerBeam(flowSubsampleTable, subsampleIndex, i, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam))).ToArray();
                            Data = GetVelocityObs(Beams, GetTransformationMatrix(c3Session, rightLookingIQTransform * reverseFlow));
                            break;
                        // Any DerivedDataType value outside the six listed cases throws here.
                        default:
                            throw new NotImplementedException();
                    }
                }
                finally
                {
                    // Either table may still be null if the lookup above threw, so each is
                    // unloaded only if it was obtained.
                    if (flowTable != null)
                    {
                        flowTable.Unload();
                    }
                    if (flowSubsampleTable != null)
                    {
                        flowSubsampleTable.Unload();
                    }
                }
            }
            finally
            {
                c3Session.Close();
            }
        }

        /// <summary>
        /// Index of the sample actually used, which can differ from the index passed in when that
        /// sample had no profile.
        /// </summary>
        public int SampleIndex { get; private set; }

        public int SampleNumber { get; private set; }

        public DateTime SampleTime { get; private set; }

        public double Depth { get; private set; }

        public double CellEnd { get; private set; }

        public double HeadingOffsetDegrees { get; private set; }

        public ProfileDataPerBeam[] Beams { get; private set; }

        public ushort[] GoodCells { get; private set; }

        /// <summary>
        /// One point series per beam, with X the derived value and Y the cell depth. Entries can be
        /// null, and values can be NaN for cells that could not be derived.
        /// </summary>
        public Point[][] Data { get; private set; }

        /// <summary>
        /// Returns a 4x4 matrix in which only [0,0], [0,1], [1,0], [1,1], [2,2] and [3,3] are set.
        /// The top-left 2x2 block maps the beam 0 and beam 1 velocities to X (row 0) and Y (row 1).
        /// The reverseFlow factor enters only det, so it negates row 0 alone.
        /// </summary>
        internal static double[,] GetTransformationMatrix(YdfDataSession c3Session, double reverseFlow)
        {
            YtsFixedValue sysInfo = c3Session.SensorInfo.Structures["Info"];
            double sinBeam1Elevation = Math.Sin((double)sysInfo.Get("beamInfo[0].beamElevation", "rad"));
            double cosBeam1Elevation = Math.Cos((double)sysInfo.Get("beamInfo[0].beamElevation", "rad"));
            double cosBeam1Azimuth = Math.Cos((double)sysInfo.Get("beamInfo[0].beamAzimuth", "rad"));
            double sinBeam2Elevation = Math.Sin((double)sysInfo.Get("beamInfo[1].beamElevation", "rad"));
            double cosBeam2Elevation = Math.Cos((double)sysInfo.Get("beamInfo[1].beamElevation", "rad"));
            double cosBeam2Azimuth = Math.Cos((double)sysInfo.Get("beamInfo[1].beamAzimuth", "rad"));
            // det_1 equals det / reverseFlow with the opposite sign, so the X and Y rows have
            // opposite-signed denominators when reverseFlow is 1.
            double det = reverseFlow * (sinBeam1Elevation * cosBeam1Azimuth * cosBeam2Elevation - sinBeam2Elevation * cosBeam2Azimuth * cosBeam1Elevation);
            double det_1 = cosBeam1Elevation * sinBeam2Elevation * cosBeam2Azimuth - cosBeam2Elevation * sinBeam1Elevation * cosBeam1Azimuth;
            double[,] transformationMatrix = new double[4, 4];
            transformationMatrix[0, 0] = cosBeam2Elevation / det;
            transformationMatrix[0, 1] = -cosBeam1Elevation / det;
            transformationMatrix[1, 0] = sinBeam2Elevation * cosBeam2Azimuth / det_1;
            transformationMatrix[1, 1] = -sinBeam1Elevation * cosBeam1Azimuth / det_1;
            // The diagonal entries for beams 2 and 3 are 1 / (sin(elevation) * cos(azimuth)) and
            // are read from the sensor info independently of the first two beams.
            for (int j = 2; j < 4; j++)
            {
                transformationMatrix[j, j] = 1 / (Math.Sin((double)sysInfo.Get("beamInfo[" + j.ToString(NumberFormatInfo.InvariantInfo) + "].beamElevation", "rad")) * Math.Cos((double)sysInfo.Get("beamInfo[" + j.ToString(NumberFormatInfo.InvariantInfo) + "].beamAzimuth", "rad")));
            }
            return transformationMatrix;
        }

        /// <summary>
        /// Uses at most the first three beams, but only series 0 and 1 are transformed. Row i of
        /// the matrix gives result series i, so series 0 is X and series 1 is Y.
        /// </summary>
        public static Point[][] GetVelocityXyz(ProfileDataPerBeam[] beams, double[,] transofmrationMatrix)
        {
            double[][] velocity = beams.Where((b, i) => i < 3).Select(b => b.FieldValues[ProfileFields.VelocityBeam.FieldIndex]).ToArray();
            double[][] result = velocity.Select(p => new double[p.Length]).ToArray();
            // Runs to the longer of the first two profiles. A cell is transformed only if both
            // beams have it and neither value is NaN; otherwise it is NaN in whichever series
            // contains that cell.
            for (int iCell = 0; iCell < Math.Max(velocity[0].Length, velocity[1].Length); iCell++)
            {
                if (iCell < velocity[0].Length && iCell < velocity[1].Length && !double.IsNaN(velocity[0][iCell]) && !double.IsNaN(velocity[1][iCell]))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        result[i][iCell] = transofmrationMatrix[i, 0] * velocity[0][iCell] + transofmrationMatrix[i, 1] * velocity[1][iCell];
                    }
                }
                else
                {
                    if (iCell < velocity[0].Length)
                    {
                        result[0][iCell] = Double.NaN;
                    }
                    if (iCell < velocity[1].Length)
                    {
                        result[1][iCell] = Double.NaN;
                    }
                }
            }
            // Result series keep each beam's own length, and depths come from the beam whose index
            // matches the series.
            return result.Select((profileArray, arrayIndex) => profileArray.Select((d, iC) => new Point(d, beams[arrayIndex].GetCellDepth(iC))).ToArray()).ToArray();
        }

        /// <summary>
        /// Unlike GetVelocityXyz, each beam is scaled separately by its own row-0 coefficient and
        /// doubled, with no mixing between beams. Cells are still NaN unless both beams are valid.
        /// </summary>
        public static Point[][] GetVelocityObs(ProfileDataPerBeam[] beams, double[,] transofmrationMatrix)
        {
            double[][] velocity = beams.Where((b, i) => i < 4).Select(b => b.FieldValues[ProfileFields.VelocityBeam.FieldIndex]).ToArray();
            double[][] result = velocity.Select(p => new double[p.Length]).ToArray();
            for (int iCell = 0; iCell < Math.Max(velocity[0].Length, velocity[1].Length); iCell++)
            {
                if (iCell < velocity[0].Length && iCell < velocity[1].Length && !double.IsNaN(velocity[0][iCell]) && !double.IsNaN(velocity[1][iCell]))
                {
                        result[0][iCell] = transofmrationMatrix[0, 0]*velocity[0][iCell] * 2;
                        result[1][iCell] = transofmrationMatrix[0, 1] * velocity[1][iCell] * 2;
                }
                else
                {
                    if (iCell < velocity[0].Length)
                    {
                        result[0][iCell] = Double.NaN;
                    }
                    if (iCell < velocity[1].Length)
                    {
                        result[1][iCell] = Double.NaN;
                    }
                }
            }
            return result.Select((profileArray, arrayIndex) => profileArray.Select((d, iC) => new Point(d, beams[arrayIndex].GetCellDepth(iC))).ToArray()).ToArray();
        }

        /// <summary>
        /// The output keeps two series for shape compatibility: series 0 holds the horizontal
        /// speed, and series 1 is set to NaN for every cell.
        /// </summary>
        public static Point[][] GetSpeed(ProfileDataPerBeam[] beams, double[,] transofmrationMatrix)
        {
            double[][] velocity = beams.Where((b, i) => i < 3).Select(b => b.FieldValues[ProfileFields.VelocityBeam.FieldIndex]).ToArray();
            double[][] result = velocity.Select(p => new double[p.Length]).ToArray();
            for (int iCell = 0; iCell < Math.Max(velocity[0].Length, velocity[1].Length); iCell++)
            {
                if (iCell < velocity[0].Length && iCell < velocity[1].Length && !double.IsNaN(velocity[0][iCell]) && !double.IsNaN(velocity[1][iCell]))
                {
                    double x = transofmrationMatrix[0, 0] * velocity[0][iCell] + transofmrationMatrix[0, 1] * velocity[1][iCell];
                    // result[1] briefly holds y but is overwritten with NaN two lines below; only
                    // the local y is used. For example, x = 3 and y = 4 give a speed of 5.
                    double y = result[1][iCell] = transofmrationMatrix[1, 0] * velocity[0][iCell] + transofmrationMatrix[1, 1] * velocity[1][iCell];
                    result[0][iCell] = Math.Sqrt(x * x + y * y);
                    result[1][iCell] = Double.NaN;
                }
                else
                {
                    if (iCell < velocity[0].Length)
                    {
                        result[0][iCell] = Double.NaN;
                    }
                    if (iCell < velocity[1].Length)
                    {
                        result[1][iCell] = Double.NaN;
                    }
                }
            }
            return result.Select((profileArray, arrayIndex) => profileArray.Select((d, iC) => new Point(d, beams[arrayIndex].GetCellDepth(iC))).ToArray()).ToArray();
        }

        /// <summary>
        /// Direction is atan2(y, x) in degrees plus the heading offset, folded into a window from
        /// about -100 to 260 degrees. Series 1 is NaN, as in GetSpeed.
        /// </summary>
        public static Point[][] GetDirection(ProfileDataPerBeam[] beams, double[,] transofmrationMatrix, double headingOffsetDeg)
        {
            double[][] velocity = beams.Where((b, i) => i < 3).Select(b => b.FieldValues[ProfileFields.VelocityBeam.FieldIndex]).ToArray();
            double[][] result = velocity.Select(p => new double[p.Length]).ToArray();
            for (int iCell = 0; iCell < Math.Max(velocity[0].Length, velocity[1].Length); iCell++)
            {
                if (iCell < velocity[0].Length && iCell < velocity[1].Length && !Double.IsNaN(velocity[0][iCell]) && !double.IsNaN(velocity[1][iCell]))
                {
                    double x = transofmrationMatrix[0, 0]*velocity[0][iCell] + transofmrationMatrix[0,1]*velocity[1][iCell];
                    double y = result[1][iCell] = transofmrationMatrix[1, 0]*velocity[0][iCell] + transofmrationMatrix[1, 1]*velocity[1][iCell];
                    result[0][iCell] = Math.Atan2(y, x)*180/Math.PI + headingOffsetDeg;
                    result[1][iCell] = Double.NaN;
                    // Tracing the folds: atan2 of -170 with no offset is below -80, so it becomes
                    // 190 and stays. 170 with an offset of 100 gives 270, which is above 260, so
                    // it becomes -90.
                    if (result[0][iCell] > 360)
                    {
                        result[0][iCell] -= 360;
                    }
                    if (result[0][iCell] < -80)
                    {
                        result[0][iCell] += 360;
                    }
                    if (result[0][iCell] > 260)
                    {
                        result[0][iCell] -= 360;
                    }
                }
                else
                {
                    if (iCell < velocity[0].Length)
                    {
                        result[0][iCell] = Double.NaN;
                    }
                    if (iCell < velocity[1].Length)
                    {
                        result[1][iCell] = Double.NaN;
                    }
                }
            }
            return result.Select((profileArray, arrayIndex) => profileArray.Select((d, iC) => new Point(d, beams[arrayIndex].GetCellDepth(iC))).ToArray()).ToArray();
        }

        /// <summary>
        /// Reads the NumberGoodCells field for each supported beam from the "UswFlow" subsample of
        /// the given subsample row, casting each value to ushort.
        /// </summary>
        private ushort[] GetGoodCellsPerBeam(YdfTable subsamplesTable, int subsampleIndex)
        {
            string subSampleTypeName = "UswFlow";
            YdfSample subsample = subsamplesTable.Samples[(uint)subsampleIndex].SubSamples[subSampleTypeName];
            ushort[] goodCellsPerBeam = new ushort[BeamInfo.NumberOfSupportedBeams];
            for (int i = 0; i < BeamInfo.NumberOfSupportedBeams; i++)
            {
                goodCellsPerBeam[i] = (ushort)subsample.ReadFieldEx("NumberGoodCells", (uint)i, "");
            }
            return goodCellsPerBeam;
        }

        /// <summary>
        /// The explicit numeric values fix the identity of each kind independently of declaration
        /// order. The constructor's switch handles exactly these six.
        /// </summary>
        public enum DerivedDataType
        {
            Amp = 0,
            Snr = 1,
            VelocityXyz = 2,
            Speed = 3,
            Direction = 4,
            VelocityObs = 5
        }
    }
}
