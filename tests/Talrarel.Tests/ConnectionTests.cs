/*
 * Tests the Connection against an instrument whose whole state is a folder: Instrument.ini holds
 * its settings and readings, and Recorder holds its recorded .sl files. Each test writes those
 * files first and then connects, because the connection reads the instrument while it is
 * constructed. Changes made through the connection show in DeviceInfo only after
 * RefreshDeviceInfoSnapshot or a new Connect. The constructor makes a fresh temporary folder and
 * points TALRAREL_INSTRUMENT_FOLDER at its Instrument subfolder, and Dispose undoes both. The
 * static constructor hooks assembly resolution so that a request for PresentationFramework that
 * fails to load is answered with a generated assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Structures;
using Xunit;

namespace Talrarel.Tests
{
    /// <summary>
    /// The instrument's stand-in lives in the folder named by an environment variable, so the tests
    /// that connect to it run one at a time.
    /// </summary>
    [CollectionDefinition("Instrument", DisableParallelization = true)]
    public class InstrumentCollection
    {
    }

    [Collection("Instrument")]
    public class ConnectionTests : IDisposable
    {
        private const string FolderVariable = "TALRAREL_INSTRUMENT_FOLDER";

        /// <summary>
        /// This holds the generated assembly so it is built only once. Every later request then
        /// gets the same types, rather than a second, unrelated set with the same names.
        /// </summary>
        private static Assembly _presentationFramework;

        private readonly string _folder;
        private readonly string _instrumentFolder;
        private readonly string _downloadFolder;
        private readonly string _previousFolder;
        private Connection _connection;

        static ConnectionTests()
        {
            // A static constructor runs once per app domain, so the handler is added only once
            // however many test instances are made.
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePresentationFramework;
        }

        public ConnectionTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "ConnectionTests_" + Guid.NewGuid().ToString("N"));
            _instrumentFolder = Path.Combine(_folder, "Instrument");
            _downloadFolder = Path.Combine(_folder, "Downloaded");
            // The Recorder folder starts empty, so the instrument has no recorded files unless a
            // test writes some.
            Directory.CreateDirectory(Path.Combine(_instrumentFolder, "Recorder"));
            _previousFolder = Environment.GetEnvironmentVariable(FolderVariable);
            Environment.SetEnvironmentVariable(FolderVariable, _instrumentFolder);
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
            }
            Environment.SetEnvironmentVariable(FolderVariable, _previousFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConnectReadsSerialNumberFirmwareAndFreeSpace()
        {
            File.WriteAllText(Path.Combine(_instrumentFolder, "Instrument.ini"),
                "SerialNumber = SL0042\nFirmwareVersion = 3116\nRecorderCapacityBytes = 104857600\n");
            // A 10 MiB recording on a recorder of 100 MiB capacity: (104857600 - 10485760) /
            // 1048576 = 90 MB free, which is 90 of 100 MB, so 90 percent.
            File.WriteAllBytes(Path.Combine(_instrumentFolder, "Recorder", "SL0042_1.sl"), new byte[10485760]);

            Connection connection = Connect("SL0042");

            Assert.Equal("SL0042", connection.DeviceInfo.DeviceConfiguration.SerialNumber);
            // The firmware version 3116 read from the ini is reported as "3.116".
            Assert.Equal("3.116", connection.DeviceInfo.DeviceConfiguration.FirmwareVersion);
            Assert.Equal(90, connection.DeviceInfo.FreeMemoryMegabytes, 6);
            Assert.Equal(90, connection.DeviceInfo.FreeMemoryPercent, 6);
            // The download folder is empty, so the one recorded file counts as new.
            Assert.Equal("SL0042_1.sl", connection.DeviceInfo.NewFiles.Single().Name);
            Assert.False(connection.DeviceInfo.IsRunning);
        }

        [Fact]
        public void SettingSavedToDeviceReadsBackAfterReconnect()
        {
            Connection connection = Connect();
            connection.DeviceInfo.DeviceConfiguration.SiteName = "Mill Creek";
            ChannelShapeConfiguration shape = connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration;
            shape.ChannelType = ChannelType.IrregularPipe;
            // The third argument of each point is its Z2. The assertion after the reconnect checks
            // that all three values come back.
            shape.ChannelCustomShape = new[] { new PositionYzz2(0, 1, 0.2), new PositionYzz2(1, 0, 1.5), new PositionYzz2(2, 1, 0.3) };
            // This writes the edited configuration to the instrument. The new connection below
            // reads it back from there.
            connection.UpdateDeviceConfiguration();

            connection = Connect();
            Assert.Equal("Mill Creek", connection.DeviceInfo.DeviceConfiguration.SiteName);
            // An irregular pipe's second Z values are kept in the slots after the first hundred.
            Assert.Equal(new[] { 0.2, 1.5, 0.3 }, connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Select(p => p.Z2));

            // The clone changes only the sample interval. After the replace, the live
            // configuration must equal the clone in every value, not just the interval.
            DeviceConfiguration imported = connection.DeviceInfo.DeviceConfiguration.Clone();
            imported.SampleInterval = 600;
            connection.ReplaceDeviceConfiguration(imported);

            Assert.Equal(600, connection.DeviceInfo.DeviceConfiguration.SampleInterval);
            Assert.True(imported.IsEqual(connection.DeviceInfo.DeviceConfiguration));
        }

        [Fact]
        public void StartRunsUntilStopped()
        {
            Connection connection = Connect();

            Assert.True(connection.StartDaq(StatusHandler()));
            // DeviceInfo is a snapshot, so IsRunning changes only after a refresh.
            connection.RefreshDeviceInfoSnapshot();
            Assert.True(connection.DeviceInfo.IsRunning);

            connection.StopDaq();
            connection.RefreshDeviceInfoSnapshot();
            Assert.False(connection.DeviceInfo.IsRunning);
        }

        [Fact]
        public void DownloadCopiesNewFilesAndResumesAPartialOne()
        {
            // The bytes i * 7 and i * 13 wrap at 256, so the two files differ from each other and
            // any byte out of place fails the comparison.
            byte[] first = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();
            byte[] second = Enumerable.Range(0, 30000).Select(i => (byte)(i * 13)).ToArray();
            File.WriteAllBytes(Path.Combine(_instrumentFolder, "Recorder", "SL0001_1.sl"), first);
            File.WriteAllBytes(Path.Combine(_instrumentFolder, "Recorder", "SL0001_2.sl"), second);
            // This is where the download writes SL0001_2.sl locally. Its folder is created so that
            // a partial copy can be placed there beforehand.
            string secondLocal = GlobalUtilities.GetDownloadFileLocation(_downloadFolder, "SL0001_2.sl");
            Directory.CreateDirectory(Path.GetDirectoryName(secondLocal));
            // The second file's own bytes are not all zero after its first one. So if the download
            // re-copied these 10000 bytes, the comparison below would fail, which shows that it
            // resumed.
            byte[] partial = new byte[10000];
            File.WriteAllBytes(secondLocal, partial);

            Connection connection = Connect();
            // The 10000 bytes already on disk are found when connecting, before any download
            // starts.
            Assert.Equal(10000, connection.DeviceInfo.NewFiles.Single(f => f.Name == "SL0001_2.sl").BytesAlreadyDownloaded);
            foreach (DeviceFileInfo file in connection.DeviceInfo.NewFiles)
            {
                Assert.True(connection.DownloadFile(file, StatusHandler()));
            }

            Assert.Equal(first, File.ReadAllBytes(GlobalUtilities.GetDownloadFileLocation(_downloadFolder, "SL0001_1.sl")));
            // The result is the 10000 zeros kept as they were, followed by the instrument's file
            // from byte 10000 on.
            Assert.Equal(partial.Concat(second.Skip(10000)), File.ReadAllBytes(secondLocal));
            connection.RefreshDeviceInfoSnapshot();
            // Once every file is downloaded, none count as new.
            Assert.Empty(connection.DeviceInfo.NewFiles);
        }

        [Fact]
        public void ClockSetIsReadBackWithItsOffset()
        {
            Connection connection = Connect();
            DateTime set = DateTime.Now.AddHours(1);

            Assert.True(connection.SetIqTime(set));
            DateTime read;
            Assert.True(connection.GetIqTime(out read));

            // The clock read back is between 0 and 5 seconds after the time that was set.
            Assert.InRange((read - set).TotalSeconds, 0, 5);
            // TimeDifferenceUs is in microseconds, so dividing by 1e6 gives seconds. An hour ahead
            // is 3600 s, checked to within 5 s.
            Assert.InRange(connection.RealTimeSession.ycp.ReadSystemInfo().TimeDifferenceUs / 1e6, 3595, 3605);
        }

        [Fact]
        public void SiteMemoryResetAndPressureCalibratedInAir()
        {
            // The instrument starts with 250 of positive site volume and an air pressure reading
            // of 10.2.
            File.WriteAllText(Path.Combine(_instrumentFolder, "Instrument.ini"), "VolumePositive = 250\nWaterDepth = 0\nAirPressure = 10.2\n");
            Connection connection = Connect();
            Assert.Equal(250, SiteVolume(connection));
            Assert.Equal(10.2, connection.GetSensorParameters().Pressure, 4);

            // Resetting the site memory brings VolumePositive back to 0, as checked below.
            Assert.True(connection.InitializeSiteMemory());
            string response;
            // Calibrating in air returns a non-empty response and brings the pressure reading to
            // 0.
            Assert.True(connection.AdjustPressureInAir(connection.DeviceInfo.DeviceConfiguration.InstrumentVersion, out response));

            Assert.Equal(0, SiteVolume(connection));
            Assert.NotEmpty(response);
            Assert.Equal(0, connection.GetSensorParameters().Pressure, 4);
        }

        [Fact]
        public void FormatLeavesNoFiles()
        {
            File.WriteAllBytes(Path.Combine(_instrumentFolder, "Recorder", "SL0001_1.sl"), new byte[1000]);
            Connection connection = Connect();
            Assert.Single(connection.DeviceInfo.NewFiles);

            Assert.True(connection.FormatMemory(StatusHandler()));
            connection.RefreshDeviceInfoSnapshot();

            Assert.Empty(connection.DeviceInfo.NewFiles);
            // A formatted recorder is entirely free.
            Assert.Equal(100, connection.DeviceInfo.FreeMemoryPercent);
        }

        [Fact]
        public void IniSavedAndLoadedBackAfterFactoryReset()
        {
            string iniPath = Path.Combine(_folder, "SL0001.ini");
            Connection connection = Connect();
            connection.DeviceInfo.DeviceConfiguration.SiteName = "Mill Creek";
            connection.UpdateDeviceConfiguration();
            // The refresh reads back the saved site name before the ini file is written.
            connection.RefreshDeviceInfoSnapshot();
            Assert.True(connection.SaveIqConfigurationFile(iniPath, StatusHandler()));

            Assert.True(connection.ResetSystem());
            Assert.True(connection.ResetToFactoryDefaults());
            connection.RefreshDeviceInfoSnapshot();
            // After the factory reset, the site name is the default "Site 1", so reading back
            // "Mill Creek" later can only come from the ini file.
            Assert.Equal("Site 1", connection.DeviceInfo.DeviceConfiguration.SiteName);

            Assert.True(connection.LoadIqConfigurationFile(iniPath, StatusHandler()));
            connection.RefreshDeviceInfoSnapshot();
            Assert.Equal("Mill Creek", connection.DeviceInfo.DeviceConfiguration.SiteName);
        }

        [Fact]
        public void FirmwareUpgradeChangesTheVersion()
        {
            string firmwarePath = Path.Combine(_folder, "SL_3130.yfz");
            // The file's text names InstrumentVersion 3130, which the connection reports as
            // "3.130" after the upgrade.
            File.WriteAllText(firmwarePath, "SL firmware InstrumentVersion=3130 " + new string('x', 3000));
            Connection connection = Connect();

            Assert.True(connection.UpgradeFirmware(firmwarePath, StatusHandler()));
            connection.RefreshDeviceInfoSnapshot();

            Assert.Equal("3.130", connection.DeviceInfo.DeviceConfiguration.FirmwareVersion);
        }

        [Fact]
        public void SensorsAndRealTimeResultsOfARun()
        {
            File.WriteAllText(Path.Combine(_instrumentFolder, "Instrument.ini"), "WaterTemperature = 12.5\nBatteryVoltage = 11.8\nMeanVelocity = 0.42\n");
            Connection connection = Connect();
            Globals.Structures.Sensors sensors = connection.GetSensorParameters();
            Assert.Equal(12.5, sensors.Temperature, 4);
            Assert.Equal(11.8, sensors.BatteryVoltage, 4);

            Assert.True(connection.StartDaq(StatusHandler()));
            // This sets the clock forward by three sample intervals plus one second after the run
            // starts. For a 60 s interval that is 181 s, which is time for exactly three samples.
            Assert.True(connection.SetIqTime(DateTime.Now.AddSeconds(3 * connection.DeviceInfo.DeviceConfiguration.SampleInterval + 1)));
            Globals.Structures.RealTimeData results = connection.GetRealTimeResults();

            Assert.Equal(3, results.SampleNumber);
            Assert.Equal(12.5, results.Temperature, 4);
            Assert.Equal(0.42, results.MeanVelocity, 4);
            Assert.True(results.Flow > 0);
            // There is one velocity cell for each side-looking cell in the channel shape
            // configuration.
            Assert.Equal(connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells, results.VelocityCellNumber.Length);
        }

        [Fact]
        public void FlowDisplayOutputsSetAndDisplayProgrammed()
        {
            string firmwarePath = Path.Combine(_folder, "FlowDisplay.bin");
            // The bytes run 0 to 255 and then repeat, 5000 in all.
            File.WriteAllBytes(firmwarePath, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            Connection connection = Connect();

            // Passing 1 drives the analog output to its maximum, which the instrument records as
            // "AnalogOutputTest = Max" in its ini file.
            Assert.True(connection.SetAoValues(1));
            Assert.Contains("AnalogOutputTest = Max", File.ReadAllText(Path.Combine(_instrumentFolder, "Instrument.ini")));

            Assert.Contains((ushort)3, FlowDisplayUpgrade.GetAvailablePorts());
            Assert.True(FlowDisplayUpgrade.UpgradeFirmware(3, firmwarePath, StatusHandler()));
        }

        [Fact]
        public void ConnectToAPortWithoutInstrumentFails()
        {
            // The instrument is not found on port 7, so constructing the connection throws.
            Assert.Throws<NonfatalApplicationException>(() => Connect("SL0001", 7));
        }

        private Connection Connect(string serialNumber = "SL0001", ushort comPortNumber = 3)
        {
            if (_connection != null)
            {
                _connection.Dispose();
            }
            // The field is cleared before the new connection is built. If the constructor throws,
            // Dispose then does not dispose the old connection a second time.
            _connection = null;
            var connectionInfo = new ConnectionInfo { ComportNumber = comPortNumber, BaudRate = 9600, SerialNumber = serialNumber };
            _connection = new Connection(_downloadFolder, connectionInfo, 115200, false, false);
            return _connection;
        }

        private static double SiteVolume(Connection connection)
        {
            // IqState is read as a raw value and decoded for the instrument's version to get its
            // positive volume.
            Components3.YtsFixedValue iqState = connection.RealTimeSession.ycp.GetVarValue("IqState", null, 3000);
            return new Taltevan.C3.IqState(iqState, connection.DeviceInfo.DeviceConfiguration.InstrumentVersion).VolumePositive;
        }

        private static OperationStatusHandler StatusHandler()
        {
            // The handler returns false for every report.
            return new OperationStatusHandler((handler, reportType) => false);
        }

        /// <summary>
        /// Stands in for the WPF assembly, which Mono lacks, so that the connection's code that
        /// would show a message box runs; the message box shows nothing.
        /// </summary>
        private static Assembly ResolvePresentationFramework(object sender, ResolveEventArgs args)
        {
            // The comma after the name matches only this exact assembly, not others whose names
            // begin the same way. Returning null leaves every other failed load to fail as usual.
            if (!args.Name.StartsWith("PresentationFramework,", StringComparison.Ordinal))
            {
                return null;
            }
            if (_presentationFramework != null)
            {
                return _presentationFramework;
            }
            // The assembly is run-only and exists only in memory.
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            ModuleBuilder module = assembly.DefineDynamicModule("PresentationFramework");
            // The enum has int as its underlying type and the single value None = 0.
            EnumBuilder result = module.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int));
            result.DefineLiteral("None", 0);
            Type resultType = result.CreateType();
            // A type that is both abstract and sealed is a static class, as in C#.
            TypeBuilder messageBox = module.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            // Only Show(string) is defined. Its body pushes 0 and returns it, so every call
            // answers None.
            ILGenerator show = messageBox.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, resultType, new[] { typeof(string) }).GetILGenerator();
            show.Emit(OpCodes.Ldc_I4_0);
            show.Emit(OpCodes.Ret);
            // CreateType finishes the type, so it exists when the assembly is handed back.
            messageBox.CreateType();
            return _presentationFramework = assembly;
        }
    }
}
