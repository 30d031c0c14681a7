/*
 * Tests that the channel check dialog's model, when it restores the original configuration, cuts a
 * trailing "_CC" from the device configuration's file name and leaves other names alone. Each test
 * gets its own temporary folder with an Instrument.ini and an empty Recorder folder, and points
 * TALRAREL_INSTRUMENT_FOLDER at it. Dispose closes any connection, restores the variable's
 * previous value and deletes the folder. Connect must run before the channel check model is built,
 * because it creates the connection that the model reads through the main window's application
 * context.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Ioc;
using Talrarel.Globals;
using Talrarel.UI;
using Talrarel.UI.Dialogs.ChannelCheckDisplay;
using Xunit;

namespace Talrarel.Tests
{
    /// <summary>
    /// The channel check dialog's model on the instrument's stand-in.
    /// </summary>
    [Collection("Instrument")]
    public class ChannelCheckTests : IDisposable
    {
        /// <summary>
        /// ConnectionTests sets the same variable, and the shared collection keeps the two classes
        /// from changing it at the same time.
        /// </summary>
        private const string FolderVariable = "TALRAREL_INSTRUMENT_FOLDER";

        private readonly string _folder;
        private readonly string _previousFolder;
        private Connection _connection;

        /// <summary>
        /// Running ConnectionTests' static constructor registers its AssemblyResolve handler, even
        /// when this class runs on its own.
        /// </summary>
        static ChannelCheckTests()
        {
            // The connection's code names the WPF message box; ConnectionTests supplies it.
            RuntimeHelpers.RunClassConstructor(typeof(ConnectionTests).TypeHandle);
        }

        public ChannelCheckTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every test instance gets a
            // folder of its own.
            _folder = Path.Combine(Path.GetTempPath(), "ChannelCheckTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_folder, "Instrument", "Recorder"));
            File.WriteAllText(Path.Combine(_folder, "Instrument", "Instrument.ini"), "FirmwareVersion = 3116\n");
            // This is null when the variable was unset, and setting null in Dispose removes the
            // variable again.
            _previousFolder = Environment.GetEnvironmentVariable(FolderVariable);
            Environment.SetEnvironmentVariable(FolderVariable, Path.Combine(_folder, "Instrument"));
        }

        public void Dispose()
        {
            // This is still null when the test never called Connect.
            if (_connection != null)
            {
                _connection.Dispose();
            }
            Environment.SetEnvironmentVariable(FolderVariable, _previousFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RestoringAfterAChannelCheckCutsOnlyATrailingCcFromTheFileName()
        {
            var channelCheck = new ChannelCheckDisplayModel(Connect());

            // Each pair is the name set and the name expected. "SUCCESS1" holds "CC" but not at
            // its end, so it stays as it is, while "Site_CC" becomes "Site".
            foreach (var names in new[] { Tuple.Create("SUCCESS1", "SUCCESS1"), Tuple.Create("Site_CC", "Site") })
            {
                _connection.DeviceInfo.DeviceConfiguration.FileName = names.Item1;
                channelCheck.RestoreOriginalConfiguration();
                Assert.Equal(names.Item2, _connection.DeviceInfo.DeviceConfiguration.FileName);
            }
            channelCheck.Dispose();
        }

        /// <summary>
        /// The main window's model with the stand-in connected. AppContextModel.Connect reads the
        /// application settings, whose colours need WPF, so the connection is handed to the
        /// context the way Connect hands it.
        /// </summary>
        private MainWindowModel Connect()
        {
            // CurrentDispatcher creates a dispatcher for the test thread if the thread has none,
            // and it is set before the model is resolved.
            GlobalConstants.Dispatcher = Dispatcher.CurrentDispatcher;
            var mainWindow = new Resolver().Resolve<MainWindowModel>();
            var connectionInfo = new ConnectionInfo { ComportNumber = 3, BaudRate = 9600, SerialNumber = "SL0001" };
            // The connection is kept in the field so that Dispose closes it.
            _connection = new Connection(Path.Combine(_folder, "Downloaded"), connectionInfo, 115200, false, false);
            typeof(AppContextModel).GetProperty("Connection").SetValue(mainWindow.AppContext, _connection, null);
            return mainWindow;
        }
    }
}
