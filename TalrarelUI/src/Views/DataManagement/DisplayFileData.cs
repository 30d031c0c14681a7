using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Components3;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals.Localization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Talrarel.Tests")]

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// What the data management screen holds of one selected file: the file's data, the values of
    /// the sample fields needed for display (in base units) and, when a chart shows cell values,
    /// each sample's speed, direction, SNR and amplitude profiles. Built once and not changed
    /// afterwards, so a data set built from it stays valid after the file is read again.
    /// </summary>
    internal sealed class DisplayFileData
    {
        private DisplayFileData(DeviceFileData deviceFileData, string fileName)
        {
            DeviceFileData = deviceFileData;
            FileName = fileName;
            FieldValues = new double[DisplayFields.AllDisplayFieldsNoSystemFields.Count][,];
        }

        public DeviceFileData DeviceFileData { get; private set; }

        public string FileName { get; private set; }

        public int SampleCount
        {
            get { return DeviceFileData.SampleNumber.Length; }
        }

        /// <summary>
        /// Per FieldIndex, [sample index, element index] in base units; null for a field that was
        /// not read or that the file does not hold.
        /// </summary>
        public double[][,] FieldValues { get; private set; }

        /// <summary>
        /// Per sample, the speed of each cell (X) at its depth (Y); null when no chart needs it.
        /// </summary>
        public Point[][] Speed { get; private set; }

        public Point[][] Direction { get; private set; }

        /// <summary>
        /// Per sample and beam, the SNR of each cell (X) at its depth (Y); null when no chart needs
        /// it.
        /// </summary>
        public Point[][][] Snr { get; private set; }

        public Point[][][] Amp { get; private set; }

        /// <summary>
        /// Reads a recorded file with the fields flagged in <paramref name="fieldsNeededForDisplay"/>
        /// (indexed by FieldIndex). Throws IOException when the file cannot be read and
        /// OperationCanceledException when the token is canceled.
        /// </summary>
        public static DisplayFileData Load(string filePath, string fileName, bool[] fieldsNeededForDisplay, CancellationTokenSource cancellationTokenSource)
        {
            var data = new DisplayFileData(new DeviceFileData(filePath, cancellationTokenSource), fileName);
            var neededFields = DisplayFields.AllDisplayFieldsNoSystemFields.Where(f => fieldsNeededForDisplay[f.FieldIndex]).ToArray();

            if (data.SampleCount > 0)
            {
                var session = new YdfDataSessionClass();
                if (!session.OpenDirectFile(filePath, YdfDefines.CAP_BUFSIZE_COMPLETE_DIRECT, null) &&
                    session.SessionState != eYdfSessionState.PENDING_DATA)
                {
                    throw new IOException(Lang.Common_ErrorReadingFile);
                }

                try
                {
                    YdfTable flowTable = session.Tables["flowData"];
                    foreach (var field in neededFields.Where(f => f.SampleField.ProfileDataTypes.Count == 0))
                    {
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                        data.FieldValues[field.FieldIndex] = (double[,])DeviceFileData.GetTableFieldData<double>(
                            flowTable, field.SampleField.NativeName, 0, data.SampleCount, field.ElementCount, field.SampleField.UnitsNativeName, double.NaN);
                    }
                }
                finally
                {
                    session.Close();
                }

                data.LoadProfiles(neededFields.Where(f => f.SampleField.ProfileDataTypes.Count > 0).ToArray(), cancellationTokenSource);
            }

            return data;
        }

        /// <summary>
        /// Reads the profiles that the given cell fields draw. A sample without a profile gets the
        /// profile of the nearest sample that has one, as ProfileDerivedData finds it; a file
        /// without profiles gets none.
        /// </summary>
        private void LoadProfiles(DisplayField[] profileFields, CancellationTokenSource cancellationTokenSource)
        {
            if (profileFields.Length == 0 || DeviceFileData.FindIndexOfNearestSampleWithProfile(0) < 0)
            {
                return;
            }

            var types = profileFields.SelectMany(f => f.SampleField.ProfileDataTypes).Distinct().ToArray();
            var profiles = types.ToDictionary(t => t, t => new Point[SampleCount][][]);
            var profileSampleIndexes = new Dictionary<int, int>();
            for (int sampleIndex = 0; sampleIndex < SampleCount; sampleIndex++)
            {
                int profileSampleIndex = DeviceFileData.FindIndexOfNearestSampleWithProfile(sampleIndex);
                int readSampleIndex;
                if (profileSampleIndexes.TryGetValue(profileSampleIndex, out readSampleIndex))
                {
                    // Samples that share one profile share its arrays.
                    foreach (var type in types)
                    {
                        profiles[type][sampleIndex] = profiles[type][readSampleIndex];
                    }
                    continue;
                }

                foreach (var type in types)
                {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    profiles[type][sampleIndex] = new ProfileDerivedData(DeviceFileData, sampleIndex, type, false).Data;
                }
                profileSampleIndexes.Add(profileSampleIndex, sampleIndex);
            }

            Point[][][] values;
            if (profiles.TryGetValue(ProfileDerivedData.DerivedDataType.Speed, out values))
            {
                Speed = values.Select(beams => beams[0]).ToArray();
            }
            if (profiles.TryGetValue(ProfileDerivedData.DerivedDataType.Direction, out values))
            {
                Direction = values.Select(beams => beams[0]).ToArray();
            }
            if (profiles.TryGetValue(ProfileDerivedData.DerivedDataType.Snr, out values))
            {
                Snr = values;
            }
            if (profiles.TryGetValue(ProfileDerivedData.DerivedDataType.Amp, out values))
            {
                Amp = values;
            }
        }
    }
}
