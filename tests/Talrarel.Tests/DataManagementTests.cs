/*
 * Tests the data management screen's models on a small recorded file shipped under Data/Files:
 * grid export rows, chart ranges, colour map speeds, the statistics sample range check and flow
 * recalculation. ReadDataSet loads the file the way the screen does, asking only for the chosen
 * display fields, and wraps it in a DisplayDataSet of one file. The tests then read that data
 * set's ranges and ordered samples. Fields that were not asked for have no values, so their ranges
 * come out null. Each instance makes its own temporary folder, where the recalculation test works
 * on a copy of the recording, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI.Collections;
using Talrarel.Globals;
using Talrarel.UI.Dialogs.RecalculateFlow;
using Talrarel.UI.Views.DataManagement;
using Xunit;
using FileInfo = Talrarel.BusinessLogic.FileStorage.FileInfo;

namespace Talrarel.Tests
{
    public class DataManagementTests : IDisposable
    {
        /// <summary>
        /// The small SL3000 recording: three flow samples, each with one profile subsample.
        /// </summary>
        private static readonly string RecordedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Files", "SL3000-3Samples.sl");

        /// <summary>
        /// A new Guid per instance keeps the folders of separate tests apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DataManagementTests-" + Guid.NewGuid().ToString("N"));

        public DataManagementTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The data set of the recording read, as the screen reads a selected file, with the given
        /// fields.
        /// </summary>
        private static DisplayDataSet ReadDataSet(params DisplayField[] fields)
        {
            // There is one flag per display field, indexed by FieldIndex. Fields left false are
            // not read from the file.
            var needed = new bool[DisplayFields.AllDisplayFieldsNoSystemFields.Count];
            foreach (var field in fields)
            {
                needed[field.FieldIndex] = true;
            }
            var file = new FileModel(null, new FileInfo(RecordedFile, new DeviceFileDataOrganizationInfo(RecordedFile)));
            // The token source is never cancelled, so the load always runs to the end.
            file.SetDisplayFileData(DisplayFileData.Load(RecordedFile, file.Name, needed, new CancellationTokenSource()));
            return new DisplayDataSet(new NotifyItemsChangedObservableCollection<FileModel>(new[] { file }));
        }

        [Fact]
        public void ExportsTheGridOfTheSelectedFileAsCsvLines()
        {
            var fields = new[] { DisplayFields.SampleNumberField, DisplayFields.SampleTimeField, DisplayFields.SnrField, DisplayFields.NoiseField };
            var dataSet = ReadDataSet(fields);

            // The rows as the data grid export writes them: each element of each field, in order.
            var lines = dataSet.SamplesOrderedByTime.Select(sample => string.Join(",",
                fields.SelectMany(f => Enumerable.Range(0, f.ElementCount).Select(e => DisplayFields.GetExportString(sample, f, e))))).ToArray();

            // Empty entries are elements that have no value in the recording, written as nothing
            // between two commas.
            Assert.Equal(new[]
            {
                "1,2021-06-01 10:00:00,30.5,29,,,40,41,39,38,42",
                "2,2021-06-01 10:01:00,30.7,29.2,,,40,40,39,38,41",
                "3,2021-06-01 10:02:00,31,29.5,,,41,40,40,39,43"
            }, lines);
        }

        [Fact]
        public void ChartRangesSkipMissingValues()
        {
            var dataSet = ReadDataSet(DisplayFields.DepthField);

            // Sample 3 records no depth.
            Assert.Equal(0.82, dataSet.FieldMin[DisplayFields.DepthField.FieldIndex]);
            // The range covers samples 1 and 2 only, because sample 3 has no depth.
            Assert.Equal(0.84, dataSet.FieldMax[DisplayFields.DepthField.FieldIndex]);
            // Flow was not loaded, so it has no maximum.
            Assert.Null(dataSet.FieldMax[DisplayFields.FlowField.FieldIndex]);
            // Only the last sample of the file is flagged as last.
            Assert.Equal(new[] { false, false, true }, dataSet.SamplesOrderedByFile.Select(s => s.IsLastSampleInFile));
            Assert.Equal(3, dataSet.SampleNumberMax);
        }

        [Fact]
        public void ReadsTheCellSpeedsOfEachSampleForTheColourMaps()
        {
            var dataSet = ReadDataSet(DisplayFields.SpeedColormapField);

            // Beams at 60 degrees elevation, azimuths 0 and 180: x = (v0 - v1) / (2 cos 30),
            // y = v0 + v1. The slowest cell is the first of sample 1 (0.21, -0.19), the fastest
            // the last of sample 3 (0.24, -0.16).
            Assert.Equal(Math.Sqrt(0.4 * 0.4 / 3 + 0.02 * 0.02), dataSet.SpeedMin.Value, 6);
            // For the last cell of sample 3, x = (0.24 + 0.16) / (2 cos 30) = 0.4 / √3 and y =
            // 0.24 - 0.16 = 0.08.
            Assert.Equal(Math.Sqrt(0.4 * 0.4 / 3 + 0.08 * 0.08), dataSet.SpeedMax.Value, 6);
            // SNR was not loaded, so it has no maximum.
            Assert.Null(dataSet.SnrMax);
            Assert.Equal(2.3, dataSet.MaxDepthRange);
        }

        [Fact]
        public void StatisticsRangeNeedsAFirstSampleBeforeTheLast()
        {
            var model = new StatisticsInputEditorModel(null) { IsSelectedSamplesChecked = true };
            model.MinSampleNumber.Value = 5;
            model.MaxSampleNumber.Value = 5;
            // A first sample equal to the last one is rejected, and only a first sample lower than
            // the last is valid.
            Assert.False(model.CheckIsSamplesSelectedValid());

            model.MaxSampleNumber.Value = 6;
            Assert.True(model.CheckIsSamplesSelectedValid());
        }

        [Fact]
        public void RecalculatingFlowKeepsTheSettingsInTheWorkspaceAndRevertingRemovesThem()
        {
            string path = Path.Combine(_folder, "SITE0001.sl");
            File.Copy(RecordedFile, path);

            var model = new RecalculateFlowDialogModel(null, path) { UseSiteMemory = false };
            // Until a recalculation is done, there is no workspace file beside the recording.
            Assert.True(model.UseSiteMemory == false && !model.HasWorkspaceFile);
            model.RecalculateWithNewSettings();
            // The setting is read back from the workspace file through a new RecordedFileInfo, not
            // from the model.
            Assert.False(new RecordedFileInfo(path).WorkspaceFile.UseSiteMemory);

            model.RevertToOriginal();
            // Reverting deletes the workspace file that the recalculation wrote.
            Assert.False(File.Exists(GlobalUtilities.GetWorkspaceFilePath(path)));
        }
    }
}
