/*
 * Tests of the business logic run against a small recorded SL3000 file that sits beside the test
 * binaries. xUnit creates a new instance of the class for each test, so the constructor gives
 * every test its own temporary folder and Dispose deletes it. Several tests edit the recording's
 * text to build variants, such as a file without its iqState structure or one whose subsamples are
 * shifted to later samples, and write them into that folder. The MATLAB export test reads its
 * output back as raw bytes through ReadDoubles, which relies on the element layout written by
 * MLArray and MatElementWriter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Talrarel.BusinessLogic.Devices;
using Talrarel.BusinessLogic.Export;
using Talrarel.BusinessLogic.FileStorage;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Persistence;
using Talrarel.Globals.Structures;
using Xunit;
using static Talrarel.BusinessLogic.Devices.DeviceConfigurationHelper;

namespace Talrarel.Tests
{
    /// <summary>
    /// Implements IDisposable so that xUnit calls Dispose after each test and the folder made in
    /// the constructor is removed.
    /// </summary>
    public class BusinessLogicTests : IDisposable
    {
        /// <summary>
        /// The small SL3000 recording: three flow samples, each with one profile subsample.
        /// </summary>
        private static readonly string RecordedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Files", "SL3000-3Samples.sl");

        /// <summary>
        /// A fresh GUID for each instance keeps each test's files apart from those of other tests
        /// and of earlier runs.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "BusinessLogicTests-" + Guid.NewGuid().ToString("N"));

        public BusinessLogicTests()
        {
            // Made before any test body runs; copies, edited recordings, caches and exports all go
            // here.
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so copies, FilesCache.dat, settings files and .mat output written by the
            // test all go with it.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Copies the recording into the test folder under the given name, so a test can write
        /// files derived from its path without touching the shared recording.
        /// </summary>
        private string CopyOfRecordedFile(string name)
        {
            string path = Path.Combine(_folder, name);
            File.Copy(RecordedFile, path);
            return path;
        }

        /// <summary>
        /// The recording with its first two profile subsamples moved to samples 2 and 3 and the
        /// third left out: sample 1 has no profile, and there are fewer subsamples than samples.
        /// </summary>
        private string RecordingWithoutProfileOfFirstSample()
        {
            // The edits work on the text form, where the subsample table starts with a "table
            // FlowSubData" line and each subsample with a "sample" line.
            string text = File.ReadAllText(RecordedFile);
            int table = text.IndexOf("table FlowSubData\n", StringComparison.Ordinal);
            int thirdSample = table;
            // Each search starts one character past the last match so that the same match is not
            // found again. After three rounds thirdSample points at the newline before the third
            // subsample's "sample" line.
            for (int i = 0; i < 3; i++)
            {
                thirdSample = text.IndexOf("\nsample\n", thirdSample + 1, StringComparison.Ordinal);
            }
            // The kept text runs from the table header through that newline (the +1), so it holds
            // the first two subsamples; both forms of sample number in them are raised by one.
            string subsamples = text.Substring(table, thirdSample + 1 - table)
                .Replace("SampleNumber = 2", "SampleNumber = 3").Replace("SampleNumber u32 = 1", "SampleNumber u32 = 2");
            string path = Path.Combine(_folder, "SITE0002.sl");
            // The original text before the table, the edited subsamples and a closing "endtable"
            // line; everything from the third subsample on is dropped.
            File.WriteAllText(path, text.Substring(0, table) + subsamples + "endtable\n");
            return path;
        }

        [Fact]
        public void RecordedFileInfo_ReadsConfigurationFromDataFile()
        {
            DeviceConfiguration configuration = new RecordedFileInfo(RecordedFile).DeviceConfiguration;

            // The expected values are those stored in the recording under Data/Files.
            Assert.Equal(IqType.SL3000, configuration.IqType);
            Assert.Equal("SL1234", configuration.SerialNumber);
            Assert.Equal("3.116", configuration.FirmwareVersion);
            Assert.Equal("Test Creek", configuration.SiteName);
            Assert.Equal(60, configuration.SampleInterval);
            Assert.Equal(new DateTime(2021, 6, 1, 10, 0, 0), configuration.DeployStartingDateTime);
            Assert.Equal(4, configuration.ChannelShapeConfiguration.ChannelCustomShape.Length);
            Assert.Equal(2.5, configuration.ChannelShapeConfiguration.SideLookingCellEnd);
            Assert.Equal(0.15, configuration.BeamInfo[1].SnrScale);
            Assert.Equal(1250.5, configuration.IqState.VolumeTotal);

            // A file without the site memory (iqState) still has its settings read.
            string text = File.ReadAllText(RecordedFile);
            // The structure spans from its header line to the first "endstructure" line after it,
            // and adding that line's length takes the closing line out as well.
            int iqState = text.IndexOf("structure iqState\n", StringComparison.Ordinal);
            int end = text.IndexOf("endstructure\n", iqState, StringComparison.Ordinal) + "endstructure\n".Length;
            string withoutIqState = Path.Combine(_folder, "SITE0003.sl");
            // Written under a new name, so RecordedFile itself stays whole for the other tests.
            File.WriteAllText(withoutIqState, text.Remove(iqState, end - iqState));
            configuration = new RecordedFileInfo(withoutIqState).DeviceConfiguration;
            Assert.Equal("Test Creek", configuration.SiteName);
            Assert.Equal(4, configuration.ChannelShapeConfiguration.ChannelCustomShape.Length);
            // Without the structure, IqState is null and not an object holding zero values.
            Assert.Null(configuration.IqState);
        }

        [Fact]
        public void FilesDatabase_ScansSiteFoldersAndKeepsSelectedFiles()
        {
            // The copy sits in a subfolder, so the scan must descend into site folders; its path
            // is then reported relative to the root.
            string siteFile = Path.Combine(_folder, "Creek", "SITE0001.sl");
            Directory.CreateDirectory(Path.GetDirectoryName(siteFile));
            File.Copy(RecordedFile, siteFile);

            // The second argument is the cancel check; answering false lets the scan run to the
            // end.
            var database = new FilesDatabase(_folder, () => false);

            Assert.True(database.IsReady);
            Assert.Equal(Path.Combine("Creek", "SITE0001.sl"), database.Files.Single().RelativePath);
            Assert.Equal(IqType.SL3000, database.Files[0].IqType);
            Assert.Equal(new[] { "Test Creek" }, database.SiteNames);
            Assert.Equal(new[] { "SL1234" }, database.SerialNumbers);
            Assert.True(File.Exists(Path.Combine(_folder, "FilesCache.dat")));
            // A check that answers true makes the constructor throw TaskCanceledException and not
            // return a partial database.
            Assert.Throws<TaskCanceledException>(() => new FilesDatabase(_folder, () => true));

            // A file gone from its folder is dropped from the cache on the next scan.
            File.Delete(siteFile);
            // A new scan after the deletion no longer lists the file, though the cache written
            // above still named it.
            Assert.Empty(new FilesDatabase(_folder, () => false).Files);

            // The selected-files cache lives at a global path shared with the application; an
            // existing copy is moved aside so that the test starts empty, and the finally block
            // puts it back.
            string cachePath = GlobalConstants.MainApplicationSelectedFilesCache;
            string savedCache = Path.Combine(_folder, "SelectedFilesCache.saved");
            // Makes sure the cache's folder exists before any move or write into it.
            GlobalUtilities.CreateFolderForFileIfNeeded(cachePath);
            if (File.Exists(cachePath))
            {
                File.Move(cachePath, savedCache);
            }
            try
            {
                // This instance is discarded; the parameterless constructor below must read the
                // selection back from the cache, which shows that the selection was saved there.
                new FilesDatabase(new[] { RecordedFile });
                var selectedFiles = new FilesDatabase();
                Assert.Equal(RecordedFile, selectedFiles.Files.Single().RelativePath);
                // The expected name differs from the recording's own file name, so it does not
                // come from the path.
                Assert.Equal("SITE0001", selectedFiles.IqStandardSettingsFileNames.Single());

                // Removal answers true and empties both this instance and a freshly loaded one, so
                // the removal is saved to the cache as well.
                Assert.True(selectedFiles.RemoveFileFromSelectedFilesDictionary(RecordedFile));
                Assert.Empty(selectedFiles.Files);
                Assert.Empty(new FilesDatabase().Files);
            }
            finally
            {
                // Removes the cache this test wrote, then restores the saved one if there was one.
                File.Delete(cachePath);
                if (File.Exists(savedCache))
                {
                    File.Move(savedCache, cachePath);
                }
            }
        }

        [Fact]
        public void DeviceConfiguration_SavesToAndLoadsFromSystemConfigFile()
        {
            DeviceConfiguration configuration = new RecordedFileInfo(RecordedFile).DeviceConfiguration;
            string path = Path.Combine(_folder, "site.taltevan_system_config");

            configuration.SaveToFile(path);
            var loaded = new DeviceConfiguration(path);

            // A saved file starts with its IqType line; the rejected file below has that line too,
            // but not first.
            Assert.StartsWith("IqType=SL3000", File.ReadAllText(path));
            Assert.True(loaded.IsEqual(configuration));
            Assert.Equal("Test Creek", loaded.SiteName);
            Assert.Equal(new DateTime(2021, 6, 1, 10, 0, 0), loaded.DeployStartingDateTime);
            Assert.Equal(0.15, loaded.BeamInfo[1].SnrScale);
            Assert.True(loaded.IsIndexingEnabled);

            // Changing the clone's SiteName makes it unequal to the original, so the clone does
            // not share that value and IsEqual compares it.
            DeviceConfiguration clone = loaded.Clone();
            Assert.True(clone.IsEqual(loaded));
            clone.SiteName = "Other Creek";
            Assert.False(clone.IsEqual(loaded));

            string notSettings = Path.Combine(_folder, "notes.taltevan_system_config");
            File.WriteAllText(notSettings, "Site notes, not a settings file\nIqType=SL3000\n");
            Assert.Throws<PersistenceException>(() => new DeviceConfiguration(notSettings));
        }

        [Fact]
        public void RecordedFileInfo_AppliesWorkspaceFile()
        {
            // GetWorkspaceFilePath derives the workspace file's path from the data file's path, so
            // working on a copy ties the saved workspace to this test's copy alone.
            string path = CopyOfRecordedFile("SITE0001.sl");
            var workspace = new WorkspaceFile(new RecordedFileInfo(path).DeviceConfiguration, false);
            workspace.WaterSalinity = 12.5;
            workspace.FlowSettingsConfiguration.UseReverseFlow = true;
            workspace.SaveToFile(GlobalUtilities.GetWorkspaceFilePath(path));

            // Read after the workspace was saved, so its salinity and reverse-flow setting appear
            // in the configuration.
            var recordedFileInfo = new RecordedFileInfo(path);

            Assert.False(recordedFileInfo.WorkspaceFile.UseSiteMemory);
            Assert.Equal(12.5, recordedFileInfo.DeviceConfiguration.WaterSalinity);
            Assert.True(recordedFileInfo.DeviceConfiguration.FlowSettingsConfiguration.UseReverseFlow);
            // Data opened for display and export carry the workspace settings too.
            DeviceConfiguration displayed = new DeviceFileData(path, new CancellationTokenSource()).DeviceConfiguration;
            Assert.Equal(12.5, displayed.WaterSalinity);
            Assert.True(displayed.FlowSettingsConfiguration.UseReverseFlow);
        }

        [Fact]
        public void DeviceConfigurationHelper_ChecksChannelShape()
        {
            DeviceConfiguration configuration = new RecordedFileInfo(RecordedFile).DeviceConfiguration;
            ChannelShapeConfiguration shape = configuration.ChannelShapeConfiguration;
            // The cell begin and end that the velocity-cell checks below compare against.
            shape.SideLookingCellBegin = 0.3;
            shape.SideLookingCellEnd = 0.9;
            double y;

            // The recorded irregular channel with the instrument 1.5 m across, 0.2 m up.
            Assert.Null(CheckIrregularChannelSize(configuration));
            // The out value carries the y of the offending point, checked once the points are out
            // of order.
            Assert.Null(CheckIrregularChannelPoints(configuration, out y));
            Assert.True(CheckInstrumentInsideIrregularShapedChannel(configuration));
            Assert.True(AreCellSettingsOk(configuration));
            Assert.True(IsVelocityRangeOk(configuration));
            Assert.True(IsIvcBeginOk(configuration) && IsIvcEndOk(configuration));
            Assert.Null(CheckMultiCellInsideIrregularChannel(configuration));
            Assert.Null(CheckVelocityCellInsideIrregularChannel(configuration));
            configuration.RecalculateSmartPageStatuses();
            // Even with every check passing, the status after recalculation is
            // CommonSettingsNotVerified.
            Assert.Equal(SmartPageStatus.CommonSettingsNotVerified, configuration.SmartPageChannelShapeStatus);

            PositionYzz2[] points = shape.ChannelCustomShape;
            // Each bad shape below is set and checked on its own, and the recorded points are
            // restored at the end.
            shape.ChannelCustomShape = points.Take(2).ToArray();
            Assert.Equal(Lang.DeviceConfiguration_Minimumpoints, CheckIrregularChannelSize(configuration));
            shape.ChannelCustomShape = new[] { points[0], points[1], new PositionYzz2(1200, 0), points[3] };
            Assert.Equal(Lang.DeviceConfiguration_Channeltoowide, CheckIrregularChannelSize(configuration));
            // The third point moved to y 0.4 breaks the ascending order, and y reports that 0.4.
            shape.ChannelCustomShape = new[] { points[0], points[1], new PositionYzz2(0.4, 0), points[3] };
            Assert.Equal(Lang.DeviceConfiguration_YAscendingOrder, CheckIrregularChannelPoints(configuration, out y));
            Assert.Equal(0.4, y);
            shape.ChannelCustomShape = points;

            // Moving the instrument to 2.4 m across puts both the velocity cell and the multi
            // cells outside the channel.
            shape.ChannelInstrumentPosition = new PositionYzz2(2.4, 0.2);
            Assert.Equal(Lang.DeviceConfiguration_VelocityCellOutsideChannel, CheckVelocityCellInsideIrregularChannel(configuration));
            Assert.Equal(Lang.DeviceConfiguration_MultiCellOutsideChannel, CheckMultiCellInsideIrregularChannel(configuration));
            // A negative height puts the instrument outside the channel, and the page status then
            // reports an invalid channel definition.
            shape.ChannelInstrumentPosition = new PositionYzz2(1.5, -0.5);
            Assert.False(CheckInstrumentInsideIrregularShapedChannel(configuration));
            configuration.RecalculateSmartPageStatuses();
            Assert.Equal(SmartPageStatus.ChannelSettingsInvalidChannelDefinition, configuration.SmartPageChannelShapeStatus);
            shape.ChannelInstrumentPosition = new PositionYzz2(1.5, 0.2);

            // Every cell setting is changed one at a time and set back, so only one setting is
            // wrong in each check.
            shape.SideLookingCellBegin = 0.2;
            Assert.Equal(Lang.DeviceConfiguration_VelocityCellOutsideMultiCells, CheckVelocityCellInsideIrregularChannel(configuration));
            shape.SideLookingCellBegin = 0.3;
            shape.SideLookingCellSize = 0.05;
            Assert.False(AreCellSettingsOk(configuration));
            shape.SideLookingCellSize = 0.2;
            // Forty cells overrun both the velocity range and the instrument's range.
            shape.SideLookingNumberOfCells = 40;
            Assert.False(IsVelocityRangeOk(configuration));
            Assert.Equal(Lang.DeviceConfiguration_MultiCellPastInstrumentRange, CheckMultiCellInsideIrregularChannel(configuration));
            shape.SideLookingNumberOfCells = 3;

            // Regular shapes: a trapezoid 3 m wide at the top, 2 m at the bottom, 2 m deep.
            shape.ChannelType = ChannelType.TrapezoidOpen;
            shape.ChannelTopWidth = 3;
            shape.ChannelBottomWidth = 2;
            shape.ChannelDepth = 2;
            Assert.True(CheckInstrumentInsideRegularShapedChannel(configuration));
            Assert.Null(CheckVelocityCellInsideRegularChannel(configuration));
            // A cell end of 7.5 m lies past the instrument's range even inside the trapezoid.
            shape.SideLookingCellEnd = 7.5;
            Assert.Equal(Lang.DeviceConfiguration_VelocityCellPastInstrumentRange, CheckVelocityCellInsideRegularChannel(configuration));
            shape.SideLookingCellEnd = 0.9;
            shape.ChannelInstrumentPosition = new PositionYzz2(0.1, 0.2);
            Assert.False(CheckInstrumentInsideRegularShapedChannel(configuration));
            shape.ChannelInstrumentPosition = new PositionYzz2(2.4, 0.2);
            Assert.Equal(Lang.DeviceConfiguration_MultiCellOutsideChannel, CheckMultiCellsInsideRegularChannel(configuration));
            // With a pipe 1 m across, the instrument left at 2.4 m lies outside it.
            shape.ChannelType = ChannelType.RoundPipe;
            shape.ChannelPipeDiameter = 1;
            Assert.False(CheckInstrumentInsideRegularShapedChannel(configuration));

            shape.ChannelType = ChannelType.Equation;
            shape.AreaEquations = new AreaEquation[0];
            Assert.Equal(Lang.DeviceConfiguration_Noequationsdefined, CheckAreaEquations(configuration));
            // The first equation covers 0 to 1 and the second starts at 1.5, leaving a gap between
            // them.
            shape.AreaEquations = new[] { new AreaEquation(AreaEquationType.Quadratic, 0, 1, 1, 0, 0), new AreaEquation(AreaEquationType.Power, 1.5, 2, 1, 0, 2) };
            Assert.Equal(Lang.DeviceConfiguration_StageEquationsNotConsecutive, CheckAreaEquations(configuration));

            // Theoretical mean velocity is accepted for an open-channel instrument in an irregular
            // channel, but not for an SL3000 without a channel.
            Assert.True(IsMeanVelocityEquationTypeSupported(IqType.OpenChannel, ChannelType.Irregular, MeanVelocityEquationType.Theoretical, false));
            Assert.True(IsMeanVelocityEquationTypeSupported(IqType.SL3000, ChannelType.None, MeanVelocityEquationType.Index, false));
            Assert.False(IsMeanVelocityEquationTypeSupported(IqType.SL3000, ChannelType.None, MeanVelocityEquationType.Theoretical, false));
        }

        [Fact]
        public void BeamCalculations_GiveBeamStartAndEnd()
        {
            var beam = new BeamInfoConfiguration(1, 3000000, 0.1, 0.2, 0.3, 0, 0.5, 10, 0.14, 0, 6);
            Position3D start, end;

            // The expected end runs 10 along z from the start and 10·tan 0.5 along x; looking
            // right moves those 10 onto y instead.
            BeamCalculations.CalculateBeamVector(beam, IqOrientation.DownLooking, out start, out end);
            Assert.Equal(new Position3D(0.1, 0.2, 0.3), start);
            Assert.Equal(0.1 + 10 * Math.Tan(0.5), end.X, 4);
            Assert.Equal(0.2, end.Y, 4);
            Assert.Equal(10.3, end.Z, 4);

            BeamCalculations.CalculateBeamVector(beam, IqOrientation.SideLookingRight, out start, out end);
            Assert.Equal(0.1 + 10 * Math.Tan(0.5), end.X, 4);
            Assert.Equal(10.2, end.Y, 4);
            Assert.Equal(0.3, end.Z, 4);

            // With a given length of 2, the side-looking vector uses sin 0.5 along x and cos 0.5
            // along y.
            BeamCalculations.CalculateSLBeamVector(beam, 2f, out start, out end);
            Assert.Equal(0.1 + 2 * Math.Sin(0.5), end.X, 4);
            Assert.Equal(0.2 + 2 * Math.Cos(0.5), end.Y, 4);
        }

        [Fact]
        public void AreaEquations_CalculateAreaAndConvertConstants()
        {
            var quadratic = new AreaEquation(AreaEquationType.Quadratic, 0, 5, 1, 2, 3);
            var power = new AreaEquation(AreaEquationType.Power, 0, 5, 2, 1, 1.5);

            Assert.Equal(11, quadratic.CalculateArea(2));
            Assert.Equal(8, power.CalculateArea(3), 10);
            Assert.True(double.IsNaN(power.CalculateArea(6)));
            Assert.True(new AreaEquation(quadratic.Serialize()).HasSamePropertiesAs(quadratic));

            IUnitOfMeasurement feet = FrameworkTests.Unit(LengthMeasurementType.Instance, "ft");
            var linear = new AreaEquation(AreaEquationType.Power, 0, 5, 2, 0, 1);
            double displayA = linear.ConvertNativeToDisplayPowerConstantA(feet);
            Assert.Equal(2 / 0.3048, displayA, 10);
            Assert.Equal(2, AreaEquationExtensions.ConvertDisplayToNativePowerConstantA(displayA, 1, feet), 10);
            Assert.True(double.IsNaN(quadratic.ConvertNativeToDisplayPowerConstantA(feet)));
        }

        [Fact]
        public void EstimatedBatteryLife_DependsOnOutputs()
        {
            // 60 s of 0.75 A and 840 s of 0.03 A average 0.078 A; 80 % of 12 V * 100 Ah lasts 960 / (24 * 0.078) days.
            Assert.Equal(960 / (24 * 0.078), EstimatedBatteryLifeInDays.CalculateEstimatedBatteryLifeInDays(60, 900, 12, 100, false, false, RealTimeOutputType.Ycp), 6);
            // Same form as the first case; only the two currents change with the flags and output
            // type: 2 A and 1.5 A here, 0.85 A and 0.11 A below.
            Assert.Equal(960 / (24 * (60 * 2 + 840 * 1.5) / 900.0), EstimatedBatteryLifeInDays.CalculateEstimatedBatteryLifeInDays(60, 900, 12, 100, true, true, RealTimeOutputType.Analog), 6);
            Assert.Equal(960 / (24 * (60 * 0.85 + 840 * 0.11) / 900.0), EstimatedBatteryLifeInDays.CalculateEstimatedBatteryLifeInDays(60, 900, 12, 100, true, false, RealTimeOutputType.Modbus), 6);
        }

        [Fact]
        public void ProfileData_ReadsProfilesAndDerivesVelocities()
        {
            // A source that is never cancelled lets the whole file load.
            var fileData = new DeviceFileData(RecordedFile, new CancellationTokenSource());
            Assert.Equal(new[] { 1, 2, 3 }, fileData.SampleNumber);
            Assert.Equal(2.3, fileData.MaxCellEnd);

            // Index 1 is the second profile (sample 2); only the beam velocity field is loaded, so
            // the signal strength stays null.
            var profile = new ProfileData(fileData, 1, ProfileFields.GetSingleFieldToLoad(ProfileFields.VelocityBeam), false);

            Assert.Equal(2, profile.SampleNumber);
            Assert.Equal(new DateTime(2021, 6, 1, 10, 1, 0), profile.SampleTime);
            Assert.Equal(0.84, profile.Depth);
            Assert.Equal(2.2, profile.CellEnd);
            // Three good cells on each of the first two beams, none on the other two.
            Assert.Equal(new ushort[] { 3, 3, 0, 0 }, profile.GoodCells);
            Assert.Equal(new[] { 0.215, 0.225, 0.235 }, profile.Beams[0].FieldValues[ProfileFields.VelocityBeam.FieldIndex]);
            Assert.Null(profile.Beams[0].FieldValues[ProfileFields.SignalStrength.FieldIndex]);
            // Blanking 0.1 m, half of the 0.2 m cell and half of the 0.2 m pulse.
            Assert.Equal(0.3, profile.Beams[0].GetCellDepth(0), 10);
            Assert.Equal(0.52, profile.Beams[1].GetCellDepth(1), 10);

            // Beams at 60 degrees elevation, looking opposite ways, from a right-looking instrument.
            var derived = new ProfileDerivedData(fileData, 0, ProfileDerivedData.DerivedDataType.VelocityXyz, false);
            // Index 0 is the first profile, whose depth is 0.82 where the second's is 0.84.
            Assert.Equal(0.82, derived.Depth);
            Assert.Equal(-(0.21 + 0.19) / Math.Sqrt(3), derived.Data[0][0].X, 6);
            Assert.Equal(0.21 - 0.19, derived.Data[1][0].X, 6);
            Assert.Equal(0.3, derived.Data[0][0].Y, 10);

            var speed = new ProfileDerivedData(fileData, 0, ProfileDerivedData.DerivedDataType.Speed, false);
            // Speed combines the two components checked above: (0.4/√3)² = 0.16/3 and 0.02² =
            // 0.0004.
            Assert.Equal(Math.Sqrt(0.16 / 3 + 0.0004), speed.Data[0][0].X, 6);
        }

        [Fact]
        public void ProfileExporter_SubtractsNoiseOfTheProfilesOwnSample()
        {
            string path = RecordingWithoutProfileOfFirstSample();
            var fileData = new DeviceFileData(path, new CancellationTokenSource());
            // The index is -1 for sample 1, which has no profile, then 0 and 1 for samples 2 and
            // 3.
            Assert.Equal(new[] { -1, 0, 1 }, fileData.FistSubsampleIndex);
            var exporter = new ProfileExporter();

            // Closed in the finally block even when an assertion fails.
            Assert.True(exporter.OpenExportFile(path));
            try
            {
                // No native profile field is asked for; only the derived type given in each call.
                bool[] noNativeField = ProfileFields.AllProfileFields.Select(f => false).ToArray();
                Assert.True(exporter.GetProfileData(fileData.FistSubsampleIndex[1], fileData, ProfileDerivedData.DerivedDataType.Snr, noNativeField, false, 0, false));

                // Sample 2: amplitude 150, noise 40 on both beams, scales 0.14 and 0.15, offset 1.5 on beam 1.
                Assert.Equal((150 - 40) * 0.14, exporter.Data[0][0].X, 6);
                Assert.Equal((150 - 40) * 0.15 + 1.5, exporter.Data[1][0].X, 6);
                Assert.Equal(3, exporter.GoodCells[0]);

                // Sample 3 now holds the recording's second subsample, so its velocities 0.215 and
                // 0.185 differ from the first profile's 0.21 and 0.19.
                Assert.True(exporter.GetProfileData(fileData.FistSubsampleIndex[2], fileData, ProfileDerivedData.DerivedDataType.VelocityXyz, noNativeField, false, 0, false));
                Assert.Equal(-(0.215 + 0.185) / Math.Sqrt(3), exporter.Data[0][0].X, 6);
            }
            finally
            {
                exporter.CloseExportFile();
            }
        }

        [Fact]
        public void MatlabExporter_WritesFlowAndProfileData()
        {
            string path = RecordingWithoutProfileOfFirstSample();
            // Beam 1 of the first profile lacks its last cell.
            File.WriteAllText(path, File.ReadAllText(path).Replace("  -0.17 0.014 88 130\n", ""));

            // The handler's callback answers false to every report it gets.
            MatlabExporter.Export(path, false, true, new OperationStatusHandler((handler, reportType) => false), false);

            // The output has the recording's path with the extension changed to .mat.
            byte[] mat = File.ReadAllBytes(Path.ChangeExtension(path, "mat"));
            Assert.Equal("MATLAB 5.0 MAT-file", Encoding.ASCII.GetString(mat, 0, 19));
            double[] depth = ReadDoubles(mat, "FlowData_Depth");
            Assert.Equal(new[] { 0.82, 0.84 }, depth.Take(2));
            Assert.True(double.IsNaN(depth[2]));
            // One row for each of the two profiles, three cells each, in mm/s, column by column.
            Assert.Equal(new double[] { 210, 215, 220, 225, 230, 235 }, ReadDoubles(mat, "Profile_0_Vel").Select(v => Math.Round(v, 6)));
            // Two subsamples by four beams, column by column: beams 0 and 1 have 3 good cells in
            // both rows, beams 2 and 3 have none.
            Assert.Equal(new double[] { 3, 3, 3, 3, 0, 0, 0, 0 }, ReadDoubles(mat, "FlowSubData_NumberOfGoodCells"));
            // The cell that beam 1 lacks is NaN there, and beam 0's own values are kept.
            Assert.True(double.IsNaN(ReadDoubles(mat, "Profile_1_Vel")[4]));
            double[] beamZero = ReadDoubles(mat, "Profile_0_Vel"), x1 = ReadDoubles(mat, "Profile_X1_Vel");
            // Indexes 0 and 4 are cells 0 and 2 of the first profile; the same ratio to beam 0 at
            // both shows that X1 there still follows beam 0 where beam 1 is missing.
            Assert.Equal(Math.Round(x1[0] / beamZero[0], 6), Math.Round(x1[4] / beamZero[4], 6));
            // The setup's texts are exported whole, periods included.
            byte[] operatorName = Encoding.Unicode.GetBytes("J. Doe");
            // MLChar writes text as UTF-16 (Encoding.Unicode), so the search looks for those bytes
            // anywhere in the file.
            Assert.Contains(Enumerable.Range(0, mat.Length - operatorName.Length), i => mat.Skip(i).Take(operatorName.Length).SequenceEqual(operatorName));
        }

        /// <summary>
        /// The real part of a named double matrix of a MAT file: after its name, padded to 8
        /// bytes, comes the miDOUBLE element.
        /// </summary>
        private static double[] ReadDoubles(byte[] mat, string name)
        {
            // The name is followed by a zero byte, which is the padding of the name element.
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            int index = Enumerable.Range(0, mat.Length - nameBytes.Length)
                .First(i => mat.Skip(i).Take(nameBytes.Length).SequenceEqual(nameBytes) && mat[i + nameBytes.Length] == 0);
            // Every element starts on an 8-byte boundary after the 128-byte header, so the
            // miDOUBLE tag begins where the name's end rounds up to 8: a 14-byte name at 200 ends
            // at 214, and the tag is at 216.
            int tag = (index + nameBytes.Length + 7) / 8 * 8;
            // 9 is miDOUBLE, the type of the element MLDouble writes after the name.
            Assert.Equal(9, BitConverter.ToInt32(mat, tag));
            // The tag's second word is the byte count, eight bytes per double, and the values
            // start right after the 8-byte tag.
            return Enumerable.Range(0, BitConverter.ToInt32(mat, tag + 4) / 8).Select(i => BitConverter.ToDouble(mat, tag + 8 + 8 * i)).ToArray();
        }
    }
}
