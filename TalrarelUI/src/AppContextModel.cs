///-------------------------------------------------------------------------------------------------
// file:	Models\AppContextModel.cs
//
// summary:	Implements the application context model class
///-------------------------------------------------------------------------------------------------

using System.Windows;
using System.Windows.Threading;

using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.UI
{
    /// <summary>
    /// Holds the application state shared by the views: the active view model, the open file or
    /// device connection and the busy and recorder flags. Each property raises a change
    /// notification only when its value actually changes, so bindings are not refreshed by repeated
    /// assignments.
    /// </summary>
    [Component]
    public class AppContextModel : ModelBase
    {
        #region Declarations

        private IControlModel _activeViewModel;
        private Connection _connection;
        private string _filePath;
        private string[] _fileNames;
        private string _openFileOrConnectionDescription;
        private bool _isServiceModeEnabled;
        private bool _isBusy;
        private bool _isRibbonDisabled;
        private bool _isInitializeSiteMemory;
        private bool _isConnected;
        private bool _isIqBoxHas4To20mA;
        private bool _isRecorderFull;

        #endregion

        #region Constructors

        public AppContextModel()
        {
            // VerifyAccess throws InvalidOperationException when the caller is not on the
            // dispatcher's thread, so this model must be created on the UI thread that its
            // bindings and the busy pumping below rely on.
            GlobalConstants.Dispatcher.VerifyAccess();
            // Starts as true, so the first Connect call passes true into the Connection
            // constructor before any device memory has been read.
            IsRecorderFull = true;
        }

        #endregion

        #region Properties

        public Connection Connection
        {
            get { return _connection; }
            // Only Connect and Disconnect assign this. The field is stored before the description
            // is rebuilt, because ChangeConnectionDescription reads _connection rather than the
            // setter's value.
            private set
            {
                if (_connection == value) { return; }
                _connection = value;

                NotifyPropertyChanged("Connection");
                ChangeConnectionDescription();
                IsConnected = _connection != null;

                // Reset first so that disconnecting, or a connection without device info, leaves
                // the flag false. It becomes true only when the configuration reports both an IQ
                // box and its 4 to 20 option.
                IsIqBoxHas4To20mA = false;
                if (_connection != null && _connection.DeviceInfo != null)
                {
                    IsIqBoxHas4To20mA = _connection.DeviceInfo.DeviceConfiguration.IsIqBoxPresent && _connection.DeviceInfo.DeviceConfiguration.IsIqBoxHas4To20;
                }
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected == value) { return;}
                _isConnected = value;
                NotifyPropertyChanged("IsConnected");
            }
        }

        public bool IsIqBoxHas4To20mA
        {
            get { return _isIqBoxHas4To20mA; }
            set
            {
                if (_isIqBoxHas4To20mA == value) { return; }
                _isIqBoxHas4To20mA = value;
                NotifyPropertyChanged("IsIqBoxHas4To20mA");
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                if (_filePath == value) { return; }
                _filePath = value;
                NotifyPropertyChanged("FilePath");
                // File paths and connections both write the same description text, so whichever
                // was set last is the one shown.
                OpenFileOrConnectionDescription = _filePath;
            }
        }

        public string[] FileNames
        {
            get { return _fileNames; }
            set
            {
                if (_fileNames == value) { return; }
                _fileNames = value;
                NotifyPropertyChanged("FileNames");
            }
        }

        public IControlModel ActiveViewModel
        {
            get { return _activeViewModel; }
            set
            {
                if (_activeViewModel == value) { return; }
                _activeViewModel = value;
                NotifyPropertyChanged("ActiveViewModel");
            }
        }

        public bool IsServiceModeEnabled
        {
            get { return _isServiceModeEnabled; }
            set
            {
                if (_isServiceModeEnabled == value) { return; }
                _isServiceModeEnabled = value;
                NotifyPropertyChanged("IsServiceModeEnabled");
            }
        }

        public string BusyMessage
        {
            get { return _busyMessage; }
            set
            {
                if (_busyMessage == value) { return; }
                _busyMessage = value;
                NotifyPropertyChanged("BusyMessage");
            }
        }
        /// <summary>
        /// Default text shown before any SetBusy call. ClearBusy later replaces it with an empty
        /// string rather than restoring it.
        /// </summary>
        private string _busyMessage = Lang.BusyMessage_Communicating;

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value) { return; }
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
                // Setting busy also disables the ribbon, and clearing it enables the ribbon again.
                IsRibbonDisabled = _isBusy;

                if (_isBusy)
                {
                    // Invoking an empty delegate at Loaded priority lets queued dispatcher work of
                    // higher priority, such as layout and rendering, run first. Doing this twice
                    // around a 100 ms sleep gives the busy indicator a chance to appear before the
                    // caller goes on with long synchronous work on the UI thread.
                    GlobalConstants.Dispatcher.Invoke(DispatcherPriority.Loaded, new NoArgDelegate(() => { }));
                    System.Threading.Thread.Sleep(100);
                    GlobalConstants.Dispatcher.Invoke(DispatcherPriority.Loaded, new NoArgDelegate(() => { }));
                }
            }
        }

        public bool IsRibbonDisabled
        {
            get { return _isRibbonDisabled; }
            set
            {
                if (_isRibbonDisabled == value) { return; }
                _isRibbonDisabled = value;
                NotifyPropertyChanged("IsRibbonDisabled");
            }
        }

        public bool IsRecorderFull
        {
            get { return _isRecorderFull; }
            set
            {
                if (_isRecorderFull == value) { return; }
                _isRecorderFull = value;
                NotifyPropertyChanged("IsRecorderFull");
            }
        }

        /// <summary>
        /// Unlike the other properties, this one raises no change notification, so bindings never
        /// see it change.
        /// </summary>
        public bool IsInitializeSiteMemory
        {
            get { return _isInitializeSiteMemory; }
            set
            {
                if (_isInitializeSiteMemory == value) { return; }
                _isInitializeSiteMemory = value;
            }
        }
        #endregion

        #region Business Methods

        /// <summary>
        /// The message is assigned before IsBusy, so it is already in place when the IsBusy setter
        /// pumps the dispatcher to render.
        /// </summary>
        public void SetBusy(string busyMessage)
        {
            BusyMessage = busyMessage;
            IsBusy = true;
        }

        public void ClearBusy()
        {
            IsBusy = false;
            BusyMessage = "";
        }

        public string OpenFileOrConnectionDescription
        {
            get { return _openFileOrConnectionDescription; }
            set
            {
                if (_openFileOrConnectionDescription == value) { return; }
                _openFileOrConnectionDescription = value;
                NotifyPropertyChanged("OpenFileOrConnectionDescription");
            }
        }

        /// <summary>
        /// Runs with the busy state shown and always clears it in the finally block, even if the
        /// Connection constructor throws. A null connectionInfo keeps the existing Connection and
        /// only re-evaluates the recorder flag.
        /// </summary>
        public void Connect(ConnectionInfo connectionInfo, bool detectSystemInYBoot)
        {
            SetBusy(Lang.BusyMessage_Communicating);
            try
            {
                if (connectionInfo != null)
                {
                    Connection = new Connection(AppSettings.DownloadedFilesFolder, connectionInfo, AppSettings.ConnectionMaxBaudRate, detectSystemInYBoot, this.IsRecorderFull);
                }
                if (Connection.DeviceInfo != null)
                {
                    // free memory is low OR file count is over 1000
                    if (Connection.DeviceInfo.FreeMemoryPercent < 0.1 || Connection.DeviceInfo.NewFiles.Count > 1000)
                    {
                        IsRecorderFull = true;
                    }
                    else
                    {
                        IsRecorderFull = false;
                    }
                }
                else
                {
                    // Without device info, the recorder is treated as not full.
                    IsRecorderFull = false;
                }
                IsInitializeSiteMemory = true;
            }
            finally
            {
                ClearBusy();
            }
        }

        public void Disconnect()
        {
            // The flag is cleared even when there is no connection to close.
            IsInitializeSiteMemory = false;
            if (Connection == null) { return; }

            // The connection is disposed before the property is nulled. Setting it to null then
            // clears the description, IsConnected and the IQ box flag through the setter.
            Connection.Dispose();
            Connection = null;
        }

        public void OpenFile(string filePath)
        {
            // A second open is silently ignored while a path is set, so CloseFile must run before
            // another file can be opened.
            if (FilePath != null) { return; }

            FilePath = filePath;
        }

        public void OpenFile(string[] fileNames)
        {
            // Same rule as the single-path overload: the list is kept until CloseFile clears it.
            if (FileNames != null) { return; }

            FileNames = fileNames;
        }
        public void CloseFile()
        {
            // Clearing FilePath also clears the shared description through its setter.
            if (FilePath == null && FileNames == null) { return; }

            FilePath = null;
            FileNames = null;
        }

        /// <summary>
        /// Starts the daq.
        /// </summary>
        /// <param name="statusHandler"> The status handler.</param>
        /// <returns> The result of the operation</returns>
        public bool StartDaq(OperationStatusHandler statusHandler)
        {
            SetBusy(Lang.BusyMessage_Startingthesystem);
            try
            {
                // The connection's result is returned unchanged. ClearBusy still runs if StartDaq
                // throws.
                var result = Connection.StartDaq(statusHandler);
                return result;
            }
            finally
            {
                ClearBusy();
            }
        }

        public bool StartChannelCheck(OperationStatusHandler statusHandler)
        {
            SetBusy(Lang.BusyMessage_Startingthesystem);
            try
            {
                // Uses the same starting message as StartDaq, but runs the channel-check start on
                // the connection.
                var result = Connection.StartDaqChannelCheck(statusHandler);
                return result;
            }
            finally
            {
                ClearBusy();
            }
        }
        /// <summary>
        /// Stops the daq.
        /// </summary>
        public void StopDaq()
        {
            SetBusy(Lang.BusyMessage_Stoppingthesystem);
            try
            {
                // Busy is shown only for the duration of the stop call and is cleared even if the
                // call throws.
                Connection.StopDaq();
            }
            finally
            {
                ClearBusy();
            }
        }
        public void ChangeConnectionDescription()
        {
            // For example, serial number SN1 on port 3 at 115200 baud gives "SN1 (COM3,115200
            // baud)". With no connection, the description is null.
            OpenFileOrConnectionDescription = _connection == null ? null :
                _connection.ConnectionInfo.SerialNumber + " (COM" + _connection.ConnectionInfo.ComportNumber + "," + _connection.ComPort.BaudRate + " baud)";
        }
        #endregion

        /// <summary>
        /// Dispatcher.Invoke takes a Delegate, so the empty lambdas above need this concrete
        /// delegate type to be wrapped in.
        /// </summary>
        private delegate void NoArgDelegate();
    }
}
