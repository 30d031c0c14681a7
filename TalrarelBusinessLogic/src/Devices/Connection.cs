/*
 * Manages a serial link to an acoustic Doppler profiling instrument through the C3 session
 * library. The constructor opens a COM port, builds a RealtimeSession through
 * ConnectRealTimeSession and captures a DeviceInfoSnapshot. The public methods then send commands,
 * read realtime samples, list, download and format recorder files, and load or save configuration.
 * RealTimeSession, _comPort, _originalBaudRate and the recorder flags are shared state that many
 * methods change. The flags set while listing files decide which session setup the next
 * ConnectRealTimeSession builds. The channel check and the recorder probe close the C3 session,
 * exchange raw text on a plain 9600-baud SerialPort, and leave rebuilding the session to their
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Structures;
using Taltevan.C3;
using Components3;
using System.Windows;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Represents a connection to a TALRAREL Acoustic Doppler Profiling instrument
    /// </summary>
    public sealed class Connection : IDisposable
    {
        #region Fields

        /// <summary>
        /// Compared for exact equality with raw velocity readings in GetRealTimeResults. A match is
        /// reported as 0 for the sensor-table velocities and as NaN for the per-cell values, and is
        /// not scaled.
        /// </summary>
        private const double BadLong = 213906217.487451;
        /// <summary>
        /// Second raw value checked the same way, but only for the scalar velocities from the
        /// sensor table. The per-cell checks compare against BadLong alone.
        /// </summary>
        private const double BadShort = 32639;

        /// <summary>
        /// Local root folder passed to GlobalUtilities.GetDownloadFileLocation. Recorder file names
        /// are mapped through it both when deciding which files are new and when choosing where
        /// DownloadFile writes.
        /// </summary>
        private readonly string _downloadedFilesFolder;
        /// <summary>
        /// Port object handed to RealtimeSession.Connect. The baud helpers set its rate only after
        /// the instrument accepts a change, and the raw-serial methods close it so a SerialPort can
        /// open the same port number.
        /// </summary>
        private Components3.ComPort _comPort;
        /// <summary>
        /// Chooses between the two session setups in ConnectRealTimeSession. The constructor clears
        /// it once the snapshot shows enough free space and few enough new files, then reconnects
        /// so the file-listing setup applies.
        /// </summary>
        private bool _isRecorderFull;
        /// <summary>
        /// Rate read from the port right after a successful connect, and restored by
        /// ChangeBaudRateToOriginalBaudRate. Every rebuild through ConnectRealTimeSession captures
        /// it again, so after a channel check or recorder probe it holds the rate of the new
        /// session.
        /// </summary>
        private uint _originalBaudRate;
        /// <summary>
        /// Set before anything is closed, so a second Dispose returns at once even when the first
        /// one threw while closing.
        /// </summary>
        private bool _disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// The flags are assigned before ConnectRealTimeSession runs, because it reads
        /// _isRecorderFull and IsRecorderErrorDetected to pick the session setup. When
        /// detectSystemInYBoot is true, the snapshot step is skipped and DeviceInfo stays null. Any
        /// failure, from the port open to the snapshot, closes the session and port and surfaces as
        /// a NonfatalApplicationException that carries only the original message.
        /// </summary>
        public Connection(string downloadedFilesFolder, ConnectionInfo connectionInfo, int maxBaudRate, bool detectSystemInYBoot, bool isRecorderFull)
        {
            try
            {
                _downloadedFilesFolder = downloadedFilesFolder;
                ConnectionInfo = connectionInfo;
                _isRecorderFull = isRecorderFull;
                MaxBaudRate = maxBaudRate;
                IsRecorderErrorDetected = false;
                HasRecorderBeenChecked = false;
                DetectSystemInYBoot = detectSystemInYBoot;

                    // ConnectRealTimeSession also stores the session in RealTimeSession itself.
                    // This assignment replaces it with the return value, which is null when
                    // Connect succeeded but the session reports not connected. A null here makes
                    // the IsConnected check throw, and the outer catch then disposes.
                    RealTimeSession = ConnectRealTimeSession();
                    if (RealTimeSession.IsConnected)
                    {
                        try
                        {
                            if (!DetectSystemInYBoot)
                            {
                                // RefreshDeviceInfoSnapshot reconnects, reads the configuration
                                // and lists the recorder files. Through GetNewFilesList it can set
                                // IsRecorderErrorDetected and rebuild the session, and the checks
                                // below read both of these afterwards.
                                RefreshDeviceInfoSnapshot();

                                // Automatic file-list updates are enabled only when the recorder
                                // shows more than 5 percent free space and fewer than 1000 new
                                // files. After that the session reconnects so the new setting
                                // takes effect.
                                if (_isRecorderFull && !IsRecorderErrorDetected && DeviceInfo != null && DeviceInfo.FreeMemoryPercent > 5 && DeviceInfo.NewFiles.Count < 1000)
                                {
                                    // Clearing the flag before the reconnect means any later
                                    // ConnectRealTimeSession, such as after a channel check, also
                                    // builds the setup that lists files automatically.
                                    _isRecorderFull = false;
                                    RealTimeSession.AutoUpdateFileList = true;

                                    // The reconnect makes the session pick up AutoUpdateFileList,
                                    // which was fixed when the session was created.
                                    RealTimeSession.Reconnect();
                                }

                                // A recorder-enabled configuration with no file system attached,
                                // while the recorder is not flagged full, is reported to the user
                                // but does not abort the connection.
                                if (RealTimeSession.yfs == null && DeviceInfo != null && DeviceInfo.DeviceConfiguration != null &&
                                    DeviceInfo.DeviceConfiguration.IsRecorderEnabled && !_isRecorderFull)
                                {
                                    // MessageBox.Show is modal, so construction waits here until
                                    // the user dismisses the recorder warning before the
                                    // null-snapshot check runs.
                                    MessageBox.Show(Lang.Exceptions_RecorderError);
                                }

                                // A missing snapshot is fatal to the connection. The outer catch
                                // disposes the session before rethrowing.
                                if (DeviceInfo == null)
                                {
                                    throw new NonfatalApplicationException(Lang.Exceptions_ErrorReadingInstrumentType);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Every exception from the snapshot step is rewrapped here with only
                            // its message, including the NonfatalApplicationException thrown just
                            // above. The outer catch then rewraps it once more after disposing.
                            throw new NonfatalApplicationException(e.Message);
                        }
                    }
                
            }
            catch (Exception ex)
            {
                // The connection is closed before the exception propagates, so a failed
                // constructor never leaves the port held open.
                Dispose();

                // Only the message text is passed on, so callers see a
                // NonfatalApplicationException whatever the original failure was, for example an
                // IOException from the port open.
                throw new NonfatalApplicationException(ex.Message);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the InstrumentConnectionInfo for the connection to the TALRAREL Acoustic Doppler Profiling instrument
        /// </summary>
        public ConnectionInfo ConnectionInfo { get; private set; }

        /// <summary>
        /// Gets the C3 RealTimeSession object for the connection to the TALRAREL Acoustic Doppler Profiling
        /// instrument represented by this instance
        /// </summary>
        public RealtimeSession RealTimeSession { get; private set; }

        /// <summary>
        /// Gets a snapshot of device information captured when the connection was established
        /// </summary>
        public DeviceInfoSnapshot DeviceInfo { get; private set; }

        /// <summary>
        /// Gets the C3 DataSession for the connection to the TALRAREL Acoustic Doppler Profiling instrument
        /// represented by this instance
        /// </summary>
        private DataSession DataSession { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the max baud rate to use when connecting to the device
        /// </summary>
        private int MaxBaudRate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if the device connection should be checked for actually being in y-boot mode
        /// </summary>
        private bool DetectSystemInYBoot { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if an error was detected with the recorder
        /// </summary>
        public bool IsRecorderErrorDetected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the recorder on the instrument has been checked
        /// </summary>
        private bool HasRecorderBeenChecked { get; set; }

        /// <summary>
        /// Gets or sets the COM port used for the connection
        /// </summary>
        public Components3.ComPort ComPort
        {
            get
            {
                return _comPort;
            }
            set
            {
                // Assigning the same instance returns early. This setter neither opens nor closes
                // a port, so whoever assigns a new port is responsible for its state.
                if (_comPort == value)
                {
                    return;
                }

                _comPort = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new DataSession, AppSettings and port on every call. The reconnect paths in
        /// StartDaqChannelCheck, GetNewFilesList and IsInstrumentIndexing therefore get fresh
        /// objects, and the previous port object is replaced rather than reused. Throws IOException
        /// when the port will not open or Connect returns false. Throws
        /// NonfatalApplicationException when Connect, the reset or the splitter call throws.
        /// </summary>
        private RealtimeSession ConnectRealTimeSession()
        {
            DataSession = new DataSession();
            DataSession.Settings = new AppSettings();
            DataSession.ComputeDerivedData = false;

            _comPort = new ComPortClass();
            // The configured rate passes through ushort before it is widened to uint for the port.
            // Values up to 65535, such as 9600, keep their value.
            _comPort.BaudRate = (uint)(ushort)ConnectionInfo.BaudRate;

            // Open takes the port number as a ushort. A false return raises an IOException with no
            // message, which the constructor's catch turns into a NonfatalApplicationException
            // with the default IOException text.
            if (!_comPort.Open((ushort)ConnectionInfo.ComportNumber))
            {
                throw new IOException();
            }

            // The two session setups differ only in AutoUpdateFileList. It stays off while the
            // recorder is flagged full or errored, because listing files on such a recorder is
            // avoided.
            if(!_isRecorderFull && !IsRecorderErrorDetected)
            {
                // Both setups share one AppSettings object between the DataSession and the
                // RealtimeSession. FastBaud is the caller's maximum rate, and Connect may switch
                // the link up to it, which is why the rate is read back from the port afterwards.
                RealTimeSession = new RealtimeSession
                {
                    AsciiMode = false,
                    AutoAttachDaq = true,
                    AutoDetectYcpSensor = true,
                    AutoUpdateFileList = true,
                    AutoUpdateGateList = false,
                    AutoUpdateSensorInfo = true,
                    AutoUpdateTime = true,
                    Settings = DataSession.Settings,
                    DataSession = DataSession,
                    FastBaud = (uint)MaxBaudRate
                };
            }
            else
            {
                RealTimeSession = new RealtimeSession
                {
                    AsciiMode = false,
                    AutoAttachDaq = true,
                    AutoDetectYcpSensor = true,
                    AutoUpdateFileList = false,
                    AutoUpdateGateList = false,
                    AutoUpdateSensorInfo = true,
                    AutoUpdateTime = true,
                    Settings = DataSession.Settings,
                    DataSession = DataSession,
                    FastBaud = (uint)MaxBaudRate
                }; 
            }
            // Stays false only when Connect itself returns false. A throw from Connect goes to the
            // catch below and leaves the method, so the later check never sees that case.
            bool connectedSuccessfully = false;
            try
            {
                // The port number is also passed as text in the invariant culture, so port 3
                // becomes "3" under any regional setting. The third argument is passed as null.
                connectedSuccessfully = RealTimeSession.Connect(_comPort,
                    ConnectionInfo.ComportNumber.ToString(NumberFormatInfo.InvariantInfo), null);
                // When no system info came back after Connect, a firmware reset is attempted. A
                // failed reset is only reported to the user, and the connection continues.
                bool HasResetFirmware;
                {
                    // System info is checked right after Connect. Because this runs before the
                    // connectedSuccessfully test, the reset can be attempted even when Connect
                    // returned false.
                    if(RealTimeSession.ycp.SystemInfo == null)
                    {
                        HasResetFirmware = RealTimeSession.ResetFirmware();
                    }
                    else
                    {
                        // When system info is already present no reset is needed, and marking it
                        // as successful keeps the warning below from appearing.
                        HasResetFirmware = true; 
                    }
                    if (!HasResetFirmware)
                    {
                        MessageBox.Show(Globals.Localization.Lang.Exceptions_ErrorResettingFirmware);
                    }
                }
            }
            catch (Exception ex)
            {
                // A throw from Connect and a throw from the reset path both end here and abort the
                // connection. A reset that only returns false just shows a warning.
                throw new NonfatalApplicationException(ex.Message);
            }
            // This check comes after the catch, so a Connect that returns false without throwing
            // still fails as an IOException.
            if (!connectedSuccessfully)
            {
                throw new IOException(Lang.Exceptions_Cannotconnect);
            }

            if (RealTimeSession.IsConnected)
            {
                try
                {
                    // The splitter is enabled before the baud rate is recorded. _originalBaudRate
                    // is the value the baud helpers later restore, so it must be captured once the
                    // connection is established.
                    RealTimeSession.ycp.EnableSplitter(512000);

                    _originalBaudRate = _comPort.BaudRate;

                    // Returns the same object that is already stored in RealTimeSession. Callers
                    // that assign it back end up with the same object.
                    return RealTimeSession;
                }
                catch (Exception ex)
                {
                    throw new NonfatalApplicationException(ex.Message);
                }
            }

            // A null return happens only when Connect succeeded but the session reports not
            // connected. Callers assign this straight into RealTimeSession.
            return null;
        }

        /// <summary>
        /// Starts data acquisition and returns true once a start has been issued. It returns false
        /// when the start command for versions above 2200 cannot be sent, or when a common C3
        /// exception is swallowed. DeviceInfo must already hold a snapshot, because its
        /// InstrumentVersion chooses between the two start paths. The status handler attached here
        /// receives errors from the retry logic below.
        /// </summary>
        public bool StartDaq( OperationStatusHandler statusHandler)
        {
            try
            {
                // The handler is attached before any command, so the setup write and start report
                // to it. This method does not detach it afterwards.
                RealTimeSession.SetStatusHandler(statusHandler);
                // For versions above 2200, the setup AppName must be "USW" before starting. The
                // setup write is done at the original baud rate and the link is dropped to 9600
                // afterwards.
                if (DeviceInfo.DeviceConfiguration.InstrumentVersion > 2200)
                {
                    // The Setup structure comes from the sensor info cached on the session, so its
                    // AppName reflects the last reconnect or sensor-info update and not
                    // necessarily the instrument's current value.
                    YtsFixedValue setupStructure = RealTimeSession.sensorInfo.get_Structures("Setup");

                    // The value read for index 1 is cast straight to string, and the comparison
                    // below is case-sensitive, so "usw" would still trigger the rewrite.
                    string appName = (string)setupStructure.Get("daqSetup.AppName", "", 1);

                    if (appName != "USW")
                    {
                        ChangeBaudRateToOriginalBaudRate();

                        // The structure is changed locally first and then written to the
                        // instrument with a 10000 timeout. The instrument only sees the new
                        // AppName if SetVarValue succeeds.
                        setupStructure.Set("daqSetup.AppName", "", "USW");
                        if (!RealTimeSession.ycp.SetVarValue("Setup", setupStructure, 10000))
                        {
                            // When this throws, the drop to 9600 below is skipped and the link
                            // stays at the original rate. The catch then rethrows, because this is
                            // not a common C3 exception unless IsCommonC3Exception says so.
                            throw new IOException(Lang.Exceptions_ErrorUpdatingSetup);
                        }

                        // Only reached after a successful write. When AppName was already USW, the
                        // rate is left wherever it was.
                        ChangeBaudRateTo9600();
                    }
                }

                if (DeviceInfo.DeviceConfiguration.InstrumentVersion > 2200)
                {
                    // If the start command cannot be sent at all, no branch returns, and the
                    // method falls through to return false.
                    if (RealTimeSession.ycp.SendStringCommand("start", "", "", ""))
                    {
                        // The return value of the wait is not used. Success is judged only from
                        // LastError, which holds the outcome of the most recent exchange.
                        RealTimeSession.ycp.WaitForResultPacket(1, 5000);

                        if(RealTimeSession.ycp.LastError.IsError)
                        {
                            // Only error code 33281 triggers recovery. The recovery tries stop
                            // followed by start up to three times, clearing the buffers before
                            // each send. Code 0 or 514 counts as success for both steps.
                            if (RealTimeSession.ycp.LastError.Code == 33281)
                            {
                                // Each pass sends stop and then start. A failure at either step
                                // uses up one retry, so at most three passes run. Example: the
                                // first stop fails (Retry 3 to 2), then stop and start both
                                // succeed, and the loop breaks with Retry at 2.
                                Int32 Retry = 3;
                                while (Retry > 0)
                                {
                                    RealTimeSession.ycp.ClearReadBuffer();
                                    RealTimeSession.ycp.FlushWriteBuffer();
                                    RealTimeSession.ycp.SendStringCommand("stop", "", "", "");
                                    // The stop reply gets 2000, shorter than the 5000 allowed for
                                    // start. A code of 0 or 514 after stop is accepted the same
                                    // way as no error.
                                    RealTimeSession.ycp.WaitForResultPacket(1, (uint)2000);
                                    if (!RealTimeSession.ycp.LastError.IsError || RealTimeSession.ycp.LastError.Code == 0 || RealTimeSession.ycp.LastError.Code == 514)
                                    {
                                        RealTimeSession.ycp.ClearReadBuffer();
                                        RealTimeSession.ycp.FlushWriteBuffer();
                                        RealTimeSession.ycp.SendStringCommand("start", "", "", "");
                                        RealTimeSession.ycp.WaitForResultPacket(1, 5000);
                                        if (!RealTimeSession.ycp.LastError.IsError || RealTimeSession.ycp.LastError.Code == 0 || RealTimeSession.ycp.LastError.Code == 514)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            Retry--;
                                        }
                                    }
                                    else
                                    {
                                        Retry--;
                                    }
                                }
                            }
                            // After the retries, any error other than 514 is passed to the status
                            // handler and then thrown. Code 514 is treated as a successful start.
                            if(RealTimeSession.ycp.LastError.IsError && RealTimeSession.ycp.LastError.Code != 0 && RealTimeSession.ycp.LastError.Code != 514)
                            {
                                // The handler is told the code and message before the exception
                                // leaves the method. A caller that catches the exception can still
                                // read them from the handler.
                                statusHandler.Error(RealTimeSession.ycp.LastError.Code, RealTimeSession.ycp.LastError.Message);
                                // This throw is inside the try, so it reaches the catch below,
                                // where it is rethrown unless IsCommonC3Exception matches it.
                                throw new NonfatalApplicationException(RealTimeSession.ycp.LastError.Message);
                            }
                        }

                        // Reached when LastError is clear, 0 or 514, either at once or after
                        // recovery. A recovery that runs out of retries with code 514 still
                        // arrives here.
                        return true;
                    }
                }
                else
                {
                    // Versions up to 2200 start through the session with no sample limit.
                    // UInt32.MaxValue is passed as the count.
                    RealTimeSession.StartDaq(UInt32.MaxValue, false, false);
                    // The session's StartDaq return value is not checked, so true here only means
                    // the call did not throw.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Common C3 communication exceptions are swallowed and reported as a false return.
                // Any other exception is rethrown.
                if (!GlobalUtilities.IsCommonC3Exception(ex))
                {
                    // A bare throw keeps the original exception and stack trace, unlike the
                    // rewrapping used elsewhere in this class.
                    throw;
                }
            }

            // Reached when the start command for versions above 2200 could not be sent, or after a
            // common C3 exception was swallowed.
            return false;
        }

        /// <summary>
        /// Runs a channel check over raw text and returns false when the reply contains a failure
        /// marker. The C3 session is closed while this runs, so nothing else may use
        /// RealTimeSession until it returns. The calling thread is blocked for at least three
        /// seconds by the wait below.
        /// </summary>
        public bool StartDaqChannelCheck(OperationStatusHandler statusHandler)
        {
            // Channel check needs raw text I/O, so the C3 session and COM port are closed, and the
            // port is reopened as a plain 9600 8N1 SerialPort. The session is reconnected
            // afterwards.
            int comPortNumber = ConnectionInfo.ComportNumber;

            // The rate change is sent through the C3 session while it is still open, so the
            // instrument is already at 9600 when the plain SerialPort opens at 9600.
            ChangeBaudRateTo9600();

            // The session is closed first and then the port, which releases the operating-system
            // handle so SerialPort can open the same COM port.
            RealTimeSession.Close();
            _comPort.Close();

            // If Open or a read throws, the exception leaves this method with the C3 session still
            // closed, and no reconnect is attempted.
            SerialPort Instrument_comport = new SerialPort();

            // The port name is built from the stored number, so port 3 gives "COM3".
            Instrument_comport.PortName = "COM" + comPortNumber;
            Instrument_comport.BaudRate = 9600;
            Instrument_comport.Parity = Parity.None;
            Instrument_comport.DataBits = 8;
            Instrument_comport.StopBits = StopBits.One;
            Instrument_comport.Handshake = Handshake.None;
            // ReadTimeout has no effect on ReadExisting, which is the only read used here.
            // WriteTimeout limits the WriteLine to 500 milliseconds.
            Instrument_comport.ReadTimeout = 10000;
            Instrument_comport.WriteTimeout = 500;

            // Open throws if the port is missing or still held. The IsOpen check below is only
            // reached after a successful Open.
            Instrument_comport.Open();

            string receivedData = "";
            if (Instrument_comport.IsOpen)
            {
                // WriteLine appends the port's NewLine after the explicit carriage return. With
                // the default NewLine, the instrument receives the command followed by a carriage
                // return and a line feed.
                Instrument_comport.WriteLine("ccstart\r");

                // wait for 3 seconds
                DateTime newDate = System.DateTime.Now;
                // The deadline is measured on the local clock, so a clock change during the wait
                // makes it shorter or longer.
                DateTime nextDate = newDate.AddSeconds(3);
                // This is a busy-wait of three seconds that blocks the calling thread while the
                // instrument answers.
                while (newDate < nextDate)
                {
                    newDate = System.DateTime.Now;
                }
            }

            // read any text that we received in the first 3 seconds
            receivedData = Instrument_comport.ReadExisting();

            // if we didn't receive anything in the first 3 seconds keep polling for a response from the Iq (online in channel check mode)
            int count = 0;
            // ReadExisting does not block, so this poll ends after at most 101 reads, even if
            // fewer than three characters arrived.
            while (receivedData.Length < 3)
            {
                // Each call replaces receivedData instead of appending to it. Only the latest
                // chunk is tested for length here and for failure markers at the end.
                receivedData = Instrument_comport.ReadExisting();
                count++;
                if (count > 100)
                {
                    break;
                }
            }

            // jump back into the normal operation
            Instrument_comport.Close();
            // The session is reopened before the result is evaluated, so the connection is
            // restored whether the check passed or failed.
            if (!RealTimeSession.IsConnected)
            {
                // After the closes above IsConnected is expected to be false, so a new session and
                // port are built. This also captures _originalBaudRate again from the new
                // connection.
                RealTimeSession = ConnectRealTimeSession();
            }

            // Any reply containing "FAILED", "Error" or "Unknown" counts as a failed check.
            // Everything else passes, including an empty reply.
            if (receivedData.Contains("FAILED") || receivedData.Contains("Error") || receivedData.Contains("Unknown"))
            {
                // Contains is case-sensitive and ordinal, so "failed" or "error" in lower case
                // does not count as a failure.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends stop without waiting for a result packet, so the instrument's answer is never
        /// checked. Common C3 exceptions are swallowed as in StartDaq, and any other exception is
        /// rethrown unchanged.
        /// </summary>
        public void StopDaq()
        {

            // Stop the SiteScan
            try
            {
                RealTimeSession.ycp.SendStringCommand("stop", "", "", "");
                // The link is dropped to 9600 after stop, which is the rate StartDaq also leaves
                // it at.
                ChangeBaudRateTo9600();
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.IsCommonC3Exception(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Rebuilds DeviceInfo by reconnecting, reading the configuration, confirming the serial
        /// number and instrument type, reading the board revision, listing new files, estimating
        /// free space and constructing the snapshot. The Reconnect call sits outside the try, so
        /// its exceptions are not rewrapped. Inside the try every failure becomes a
        /// NonfatalApplicationException. DeviceInfo keeps its previous value on a throw, except in
        /// the null-configuration branch.
        /// </summary>
        public void RefreshDeviceInfoSnapshot()
        {
            // This reconnects first so that the system info and sensor info reflect the instrument
            // as it is now.
            RealTimeSession.Reconnect();

            try
            {
                // GetDeviceConfiguration may reconnect again when sensor info is missing, and
                // wraps its own failures. The configuration is read before the serial-number
                // check, so a changed device is only reported after this read.
                DeviceConfiguration deviceConfig = GetDeviceConfiguration();
                string serialNumber = RealTimeSession.ycp.SystemInfo.SerialNumber;

                // if we changed devices
                if (serialNumber != ConnectionInfo.SerialNumber)
                {
                    // The serial numbers are compared as strings with exact, case-sensitive
                    // equality. The catch below rewraps this exception and keeps its message.
                    throw new NonfatalApplicationException(Lang.Exceptions_Devicechanged);
                }

                // Instruments of the sub-type that CheckInstrumentIsIq recognises are refused
                // here, even when the serial number matched.
                bool connectedToIQ = Talrarel.Globals.GlobalUtilities.CheckInstrumentIsIq(RealTimeSession.ycp.SystemInfo.InstrumentSubType);

                if (connectedToIQ)
                {
                    throw new NonfatalApplicationException(Lang.Exceptions_WrongInstrumentIq);
                }

                bool isCapturing = !RealTimeSession.IsDaqStopped;
                // needsBatteryReplacement is never changed in this method, so the snapshot always
                // receives false for it.
                bool needsBatteryReplacement = false;

                double freeMemory = 0;
                double freeMemoryPercent = 0;
                double freeMemoryMegabytes = 0;
                InstrumentBoardVersion boardVersion = InstrumentBoardVersion.Unknown;

                // The board revision is read from the Info structure cached on the session, which
                // the reconnect above has just refreshed.
                byte pencilVersion = (byte)RealTimeSession.sensorInfo.get_Structures("Info").Get("systemComponentInfo.dspBoardRevision", "", 4);

                // Board revision 0 maps to I6AndEarlier and 1 maps to I7. Any other value stays
                // Unknown.
                if (pencilVersion == 0)
                {
                    boardVersion = InstrumentBoardVersion.I6AndEarlier;
                }
                else if (pencilVersion == 1)
                {
                    boardVersion = InstrumentBoardVersion.I7;
                }

                // This empty list is replaced by the result of whichever branch below runs.
                List<DeviceFileInfo> newFiles = new List<DeviceFileInfo>();

                // if the recorder is attached
                if (RealTimeSession.yfs != null)
                {
                    freeMemory = RealTimeSession.yfs.FreeSpace;
                    // Free space as a percentage of the recorder total. For example, 512 MB free
                    // out of 2048 MB gives 25.
                    freeMemoryPercent = 100 * (freeMemory / RealTimeSession.yfs.TotalSpace);
                    // Dividing by 1048576 turns bytes into megabytes. For example, 524288000 free
                    // bytes gives 500.
                    freeMemoryMegabytes = freeMemory / 1048576.0; // 1024 * 1024

                    // With a file system attached, files are listed folder by folder and compared
                    // with the local copies, so only missing or partly downloaded files are
                    // returned.
                    newFiles = GetNewFilesList(false);
                }
                else //recorder isn't attached
                {
                    // Without a file system object, GetNewFilesList takes its raw-command path.
                    // That path may probe the recorder over plain serial, rebuild the session and
                    // set IsRecorderErrorDetected.
                    newFiles = GetNewFilesList(true);
                }

                // recordInterval is always -1 here and is passed through to the snapshot
                // unchanged.
                double recordInterval = -1;

                // if no recorder is attached to the Iq disk -- calculate
                // free space by subtracting file size from 3.7 GB
                if (RealTimeSession.yfs == null)
                {
                    double totalUsedBytes = 0;

                    foreach (DeviceFileInfo fileInfo in newFiles)
                    {
                        long size = fileInfo.Size;

                        // Small files are counted as 1,000,000 bytes. For example, files of 10,000
                        // and 2,000,000 bytes add up to 3,000,000 used bytes.
                        if (size < 50000)
                        {
                            size = 1000000; //report at least 1 MB for all files on the recorder
                        }

                        totalUsedBytes += size;
                    }

                    // iq stage recorder 3,801 megabytes
                    double iqStageRecorderTotalBytes = 3801.0 * 1048576.0;

                    // The assumed total is 3801 × 1048576 = 3,985,637,376 bytes. With 3,000,000
                    // bytes used, free space is 3,982,637,376 bytes, which is about 99.92 percent
                    // and 3798.14 MB.
                    freeMemory = iqStageRecorderTotalBytes - totalUsedBytes;
                    freeMemoryPercent = 100 * (freeMemory / iqStageRecorderTotalBytes);
                    freeMemoryMegabytes = freeMemory / 1048576.0; // 1024 * 1024
                }

                // When the listed files exceed the assumed capacity, the values are clamped to
                // zero so that the percentage and the days remaining are never negative.
                if (freeMemory < 0)
                {
                    freeMemory = 0;
                    freeMemoryPercent = 0;
                    freeMemoryMegabytes = 0;
                }

                if (deviceConfig != null)
                {
                    // The remaining recorder life is computed from the free megabytes and the
                    // sampling settings in deviceConfig. The recorder-error flag is passed as it
                    // stands after GetNewFilesList, which may have just set it.
                    DeviceInfo = new DeviceInfoSnapshot(isCapturing, needsBatteryReplacement, IsRecorderErrorDetected, recordInterval, freeMemoryMegabytes, freeMemoryPercent,
                                    DeviceInfoSnapshot.GetRecorderLifeDays(freeMemoryMegabytes, deviceConfig.SampleInterval, deviceConfig.SampleDuration, deviceConfig.SubSampleInterval,
                                    deviceConfig.RecordSubsampleProfiles, deviceConfig.IsEliteOptionEnabled, deviceConfig.RecordBeamCheckProfiles, deviceConfig.ChannelShapeConfiguration.SideLookingNumberOfCells, deviceConfig.InstrumentVersion),
                                    boardVersion, newFiles, deviceConfig);
                }
                else
                {
                    // DeviceInfo is cleared before throwing, so a caller that catches the
                    // exception sees no snapshot rather than the previous one.
                    DeviceInfo = null;

                    throw new NonfatalApplicationException(Lang.Exceptions_ErrorReadingInstrumentType);
                }  
            }
            catch(Exception ex)
            {
                // The NonfatalApplicationException instances thrown above are rewrapped too, so
                // their messages reach the caller unchanged while any other failure is reduced to
                // its message.
                throw new NonfatalApplicationException(ex.Message);
            }
        }

        /// <summary>
        /// Sends BattVoltage and waits up to 10000 for a result packet, passing 6 as the first wait
        /// argument where the other calls in this class pass 0 or 1. A reply of 12500 gives 12.5.
        /// </summary>
        private double GetBatteryVoltage()
        {
            byte b = 0;
            // A zero byte is passed by reference with zero length, which is the same pattern every
            // SendCommand call in this class uses for a command with no payload.
            RealTimeSession.ycp.SendCommand("BattVoltage", 0, ref b, 0);

            YcpPacket packet = RealTimeSession.ycp.WaitForResultPacket(6, 10000);
            // The reply word is in millivolts, so 12500 becomes 12.5. A missing reply gives -1.
            double batteryVoltage = packet == null ? -1d : packet.PacketData.ReadWord() / 1000.0;

            return batteryVoltage;
        }

        /// <summary>
        /// Returns the recorder files that the caller should download. With a file system object it
        /// enumerates the root and RAW folders and compares sizes with the local copies. Without
        /// one it may probe the recorder over plain serial, rebuild the session and stream a
        /// YfsEnumFiles listing packet by packet. That path lists every named file with zero bytes
        /// already downloaded. As side effects it can set IsRecorderErrorDetected and, through the
        /// probe, HasRecorderBeenChecked, and it changes the baud rate.
        /// </summary>
        private List<DeviceFileInfo> GetNewFilesList(bool readAllFiles)
        {
            List<DeviceFileInfo> newFiles = new List<DeviceFileInfo>();

            int recorderFileCount = 0;
            int daqFileCount = 0;

            if (RealTimeSession.yfs != null)
            {
                // Counts the folders enumerated so far: 0 while handling the root and 1 while
                // handling RAW.
                int fileResultNumber = 0;
                // The root folder is listed first and RAW second. The first enumeration fills
                // recorderFileCount and the second fills daqFileCount.
                string[] foldersToSearch = new string[] { "", "RAW"};

                foreach (string folderToSearch in foldersToSearch)
                {
                    bool enumeratedSuccessfully = RealTimeSession.yfs.EnumFiles(folderToSearch);

                    if (!enumeratedSuccessfully)
                    {
                        // If either enumeration fails, the files found so far are returned without
                        // restoring the root listing.
                        return newFiles;
                    }
                    else
                    {
                        if (fileResultNumber == 0)
                        {
                            // FileCount reflects the folder that was just enumerated, so the same
                            // property gives both counts depending on the pass.
                            recorderFileCount = (int)RealTimeSession.yfs.FileCount;
                        }
                        else
                        {
                            daqFileCount = (int)RealTimeSession.yfs.FileCount;
                        }

                        fileResultNumber++;

                        // Indexes run from 0 to FileCount − 1 of the current folder. An empty
                        // folder adds nothing and moves on to the next one.
                        for (uint fileNumber = 0; fileNumber < RealTimeSession.yfs.FileCount; fileNumber++)
                        {
                            YfsFileInfo fileInfo = RealTimeSession.yfs.get_Files(fileNumber); 
                            
                            string localFileName;

                            try
                            {
                                // A name that cannot be mapped to a local path shows a message and
                                // the file is skipped. Each failing name shows its own message, so
                                // several bad names give several dialogs.
                                localFileName = GlobalUtilities.GetDownloadFileLocation(_downloadedFilesFolder, fileInfo.Name);
                            }
                            catch(Exception)
                            {
                                MessageBox.Show(Lang.Exceptions_ErrorReadingFileNameFromRecorder);
                                continue;
                            }

                            bool fileAlreadyExists = File.Exists(localFileName);

                            // A missing local file counts as size 0, so every recorder file with a
                            // nonzero size is listed as new.
                            long localFileSize = fileAlreadyExists ? new FileInfo(localFileName).Length : 0;

                            // A file is listed as new when the local copy is missing or smaller
                            // than the recorder copy, which allows partial downloads to resume.
                            // Names from RAW keep their folder prefix.
                            if (localFileSize < fileInfo.Size)
                            {
                                // For example, a 2,000,000-byte recorder file with a 500,000-byte
                                // local copy is listed with 500,000 already downloaded, while a
                                // local copy of equal size is left out. In the RAW pass, a file
                                // named x is listed as RAW\x.
                                newFiles.Add(new DeviceFileInfo((folderToSearch == "" ? "" : folderToSearch + @"\") + fileInfo.Name, fileInfo.Time, fileInfo.Size, localFileSize));
                            }
                        }
                    }
                }

                // Re-enumerating the root leaves the file system on the root listing for later
                // callers.
                RealTimeSession.yfs.EnumFiles("");
                
                // The list is returned whatever the final root enumeration reports, because its
                // result is not checked.
                return newFiles;
            }
            else
            {
                // The two counts are only set in the recorder branch, so here they are always 0
                // and this block always runs.
                if (recorderFileCount == 0 && daqFileCount == 0)
                {
                    // The rate is lowered before the recorder checks. DoesRecorderHaveErrors
                    // lowers it again on its own before opening the plain port.
                    ChangeBaudRateTo9600();

                    // Once an error has been flagged, no further raw listing is attempted and an
                    // empty list is returned. Because the probe sets HasRecorderBeenChecked and
                    // the && stops evaluation early, the probe itself runs at most once per
                    // connection.
                    if (IsRecorderErrorDetected)
                    {
                        return newFiles;
                    }
                    else if(!HasRecorderBeenChecked && DoesRecorderHaveErrors(ConnectionInfo.ComportNumber))
                    {
                        // Reached when the probe found an error. The probe left the session
                        // closed, so it is rebuilt, and no listing is attempted.
                        IsRecorderErrorDetected = true;

                        if(!RealTimeSession.IsConnected)
                        {
                            RealTimeSession = ConnectRealTimeSession();
                        }
                    }
                    else
                    {
                        // Reached when the probe was skipped or found no error. After a probe the
                        // session is closed, so it has to be rebuilt before any command is sent.
                        if (!RealTimeSession.IsConnected)
                        {
                            RealTimeSession = ConnectRealTimeSession();
                        }

                        // The file listing is streamed at the original baud rate. Every exit from
                        // this path drops back to 9600.
                        ChangeBaudRateToOriginalBaudRate();
                        // Bytes left in the read buffer are discarded before the command is sent,
                        // so the first packet received belongs to this listing.
                        RealTimeSession.ycp.ClearReadBuffer();
                        RealTimeSession.ycp.SendStringCommand("YfsEnumFiles", "", "", "");
                        uint waitTime = 10000;
                        // The first reply gets the full 10000 wait. Later packets use the shorter
                        // gap set below.
                        YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, waitTime);

                        if (result == null) //this is not good
                        {
                            ChangeBaudRateTo9600();
                            // A missing first reply counts as a recorder error. Because of the
                            // flag check above, this also stops any later raw listing on this
                            // connection.
                            IsRecorderErrorDetected = true;
                            return newFiles;
                        }
                        // The first reply packet starts with a dword that is read and discarded,
                        // so that the cursor is positioned before the file entries.
                        result.PacketData.ReadDword();

                        // Each further packet gets a thirtieth of the connection timeout. A gap
                        // longer than that ends the listing.
                        waitTime = (uint)(GlobalConstants.ConnectionTimeout / 30);

                        int filesRead = 0;

                        while (true)
                        {
                            // Each entry packet is waited for separately. The loop ends when a
                            // wait times out or when the end-of-listing subtype arrives.
                            result = RealTimeSession.ycp.WaitForResultPacket(0, waitTime);

                            if (result == null)
                            {
                                break;
                            }

                            // if no more events are coming through, quit waiting
                            if (result.SubType == YcpConstants.YCP_RESULT_ENUM_END)
                            {
                                uint nFiles = result.PacketData.ReadDword();
                                byte freeMemoryPercent = (byte)result.PacketData.ReadQword();
                                byte freeMemoryMB = (byte)result.PacketData.ReadQword();

                                break;
                            }
                            else
                            {
                                // Entry fields are read in packet order: a length-prefixed name, a
                                // 64-bit time and a 64-bit size. They must stay in this order for
                                // the cursor to line up.
                                string fileName = result.PacketData.ReadLpString();

                                Int64 fileTime = result.PacketData.ReadInt64();
                                ulong fileSize = result.PacketData.ReadQword();

                                // An entry with an empty name is skipped without a message and is
                                // not counted.
                                if (fileName.Length >= 1)
                                {
                                    DateTime fileDateTime = new DateTime(2000, 1, 1, 0, 0, 0);

                                    
                                    // This starting value is overwritten on both the success path
                                    // and the failure path below.
                                    DateTime modifiedDate = new DateTime(2010, 7, 28);

                                    try
                                    {
                                        // File times are microseconds since 2000-01-01. For
                                        // example, 86,400,000,000 gives 2000-01-02. Out-of-range
                                        // values fall back to the epoch after warning the user.
                                        modifiedDate = fileDateTime.AddMilliseconds(fileTime / 1000.0);
                                    }
                                    catch(Exception e)
                                    {
                                        MessageBox.Show(Lang.Exceptions_ErrorReadingFileInformation);
                                        modifiedDate = fileDateTime;
                                    }

                                    // Bytes already downloaded is set to 0 because this path does
                                    // not look at local copies. DownloadFile still compares the
                                    // local size before it transfers anything.
                                    DeviceFileInfo fileInfo = new DeviceFileInfo(fileName, modifiedDate, (long)fileSize, 0);

                                   
                                    try
                                    {
                                        // A name that cannot be mapped shows a message and is left
                                        // out of the returned list, the same as in the recorder
                                        // branch.
                                        string localFileName = GlobalUtilities.GetDownloadFileLocation(_downloadedFilesFolder, fileName);
                                    }
                                    catch(Exception e)
                                    {
                                        MessageBox.Show(Lang.Exceptions_ErrorReadingFileNameFromRecorder);
                                        continue;
                                    }
                                   

                                    newFiles.Add(fileInfo);

                                    filesRead++;

                                }
                            }
                        }
                    }

                }
            }
            // The paths through the recorder-absent branch that do not return early end here and
            // leave the link at 9600.
            ChangeBaudRateTo9600();
            return newFiles;
        }

        /// <summary>
        /// Returns true when the raw reply contains a failure marker. Whatever the result, the C3
        /// session is left closed and HasRecorderBeenChecked is set, so the caller has to rebuild
        /// the session before sending further commands. The calling thread is blocked for at least
        /// four seconds.
        /// </summary>
        public bool DoesRecorderHaveErrors(int comPortNumber)
        {
            // The recorder is probed with a raw YfsEnumFiles command over a plain 9600 8N1
            // SerialPort. The C3 session and port are closed first, and callers must reconnect
            // afterwards.
            ChangeBaudRateTo9600();

            // The session is closed and then the port, so the plain SerialPort below can open the
            // same port number.
            RealTimeSession.Close();
            _comPort.Close();

            // The port settings match the channel check: "COM" plus the number, 9600 baud, no
            // parity, 8 data bits, one stop bit and no handshake.
            SerialPort Instrument_comport = new SerialPort();
            
            Instrument_comport.PortName = "COM" + comPortNumber;
            Instrument_comport.BaudRate = 9600;
            Instrument_comport.Parity = Parity.None;
            Instrument_comport.DataBits = 8;
            Instrument_comport.StopBits = StopBits.One;
            Instrument_comport.Handshake = Handshake.None;
            Instrument_comport.ReadTimeout = 10000;
            Instrument_comport.WriteTimeout = 500;

            Instrument_comport.Open();
            string receivedData = "";
            if (Instrument_comport.IsOpen)
            {
                // The same command name as the C3 listing, sent here as text followed by a
                // carriage return and the port's default NewLine.
                Instrument_comport.WriteLine("YfsEnumFiles\r");

                // wait for 4 seconds
                DateTime newDate = System.DateTime.Now;
                // This is a busy-wait of four seconds, followed by at most 1001 non-blocking reads
                // while waiting for at least three characters.
                DateTime nextDate = newDate.AddSeconds(4);
                // This loop polls DateTime.Now without sleeping, so it keeps a processor core busy
                // for the whole four seconds.
                while (newDate < nextDate)
                {
                    newDate = System.DateTime.Now;
                }
            }

            // read any text that we received in the first 4 seconds
            receivedData = Instrument_comport.ReadExisting();

            // if we didn't receive anything in the first 4 seconds keep polling for a response from the Iq
            int count = 0;
            while (receivedData.Length < 3)
            {
                // Up to 1000 extra non-blocking reads, ten times the channel check's limit. Each
                // read replaces the previous text instead of appending to it.
                receivedData = Instrument_comport.ReadExisting();
                count++;
                if (count > 1000)
                {
                    break;
                }
            }

            // The recorder is marked as checked whatever the outcome, so the probe is not repeated
            // for this connection.
            HasRecorderBeenChecked = true;

            // A reply containing "FAILED" or "Error" means the recorder has errors. An empty reply
            // counts as no error.
            if (receivedData.Contains("FAILED") || receivedData.Contains("Error"))
            {
               // The port is closed on both return paths, so the C3 session can be rebuilt on it.
               Instrument_comport.Close();

                return true;
            }

            // Splitting on carriage return alone means "a\rb\r" gives three pieces, the last one
            // empty.
            string[] filesReceived = receivedData.Split('\r');

            // More than 50 carriage-return-separated pieces only produces a warning about the file
            // count. It does not count as an error.
            if (filesReceived.Length > 50)
            {
                // The dialog is modal and appears while the serial port is still open, so the port
                // stays held until the user dismisses it.
                MessageBox.Show(Lang.Exceptions_StartupMessageLargeNumberOfFiles);
            }

            // jump back into the normal operation
            Instrument_comport.Close();

            // False also covers an empty or too-short reply after all the polls, so silence counts
            // as a healthy recorder.
            return false;
        }

        /// <summary>
        /// Sums recorder file sizes from a streamed YfsEnumFiles listing at the original rate, then
        /// lowers the link to 9600. The first reply is not checked for null. When it is missing,
        /// the loop still waits for entries with the 2000 gap.
        /// </summary>
        private double GetRecorderUsedSpaceByFileSize()
        {
            // SystemInfo must be a YcpSystemInfo for the service check on the next line to run.
            YcpSystemInfo yss = RealTimeSession.ycp.SystemInfo as YcpSystemInfo;

            // The listing below goes ahead whatever CheckService reports.
            yss.CheckService(eYcpServiceCode.YcpService_Yfs);

            ChangeBaudRateToOriginalBaudRate();

            RealTimeSession.ycp.ClearReadBuffer();
            RealTimeSession.ycp.SendStringCommand("YfsEnumFiles", "", "", "");
            uint maxWaitTime = 10000;

            // This first packet is consumed only to move past it. File entries follow with a
            // 2-second gap limit.
            YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, maxWaitTime);
            double pSize = 0;

            // A fixed 2000 gap between entries, unlike GetNewFilesList, which derives its gap from
            // GlobalConstants.ConnectionTimeout.
            uint waitTime = 2000;
            while (true)
            {
                result = RealTimeSession.ycp.WaitForResultPacket(0, waitTime);

                if (result == null)
                {
                    break;
                }

                // if no more events are coming through, quit waiting
                if (result.SubType == 128)
                {
                    // Subtype 128 ends the listing here. GetNewFilesList tests
                    // YcpConstants.YCP_RESULT_ENUM_END instead. These reads only move the cursor
                    // before the loop exits.
                    uint nFiles = result.PacketData.ReadDword();
                    byte freeMemoryPercent = (byte)result.PacketData.ReadQword();
                    byte freeMemoryMB = (byte)result.PacketData.ReadQword();

                    break;
                }
                else
                {
                    string fileName = result.PacketData.ReadLpString();
                    long fileTime = result.PacketData.ReadInt64();
                    ulong fileSize = result.PacketData.ReadQword();

                    if (fileName.Length >= 1)
                    {
                        // Files under 50,000 bytes are counted as 100,000,000 bytes here, which is
                        // different from the 1,000,000 used by the snapshot estimate.
                        if (fileSize < 50000)
                        {
                            fileSize = 100000000;
                        }

                        // For example, entries of 10,000 and 2,000,000 bytes add up to
                        // 102,000,000, because the small file counts as 100,000,000.
                        pSize = pSize + fileSize;
                    }
                }
            }

            ChangeBaudRateTo9600();

            // The total is in bytes, held as a double.
            return pSize;
        }

        /// <summary>
        /// Builds a DeviceConfiguration from the session, refreshing sensor info first when it is
        /// missing. A failure during the refresh is replaced by the generic configuration-read
        /// message. A failure in the DeviceConfiguration constructor keeps its own message.
        /// </summary>
        private DeviceConfiguration GetDeviceConfiguration()
        {
            // Sensor info is needed to build a configuration. If it is missing, a reconnect is
            // tried, followed by an explicit update.
            if (RealTimeSession.sensorInfo == null)
            {
                try
                {
                    RealTimeSession.Reconnect();

                    if (RealTimeSession.sensorInfo == null)
                    {
                        // UpdateSensorInfo is only tried when the reconnect did not bring sensor
                        // info back.
                        RealTimeSession.UpdateSensorInfo(false);
                    }

                    if (RealTimeSession == null)
                    {
                        throw new NonfatalApplicationException(Lang.Exceptions_ErrorReadingDeviceConfiguration);
                    }

                }
                catch (Exception ex)
                {
                    // The original message is dropped here and the generic configuration-read text
                    // is used, unlike the catch below, which keeps the message.
                    throw new NonfatalApplicationException(Lang.Exceptions_ErrorReadingDeviceConfiguration);
                }
            }

            try
            {

                DeviceConfiguration deviceConfiguration = new DeviceConfiguration(RealTimeSession);
                
                return deviceConfiguration;
            }
            catch (Exception ex)
            {
                throw new NonfatalApplicationException(ex.Message);
            }
        }

        /// <summary>
        /// Sends a command to the instrument to check the connection
        /// </summary>
        /// <returns>True if the connection is still connected</returns>
        public bool CheckConnection()
        {
            try
            {
                // A failed system-info read is not taken as disconnection until reading the Time
                // variable also fails. Any exception counts as disconnected.
                if (RealTimeSession.ycp.ReadSystemInfo() == null)
                {
                    // A non-null value of any type counts as a live link. Only null or an
                    // exception counts as lost.
                    object obj = RealTimeSession.ycp.GetSimpleVarValue("Time", 10000);
                    if (obj == null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool SetAoValues(int nRange)
        {
            byte b = 0;
            string cmmd = "";
            // Range 0 selects minimum, 1 maximum and 2 mean. Other values send an empty command
            // name. The method returns true whatever the reply.
            switch (nRange)
            {
                case 0:
                    cmmd = "SetMinAoValues";
                    break;

                case 1:
                    cmmd = "SetMaxAoValues";
                    break;

                case 2:
                    cmmd = "SetMeanAoValues";
                    break;
            }

            RealTimeSession.ycp.SendCommand(cmmd, 0, ref b, 0);
            // The wait still blocks for up to 6000 before the method returns, even though the
            // reply is not examined.
            YcpPacket Packet = RealTimeSession.ycp.WaitForResultPacket(0, 6000);
            return true;
        }

        /// <summary>
        /// Formats the recorder volume through the file system object and returns FormatVolume's
        /// result. The status handler is attached only for the duration of the format.
        /// </summary>
        public bool FormatMemory(OperationStatusHandler statusHandler)
        {
            bool createdYdf = false;
            // A temporary file-system object is created when none is attached and is discarded
            // afterwards. This leaves the session's recorder state as it was found.
            if (RealTimeSession.yfs == null)
            {
                // The temporary object is initialised with the session's ycp, so the format
                // commands go over the same link.
                RealTimeSession.yfs = new YfsMasterClass();
                RealTimeSession.yfs.Init(RealTimeSession.ycp);
                createdYdf = true;
            }

            RealTimeSession.yfs.StatusHandler = statusHandler;

            try
            {
                return RealTimeSession.yfs.FormatVolume();
            }
            finally 
            {
                // The status handler is detached in every case, so the session keeps no reference
                // to the caller's handler.
                if (RealTimeSession.yfs != null)
                {
                    RealTimeSession.yfs.StatusHandler = null;

                    if (createdYdf)
                    {
                        // Setting yfs back to null restores the state with no recorder attached,
                        // which GetNewFilesList and RefreshDeviceInfoSnapshot branch on.
                        RealTimeSession.yfs = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sends ResetIqState and returns true when any result packet arrives within 10000. The
        /// packet's contents are not checked.
        /// </summary>
        public bool InitializeSiteMemory()
        {
            // reset IQ state (goes back to initial "bank")
            byte b = 0;
            RealTimeSession.ycp.SendCommand("ResetIqState", 0, ref b, 0);

            // if we get no response at all then we failed
            bool success = RealTimeSession.ycp.WaitForResultPacket(0, 10000) != null;

            return success;
        }

        /// <summary>
        /// Zeros the pressure in air (to handle variations in barometric pressure) and stores
        /// the result in the DAQ file as we need it with other readings.
        /// </summary>
        /// <param name="firmwareVersion">The current firmware version</param>
        /// <returns>True if the operation succeded, false if not</returns>
        public bool AdjustPressureInAir(ushort firmwareVersion, out string response)
        {
            byte b;

            // If the firmware version is less than 48
            if (firmwareVersion < 48)
            {
                b = 0;
                RealTimeSession.ycp.SendCommand("ZeroAdjustedPressure", 0, ref b, 0);
                response = "";
                return RealTimeSession.ycp.WaitForResultPacket(0, 10000) != null;
            }
            
            b = 0;
            // From firmware version 48 the command also returns text, read as a length-prefixed
            // string. Without a reply, response is empty and the method returns false.
            RealTimeSession.ycp.SendCommand("SetAdjustedPressure", 0, ref b, 0);
            
            YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, 10000);
            response = result == null ? "" : result.PacketData.ReadLpString();
            return result != null;

        }

        /// <summary>
        /// Returns true when the indexing flag in IQSetup is nonzero after a fresh connect or
        /// reconnect and the link still answers. Every exception is shown in a message box and
        /// turned into false, so callers never see a throw from here.
        /// </summary>
        public bool IsInstrumentIndexing()
        {
            byte b = 0;
            // A null session shows a lost-connection warning instead of trying to build a new one.
            if (RealTimeSession == null)
            {
                MessageBox.Show(Lang.WarningMessage_ConnecionLost);
                return false;
            }
            try
            {
                if (!RealTimeSession.IsConnected)
                {
                    // A dropped session is rebuilt and a live one is reconnected, so that IQSetup
                    // is read fresh.
                    RealTimeSession = ConnectRealTimeSession();
                }
                else
                {
                    RealTimeSession.Reconnect();
                }
                // ConnectRealTimeSession can return null, so the flag is only read when a session
                // exists. Otherwise b stays 0.
                if (RealTimeSession != null)
                {
                    YtsFixedValue iqSetup = RealTimeSession.sensorInfo.get_Structures("IQSetup");
                    // Only whether the byte is zero matters. Any nonzero flag gives true at the
                    // end.
                    b = (byte)iqSetup.Get("indexingmodeinfo.isindexing", "", 4);
                }
                // Even when the indexing flag has been read, a failed system-info and Time read
                // still returns false.
                if (RealTimeSession.ycp.ReadSystemInfo() == null)
                {
                    object obj = RealTimeSession.ycp.GetSimpleVarValue("Time", 10000);
                    if (obj == null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception Ex)
            {
                // The exception message is shown to the user, and the method then returns false
                // instead of rethrowing.
                MessageBox.Show(Ex.Message);
                return false;
            }
            
            return b > 0;

        }

        public Globals.Structures.Sensors GetSensorParameters()
        {
            // The reply layout depends on the instrument version. Below 48 there are seven floats,
            // up to 2100 there are nine, and above that there are ten with sound speed. The fields
            // must be read in this order, and a missing reply gives all zeros.
            if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion < 48)
            {
                // sample number, temperature, pressure and battery voltage
                byte b = 0;
                // Object initializers run top to bottom, so the order of the properties here is
                // the order of the reads from the packet. With a null result nothing is read and
                // every field is 0.
                RealTimeSession.ycp.SendCommand("Sensors", 0, ref b, 0);
                YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, 10000);
                return new Globals.Structures.Sensors
                {
                    SampleNumber = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Temperature = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pressure = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    BatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    ExternalBatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pitch = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Roll = result == null ? (double)0 : result.PacketData.ReadFloat(),
                };
            }
            else if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion <= 2100)
            {
                byte b = 0;
                // Versions 48 to 2100 use SensorsVb, which adds vertical beam depth and the
                // in-water value after roll.
                RealTimeSession.ycp.SendCommand("SensorsVb", 0, ref b, 0);
                YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, 10000);
                return new Globals.Structures.Sensors
                {
                    SampleNumber = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Temperature = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pressure = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    BatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    ExternalBatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pitch = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Roll = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    VerticalBeamDepth = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    SystemInWater = result == null ? (double)0 : result.PacketData.ReadFloat()
                };              
            }
            else //greater than 2100
            {
                byte b = 0;
                // Above 2100 the same command returns one more float, read last as sound speed.
                RealTimeSession.ycp.SendCommand("SensorsVb", 0, ref b, 0);
                YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, 10000);
                return new Globals.Structures.Sensors
                {
                    SampleNumber = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Temperature = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pressure = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    BatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    ExternalBatteryVoltage = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Pitch = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    Roll = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    VerticalBeamDepth = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    SystemInWater = result == null ? (double)0 : result.PacketData.ReadFloat(),
                    SoundSpeed = result == null ? (double)0 : result.PacketData.ReadFloat()
                };
            }
           
        }

        /// <summary>
        /// Fills a RealTimeData from two sources. For version 2201 and later, a GetIQProfile packet
        /// fills the per-cell arrays. For every version, the newest sample of the realtime sensor
        /// table fills the scalar fields. Versions below 2201 also take cell values from the Cell01
        /// to Cell10 columns of the realtime table. Velocities are scaled from raw units by 1/1000,
        /// and values matching BadLong or BadShort are replaced. C3 failures are not caught here
        /// and reach the caller.
        /// </summary>
        public RealTimeData GetRealTimeResults()
        {
            RealTimeData realTimeData = new RealTimeData();

            #region IQSETUP
            // The GetIQProfile reply is parsed strictly in order. Every read advances the packet
            // cursor, so each skipped field must still be read for the later fields to line up.
            // The field list here must match the firmware layout exactly.
            if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 2201)
            {
                byte b = 0;
                RealTimeSession.ycp.SendCommand("GetIQProfile", 0, ref b, 0);
                // With a null result every block below still runs, filling the arrays with zeros,
                // so the cell arrays come out empty rather than the method throwing.
                YcpPacket result = RealTimeSession.ycp.WaitForResultPacket(0, (10000));
                if (result != null)
                {
                    // Fields that are read and discarded keep the cursor aligned with the firmware
                    // layout.
                    result.PacketData.ReadDword(); 	// bankNumber
                }
                if (result != null)
                {
                    result.PacketData.ReadInt64(); 	// sampleNumber
                }
                if (result != null)
                {
                    result.PacketData.ReadWord(); 	// signal strength 1
                }
                if (result != null)
                {
                    result.PacketData.ReadWord();	// signal strength 2
                }

                // The reads follow this firmware order: bank, sample number, two single signal
                // strengths, three signal strengths, then four values each of tiltX and tiltY,
                // tiltZ from 2204, four sound speeds and three pressures.
                ushort[] signalStrength = new ushort[3];
                for (int i = 0; i < 3; i++)
                {
                    signalStrength[i] = (result == null ? (ushort)0 : result.PacketData.ReadWord());	// signalStrength[i]
                }

                short[] tiltX = new short[4];
                for (int i = 0; i < 4; i++)
                {
                    tiltX[i] = (result == null ? (short)0 : result.PacketData.ReadShort()); 	// tiltX[i]
                }

                short[] tiltY = new short[4];
                for (int i = 0; i < 4; i++)
                {
                    tiltY[i] = (result == null ? (short)0 : result.PacketData.ReadShort());		// tiltY[i]
                }

                short[] tiltZ = new short[4];
                // The tiltZ block is present in the packet only from version 2204. Older versions
                // leave it at zero and read nothing, so the later fields keep their offsets.
                if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 2204)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        tiltZ[i] = (result == null ? (short)0 : result.PacketData.ReadShort());    // tiltZ[i]
                    }
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        tiltZ[i] = 0;
                    }
                }

                short[] soundSpeed = new short[4];
                for (int i = 0; i < 4; i++)
                {
                    soundSpeed[i] = (result == null ? (short)0 : result.PacketData.ReadShort()); // c[i]
                }

                ushort[] waterPressure = new ushort[3];
                for (int i = 0; i < 3; i++)
                {
                    waterPressure[i] = (result == null ? (ushort)0 : result.PacketData.ReadWord()); // waterPressure[i]
                }
                if (result != null)
                {
                    result.PacketData.ReadDouble(); // heave
                }

                // Pitch and roll are three floats each, followed by a heading median and, from
                // 2204, a filtered heading.
                float[] pitch = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    pitch[i] = (result == null ? (float)0 : result.PacketData.ReadFloat()); 	// pitch[i]
                }

                float[] roll = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    roll[i] = (result == null ? (float)0 : result.PacketData.ReadFloat());			// roll[i]
                }
                if (result != null)
                {
                    result.PacketData.ReadFloat(); 	// hdgBlockMedian
                }
                // hdgFiltered is only present from version 2204, the same as tiltZ. Dropping this
                // read on those versions would shift every later field by four bytes.
                if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 2204)
                    if (result != null)
                    {
                    result.PacketData.ReadFloat(); 	// hdgFiltered ALWAYS HAS BEEN ZERO
                    }
                if (result != null)
                {
                    result.PacketData.ReadFloat();  // depth
                }
                if (result != null)
                {
                    result.PacketData.ReadFloat();  // invC (inverse salt water) (speed of sound is used)
                }
                if (result != null)
                {
                    result.PacketData.ReadFloat(); 	// salinityGpt KG/M3
                }
                if (result != null)
                {
                    result.PacketData.ReadWord();  // batteryVoltage
                }
                if (result != null)
                {
                    result.PacketData.ReadWord();	// bitResultIq
                }

                if (result != null)
                {
                    result.PacketData.ReadDouble(); 	// meanVx
                }
                if (result != null)
                {
                    result.PacketData.ReadDouble();	// meanVy
                }
                if (result != null)
                {
                    result.PacketData.ReadDouble();	// meanVz
                }

                // Seven per-cell blocks of 128 entries come next in a fixed order: two word arrays
                // used as amplitudes, then Vx_01, Vx_07, Vy_01, Vy_07 and Vz as shorts. Together
                // they take 7 × 128 × 2 = 1792 bytes.
                ushort[] Ensvx_vy_avx = new ushort[128];
                for (int i = 0; i < 128; i++)
                {
                    Ensvx_vy_avx[i] = (result == null ? (ushort)0 : result.PacketData.ReadWord());	// Ensvx_vy_avx[i]
                }

                ushort[] Amp1 = new ushort[128];
                for (int i = 0; i < 128; i++)
                {
                    Amp1[i] = (result == null ? (ushort)0 : result.PacketData.ReadWord());			// Amp1[i]
                }

                short[] Vx_01 = new short[128];
                for (int i = 0; i < 128; i++)
                {
                    Vx_01[i] = (result == null ? (short)0 : result.PacketData.ReadShort());			// Vx_01[i]
                }

                short[] Vx_07 = new short[128];
                for (int i = 0; i < 128; i++)
                {
                    Vx_07[i] = (result == null ? (short)0 : result.PacketData.ReadShort());			// Vx_07[i]
                }

                short[] Vy_01 = new short[128];
                for (int i = 0; i < 128; i++)
                {
                    Vy_01[i] = (result == null ? (short)0 : result.PacketData.ReadShort());			// Vy_01[i]
                }

                short[] Vy_07 = new short[128];
                for (int i = 0; i < 128; i++)
                {
                    Vy_07[i] = (result == null ? (short)0 : result.PacketData.ReadShort());			// Vy_07[i]
                }

                short[] Vz = new short[128];
                for (int i = 0; i < 128; i++)
                {
                    Vz[i] = (result == null ? (short)0 : result.PacketData.ReadShort());			// Vz[i]
                }
                // Two cell counts follow the per-cell blocks. A null result gives 0 for both,
                // which produces empty output arrays.
                byte numOfCells1 = (result == null ? (byte)0 : result.PacketData.ReadByte()); 	// numOfCells1
                byte numOfCells2 = (result == null ? (byte)0 : result.PacketData.ReadByte());  	// numOfCells2

                if (result != null)
                {
                    result.PacketData.ReadByte();		                                            // NumSideCells
                    }
                    

                // Only cells reported by both counts are used, and at most 128 of them, because
                // every per-cell array read above holds exactly 128 entries. For example, counts
                // of 40 and 35 give 35 cells.
                Int32 SubNumOfCells1 = (Int32)Math.Min(numOfCells1, numOfCells2);
                if(SubNumOfCells1 > 128)
                {
                    SubNumOfCells1 = 128;
                }
                // The output arrays take the clamped count as their length, so counts of 0 give
                // empty arrays.
                double[] cellNumber = new double[SubNumOfCells1];
                double[] cellVx_01Meters = new double[SubNumOfCells1];
                double[] cellVy_01Meters = new double[SubNumOfCells1];
                double[] cellAmp1 = new double[SubNumOfCells1];
                double[] cellAmp2 = new double[SubNumOfCells1];
                double[] cellVx_07Meters = new double[SubNumOfCells1];
                double[] cellVy_07Meters = new double[SubNumOfCells1];
                double[] cellVzMeters = new double[SubNumOfCells1];
                for (int i = 0; i < SubNumOfCells1; i++)
                {
                    // A cell keeps zero velocity and amplitude unless both its amplitude words are
                    // below 65535, so a saturated word leaves the whole cell at zero while its
                    // cell number is still filled in.
                    if (Ensvx_vy_avx[i] < 65535 && Amp1[i] < 65535)
                    {
                        // Raw cell velocities are divided by 1000 to get metres per second. For
                        // example, a raw value of 250 becomes 0.25.
                        cellVx_01Meters[i] = Vx_01[i] / 1000.0;
                        cellVy_01Meters[i] = Vy_01[i] / 1000.0;
                        cellVzMeters[i] = Vz[i] / 1000.0;
                        cellVx_07Meters[i] = Vx_07[i] / 1000.0;
                        cellVy_07Meters[i] = Vy_07[i] / 1000.0;
                        cellAmp1[i] = Ensvx_vy_avx[i];
                        cellAmp2[i] = Amp1[i];
                    }
                    // Cell numbers are 1-based, so index 0 holds cell 1.
                    cellNumber[i] = i + 1;
                }
                // The output names do not follow the source names. VelocityCellBeam1 receives the
                // Vz values, and VelocityCellBeam2 receives the Vx_07 values.
                realTimeData.VelocityCellNumber = cellNumber;
                realTimeData.VelocityCellX = cellVx_01Meters;
                realTimeData.VelocityCellY = cellVy_01Meters;
                realTimeData.VelocityCellBeam1 = cellVzMeters;
                realTimeData.VelocityCellBeam2 = cellVx_07Meters;
                realTimeData.VelocityCellAmp1 = cellAmp1;
                realTimeData.VelocityCellAmp2 = cellAmp2;
            }
            #endregion

            // These defaults are what the caller sees for any field whose column read fails or
            // when no samples arrived.
            realTimeData.SampleNumber = 0;
            realTimeData.Time = GlobalConstants.UswMinDate;
            realTimeData.Flow = 0;
            realTimeData.Stage = 0;
            realTimeData.Depth = 0;
            realTimeData.Temperature = 0;
            realTimeData.SoundSpeed = 0;
            realTimeData.Pressure = 0;
            realTimeData.BatteryVoltage = 0;
            realTimeData.Pitch = 0;
            realTimeData.Roll = 0;
            realTimeData.SystemStatus = 0;
            realTimeData.MeanVelocity = 0;
            realTimeData.VelocityX = 0;
            realTimeData.VelocityY = 0;
            realTimeData.VelocityZ = 0;
            realTimeData.VelocityE = 0;
            realTimeData.VelocityBeam1 = 0;
            realTimeData.VelocityBeam2 = 0;
            realTimeData.VelocityBeam3 = 0;
            realTimeData.VelocityBeam4 = 0;

            // The two readers are selected from the session's sample stream by the data-session
            // constants for realtime sensor samples and realtime samples.
            YssMaster yssMaster = RealTimeSession.yss;
            YssDataReader yssDataReader = yssMaster.DataSession[(uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME_SENSOR];
            YssDataReader yssDataReals = yssMaster.DataSession[(uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME];

            // This asks the instrument to resend the realtime sensor samples before they are read.
            // Without it, ReadSamples may return nothing new.
            yssMaster.ResendSamples((uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME_SENSOR, 0);

            // When ReadSamples returns false, every field keeps the defaults above and the cell
            // path for versions below 2201 is skipped too.
            if (yssDataReader.ReadSamples())
            {
                YdfTable sensorTable = yssDataReader.DataSession.get_Tables((uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME_SENSOR);
                // SampleCount is a uint, and sensorCount − 1 indexes the newest sample in each
                // column read.
                uint sensorCount = sensorTable.SampleCount;
                YssDataReader realsTable = yssMaster.DataSession[(uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME];
                // This table is only read in the branch for versions below 2201, for the Cell01 to
                // Cell10 columns.
                YdfTable realsDataSession = realsTable.DataSession.get_Tables((uint)YssDataSessionConstants.DATASESSION_YSS_SAMPLE_REALTIME);

                YtsFixedValue iqSetup = RealTimeSession.sensorInfo.get_Structures("IQSetup");
                // The dummy-output flag is read once here. In the per-cell path, a value of 0
                // together with SystemInWater equal to 0 turns the cell velocities into NaN.
                byte enableDummyOutputData = (byte)iqSetup.Get("advancedSetup.enableDummyOutputData", "", 4);



                // Every value below is taken from the last sample, at index sensorCount - 1. The
                // zero check keeps that index from underflowing the uint.
                if (sensorCount > 0)
                {
                    bool nan = false;

                    YdfColumn columnSampleNumber = sensorTable.GetColumn("SampleNumber", 0);
                    YdfColumn columnDepth = sensorTable.GetColumn("Depth", 0);
                    YdfColumn columnStage = sensorTable.GetColumn("Stage", 0);
                    YdfColumn columnFlow = sensorTable.GetColumn("Flow", 0);
                    YdfColumn columnTemperature = sensorTable.GetColumn("Temp", 0);
                    YdfColumn columnSoundSpeed = null;

                    // The SoundSpeed column is only requested from version 2204. The read at 1503
                    // is guarded by the same version test, so the null column is never used.
                    if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 2204)
                    {
                        columnSoundSpeed = sensorTable.GetColumn("SoundSpeed", 0);
                    }

                    YdfColumn columnPressure = sensorTable.GetColumn("AdjustedPressure", 0);
                    YdfColumn columnBatteryVoltage = sensorTable.GetColumn("Batt", 0);
                    YdfColumn columnPitch = sensorTable.GetColumn("Pitch", 0);
                    YdfColumn columnRoll = sensorTable.GetColumn("Roll", 0);
                    YdfColumn columnInWater = sensorTable.GetColumn("SystemInWater", 0);
                    YdfColumn columnStatus = null;
                    // The SystemStatus column is only requested from version 80. Older versions
                    // get NaN at 1537 rather than a default of 0.
                    if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 80)
                    {
                        columnStatus = sensorTable.GetColumn("SystemStatus", 0);
                    }
                    YdfColumn columnMean = sensorTable.GetColumn("Vel_Mean", 0);
                    // VelXYZ and Vel are multi-component columns. The second GetColumn argument
                    // selects component 0 to 3.
                    YdfColumn columnVelocityX = sensorTable.GetColumn("VelXYZ", 0);
                    YdfColumn columnVelocityY = sensorTable.GetColumn("VelXYZ", 1);
                    YdfColumn columnVelocityZ = sensorTable.GetColumn("VelXYZ", 2);
                    YdfColumn columnVelocityE = sensorTable.GetColumn("VelXYZ", 3);
                    YdfColumn columnBeam1 = sensorTable.GetColumn("Vel", 0);
                    YdfColumn columnBeam2 = sensorTable.GetColumn("Vel", 1);
                    YdfColumn columnBeam3 = sensorTable.GetColumn("Vel", 2);
                    YdfColumn columnBeam4 = sensorTable.GetColumn("Vel", 3);

                    DoubleArray dataSampleNumber = new DoubleArray();
                    DoubleArray dataDepth = new DoubleArray();
                    DoubleArray dataStage = new DoubleArray();
                    DoubleArray dataFlow = new DoubleArray();
                    DoubleArray dataTemperature = new DoubleArray();
                    DoubleArray dataSoundSpeed = new DoubleArray();
                    DoubleArray dataPressure = new DoubleArray();
                    DoubleArray dataBatteryVoltage = new DoubleArray();
                    DoubleArray dataPitch = new DoubleArray();
                    DoubleArray dataRoll = new DoubleArray();
                    DoubleArray dataInWater = new DoubleArray();
                    DoubleArray dataStatus = new DoubleArray();
                    DoubleArray dataMean = new DoubleArray();
                    DoubleArray dataVelocityX = new DoubleArray();
                    DoubleArray dataVelocityY = new DoubleArray();
                    DoubleArray dataVelocityZ = new DoubleArray();
                    DoubleArray dataVelocityE = new DoubleArray();
                    DoubleArray dataBeam1 = new DoubleArray();
                    DoubleArray dataBeam2 = new DoubleArray();
                    DoubleArray dataBeam3 = new DoubleArray();
                    DoubleArray dataBeam4 = new DoubleArray();

                    // Each buffer is sized to hold every sample, although only the last entry is
                    // taken from it.
                    dataSampleNumber.Size = sensorCount;
                    dataDepth.Size = sensorCount;
                    dataStage.Size = sensorCount;
                    dataFlow.Size = sensorCount;
                    dataTemperature.Size = sensorCount;
                    dataSoundSpeed.Size = sensorCount;
                    dataPressure.Size = sensorCount;
                    dataBatteryVoltage.Size = sensorCount;
                    dataPitch.Size = sensorCount;
                    dataRoll.Size = sensorCount;
                    dataInWater.Size = sensorCount;
                    dataStatus.Size = sensorCount;
                    dataMean.Size = sensorCount;
                    dataVelocityX.Size = sensorCount;
                    dataVelocityY.Size = sensorCount;
                    dataVelocityZ.Size = sensorCount;
                    dataVelocityE.Size = sensorCount;
                    dataBeam1.Size = sensorCount;
                    dataBeam2.Size = sensorCount;
                    dataBeam3.Size = sensorCount;
                    dataBeam4.Size = sensorCount;

                    // SystemInWater is read first because the Flow handling below depends on it.
                    // It is not in the defaults list above, so a failed read leaves whatever the
                    // RealTimeData constructor assigned.
                    if (columnInWater.ReadDoubleArray(0, sensorCount, "", dataInWater))
                    {
                        realTimeData.SystemInWater = dataInWater[sensorCount - 1];
                    }

                    if (columnSampleNumber.ReadDoubleArray(0, sensorCount, "", dataSampleNumber))
                    {
                        realTimeData.SampleNumber = dataSampleNumber[sensorCount - 1];
                    }

                    if (sensorCount > 0)
                    {
                        // The time comes straight from the last sample record, with 13 as the last
                        // argument. A null value leaves Time at UswMinDate.
                        object time = sensorTable.get_Samples(sensorCount - 1).ReadFieldEx("SampleTime", 0, "", 13);

                        if (time != null)
                        {
                            // The unboxing cast throws if the field holds anything other than a
                            // DateTime.
                            realTimeData.Time = (DateTime)time;
                        }
                    }

                    if (columnDepth.ReadDoubleArray(0, sensorCount, "", dataDepth))
                    {
                        realTimeData.Depth = dataDepth[sensorCount - 1];
                    }

                    if (columnStage.ReadDoubleArray(0, sensorCount, "", dataStage))
                    {
                        realTimeData.Stage = dataStage[sensorCount - 1];
                    }

                    if (columnFlow.ReadDoubleArray(0, sensorCount, "", dataFlow))
                    {
                        realTimeData.Flow = dataFlow[sensorCount - 1];

                        // Flow is reported as NaN while SystemInWater reads 0, so a dry instrument
                        // never shows a flow value.
                        if (realTimeData.SystemInWater == 0)
                        {
                            realTimeData.Flow = double.NaN;
                        }
                    }

                    if (columnTemperature.ReadDoubleArray(0, sensorCount, "", dataTemperature))
                    {
                        realTimeData.Temperature = dataTemperature[sensorCount - 1];
                    }

                    // The version test runs first, so for older versions the null SoundSpeed
                    // column is skipped by short-circuit evaluation.
                    if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 2204 && columnSoundSpeed.ReadDoubleArray(0, sensorCount, "", dataSoundSpeed))
                    {
                        realTimeData.SoundSpeed = dataSoundSpeed[sensorCount - 1];
                    }

                    if (columnPressure.ReadDoubleArray(0, sensorCount, "", dataPressure))
                    {
                        realTimeData.Pressure = dataPressure[sensorCount - 1];
                    }

                    if (columnBatteryVoltage.ReadDoubleArray(0, sensorCount, "", dataBatteryVoltage))
                    {
                        realTimeData.BatteryVoltage = dataBatteryVoltage[sensorCount - 1];
                    }

                    if (columnPitch.ReadDoubleArray(0, sensorCount, "", dataPitch))
                    {
                        realTimeData.Pitch = dataPitch[sensorCount - 1];
                    }

                    if (columnRoll.ReadDoubleArray(0, sensorCount, "", dataRoll))
                    {
                        realTimeData.Roll = dataRoll[sensorCount - 1];
                    }

                    if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion >= 80)
                    {
                        // A failed read leaves SystemStatus at its default of 0 here, whereas
                        // versions below 80 get NaN.
                        if (columnStatus.ReadDoubleArray(0, sensorCount, "", dataStatus))
                        {
                            realTimeData.SystemStatus = dataStatus[sensorCount - 1];
                        }
                    }
                    else
                    {
                        realTimeData.SystemStatus = double.NaN;
                    }

                    if (columnMean.ReadDoubleArray(0, sensorCount, "", dataMean))
                    {
                        realTimeData.MeanVelocity = dataMean[sensorCount - 1];

                        // BadLong and BadShort are sentinel raw values. A reading equal to either
                        // becomes 0, because nan is never set to true, and it is not scaled. Any
                        // other reading is divided by 1000, so a raw 250 becomes 0.25.
                        if (realTimeData.MeanVelocity == BadLong || realTimeData.MeanVelocity == BadShort)
                        {
                            realTimeData.MeanVelocity = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.MeanVelocity = realTimeData.MeanVelocity / 1000.0;
                        }
                    }

                    if (columnVelocityX.ReadDoubleArray(0, sensorCount, "", dataVelocityX))
                    {
                        // The same handling as MeanVelocity applies: a sentinel value gives 0, and
                        // any other value is divided by 1000.
                        realTimeData.VelocityX = dataVelocityX[sensorCount - 1];

                        if (realTimeData.VelocityX == BadLong || realTimeData.VelocityX == BadShort)
                        {
                            realTimeData.VelocityX = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityX = realTimeData.VelocityX / 1000.0;
                        }
                    }

                    if (columnVelocityY.ReadDoubleArray(0, sensorCount, "", dataVelocityY))
                    {
                        realTimeData.VelocityY = dataVelocityY[sensorCount - 1];

                        if (realTimeData.VelocityY == BadLong || realTimeData.VelocityY == BadShort)
                        {
                            realTimeData.VelocityY = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityY = realTimeData.VelocityY / 1000.0;
                        }
                    }

                    if (columnVelocityZ.ReadDoubleArray(0, sensorCount, "", dataVelocityZ))
                    {
                        realTimeData.VelocityZ = dataVelocityZ[sensorCount - 1];

                        if (realTimeData.VelocityZ == BadLong || realTimeData.VelocityZ == BadShort)
                        {
                            realTimeData.VelocityZ = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityZ = realTimeData.VelocityZ / 1000.0;
                        }
                    }

                    if (columnVelocityE.ReadDoubleArray(0, sensorCount, "", dataVelocityE))
                    {
                        // The fourth VelXYZ component gets the same sentinel test and scaling as
                        // X, Y and Z.
                        realTimeData.VelocityE = dataVelocityE[sensorCount - 1];

                        if (realTimeData.VelocityE == BadLong || realTimeData.VelocityE == BadShort)
                        {
                            realTimeData.VelocityE = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityE = realTimeData.VelocityE / 1000.0;
                        }
                    }

                    if (columnBeam1.ReadDoubleArray(0, sensorCount, "", dataBeam1))
                    {
                        // The four beam velocities use the same sentinel and scaling rules, so a
                        // raw 1500 becomes 1.5.
                        realTimeData.VelocityBeam1 = dataBeam1[sensorCount - 1];

                        if (realTimeData.VelocityBeam1 == BadLong || realTimeData.VelocityBeam1 == BadShort)
                        {
                            realTimeData.VelocityBeam1 = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityBeam1 = realTimeData.VelocityBeam1 / 1000.0;
                        }
                    }

                    if (columnBeam2.ReadDoubleArray(0, sensorCount, "", dataBeam2))
                    {
                        realTimeData.VelocityBeam2 = dataBeam2[sensorCount - 1];

                        if (realTimeData.VelocityBeam2 == BadLong || realTimeData.VelocityBeam2 == BadShort)
                        {
                            realTimeData.VelocityBeam2 = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityBeam2 = realTimeData.VelocityBeam2 / 1000.0;
                        }
                    }

                    if (columnBeam3.ReadDoubleArray(0, sensorCount, "", dataBeam3))
                    {
                        realTimeData.VelocityBeam3 = dataBeam3[sensorCount - 1];

                        if (realTimeData.VelocityBeam3 == BadLong || realTimeData.VelocityBeam3 == BadShort)
                        {
                            realTimeData.VelocityBeam3 = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityBeam3 = realTimeData.VelocityBeam3 / 1000.0;
                        }
                    }

                    if (columnBeam4.ReadDoubleArray(0, sensorCount, "", dataBeam4))
                    {
                        realTimeData.VelocityBeam4 = dataBeam4[sensorCount - 1];

                        if (realTimeData.VelocityBeam4 == BadLong || realTimeData.VelocityBeam4 == BadShort)
                        {
                            realTimeData.VelocityBeam4 = nan ? double.NaN : 0;
                        }
                        else
                        {
                            realTimeData.VelocityBeam4 = realTimeData.VelocityBeam4 / 1000.0;
                        }
                    }
   
                    // Versions below 2201 fill the per-cell arrays from the Cell01 to Cell10
                    // columns of the realtime table instead of the profile packet.
                    if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion < 2201)
                    {
                        // There are ten slots, one for each CellNN column. valueCellNumber,
                        // valueVx_01Meters and valueVy_01Meters are the three arrays assigned to
                        // the result.
                        double[] valueCellNumber = new double[10];
                        double[] valueVx_01Meters = new double[10];
                        double[] valueVy_01Meters = new double[10];
                        double[] valueAmp1 = new double[10];
                        double[] valueAmp2 = new double[10];

                    // Component 0 of each CellNN column feeds VelocityCellNumber, component 1
                    // feeds VelocityCellX and component 2 feeds VelocityCellY.
                    YdfColumn columnCell01_vx = realsDataSession.GetColumn("Cell01", 0);
                    YdfColumn columnCell01_vy = realsDataSession.GetColumn("Cell01", 1);
                    YdfColumn columnCell01_vz = realsDataSession.GetColumn("Cell01", 2);
                    YdfColumn columnCell01_vx2 = realsDataSession.GetColumn("Cell01", 3);
                    YdfColumn columnCell01_vy2 = realsDataSession.GetColumn("Cell01", 4);
                    YdfColumn columnCell01_vz2 = realsDataSession.GetColumn("Cell01", 5);
                    YdfColumn columnCell01_error = realsDataSession.GetColumn("Cell01", 6);
                    YdfColumn columnCell01_avx1 = realsDataSession.GetColumn("Cell01", 7);
                    YdfColumn columnCell01_avx2 = realsDataSession.GetColumn("Cell01", 8);

                    YdfColumn columnCell02_vx = realsDataSession.GetColumn("Cell02", 0);
                    YdfColumn columnCell02_vy = realsDataSession.GetColumn("Cell02", 1);
                    YdfColumn columnCell02_vz = realsDataSession.GetColumn("Cell02", 2);
                    YdfColumn columnCell02_vx2 = realsDataSession.GetColumn("Cell02", 3);
                    YdfColumn columnCell02_vy2 = realsDataSession.GetColumn("Cell02", 4);
                    YdfColumn columnCell02_vz2 = realsDataSession.GetColumn("Cell02", 5);
                    YdfColumn columnCell02_error = realsDataSession.GetColumn("Cell02", 6);
                    YdfColumn columnCell02_avx1 = realsDataSession.GetColumn("Cell02", 7);
                    YdfColumn columnCell02_avx2 = realsDataSession.GetColumn("Cell02", 8);

                    YdfColumn columnCell03_vx = realsDataSession.GetColumn("Cell03", 0);
                    YdfColumn columnCell03_vy = realsDataSession.GetColumn("Cell03", 1);
                    YdfColumn columnCell03_vz = realsDataSession.GetColumn("Cell03", 2);
                    YdfColumn columnCell03_vx2 = realsDataSession.GetColumn("Cell03", 3);
                    YdfColumn columnCell03_vy2 = realsDataSession.GetColumn("Cell03", 4);
                    YdfColumn columnCell03_vz2 = realsDataSession.GetColumn("Cell03", 5);
                    YdfColumn columnCell03_error = realsDataSession.GetColumn("Cell03", 6);
                    YdfColumn columnCell03_avx1 = realsDataSession.GetColumn("Cell03", 7);
                    YdfColumn columnCell03_avx2 = realsDataSession.GetColumn("Cell03", 8);

                    YdfColumn columnCell04_vx = realsDataSession.GetColumn("Cell04", 0);
                    YdfColumn columnCell04_vy = realsDataSession.GetColumn("Cell04", 1);
                    YdfColumn columnCell04_vz = realsDataSession.GetColumn("Cell04", 2);
                    YdfColumn columnCell04_vx2 = realsDataSession.GetColumn("Cell04", 3);
                    YdfColumn columnCell04_vy2 = realsDataSession.GetColumn("Cell04", 4);
                    YdfColumn columnCell04_vz2 = realsDataSession.GetColumn("Cell04", 5);
                    YdfColumn columnCell04_error = realsDataSession.GetColumn("Cell04", 6);
                    YdfColumn columnCell04_avx1 = realsDataSession.GetColumn("Cell04", 7);
                    YdfColumn columnCell04_avx2 = realsDataSession.GetColumn("Cell04", 8);

                    YdfColumn columnCell05_vx = realsDataSession.GetColumn("Cell05", 0);
                    YdfColumn columnCell05_vy = realsDataSession.GetColumn("Cell05", 1);
                    YdfColumn columnCell05_vz = realsDataSession.GetColumn("Cell05", 2);
                    YdfColumn columnCell05_vx2 = realsDataSession.GetColumn("Cell05", 3);
                    YdfColumn columnCell05_vy2 = realsDataSession.GetColumn("Cell05", 4);
                    YdfColumn columnCell05_vz2 = realsDataSession.GetColumn("Cell05", 5);
                    YdfColumn columnCell05_error = realsDataSession.GetColumn("Cell05", 6);
                    YdfColumn columnCell05_avx1 = realsDataSession.GetColumn("Cell05", 7);
                    YdfColumn columnCell05_avx2 = realsDataSession.GetColumn("Cell05", 8);

                    YdfColumn columnCell06_vx = realsDataSession.GetColumn("Cell06", 0);
                    YdfColumn columnCell06_vy = realsDataSession.GetColumn("Cell06", 1);
                    YdfColumn columnCell06_vz = realsDataSession.GetColumn("Cell06", 2);
                    YdfColumn columnCell06_vx2 = realsDataSession.GetColumn("Cell06", 3);
                    YdfColumn columnCell06_vy2 = realsDataSession.GetColumn("Cell06", 4);
                    YdfColumn columnCell06_vz2 = realsDataSession.GetColumn("Cell06", 5);
                    YdfColumn columnCell06_error = realsDataSession.GetColumn("Cell06", 6);
                    YdfColumn columnCell06_avx1 = realsDataSession.GetColumn("Cell06", 7);
                    YdfColumn columnCell06_avx2 = realsDataSession.GetColumn("Cell06", 8);

                    YdfColumn columnCell07_vx = realsDataSession.GetColumn("Cell07", 0);
                    YdfColumn columnCell07_vy = realsDataSession.GetColumn("Cell07", 1);
                    YdfColumn columnCell07_vz = realsDataSession.GetColumn("Cell07", 2);
                    YdfColumn columnCell07_vx2 = realsDataSession.GetColumn("Cell07", 3);
                    YdfColumn columnCell07_vy2 = realsDataSession.GetColumn("Cell07", 4);
                    YdfColumn columnCell07_vz2 = realsDataSession.GetColumn("Cell07", 5);
                    YdfColumn columnCell07_error = realsDataSession.GetColumn("Cell07", 6);
                    YdfColumn columnCell07_avx1 = realsDataSession.GetColumn("Cell07", 7);
                    YdfColumn columnCell07_avx2 = realsDataSession.GetColumn("Cell07", 8);

                    YdfColumn columnCell08_vx = realsDataSession.GetColumn("Cell08", 0);
                    YdfColumn columnCell08_vy = realsDataSession.GetColumn("Cell08", 1);
                    YdfColumn columnCell08_vz = realsDataSession.GetColumn("Cell08", 2);
                    YdfColumn columnCell08_vx2 = realsDataSession.GetColumn("Cell08", 3);
                    YdfColumn columnCell08_vy2 = realsDataSession.GetColumn("Cell08", 4);
                    YdfColumn columnCell08_vz2 = realsDataSession.GetColumn("Cell08", 5);
                    YdfColumn columnCell08_error = realsDataSession.GetColumn("Cell08", 6);
                    YdfColumn columnCell08_avx1 = realsDataSession.GetColumn("Cell08", 7);
                    YdfColumn columnCell08_avx2 = realsDataSession.GetColumn("Cell08", 8);

                    YdfColumn columnCell09_vx = realsDataSession.GetColumn("Cell09", 0);
                    YdfColumn columnCell09_vy = realsDataSession.GetColumn("Cell09", 1);
                    YdfColumn columnCell09_vz = realsDataSession.GetColumn("Cell09", 2);
                    YdfColumn columnCell09_vx2 = realsDataSession.GetColumn("Cell09", 3);
                    YdfColumn columnCell09_vy2 = realsDataSession.GetColumn("Cell09", 4);
                    YdfColumn columnCell09_vz2 = realsDataSession.GetColumn("Cell09", 5);
                    YdfColumn columnCell09_error = realsDataSession.GetColumn("Cell09", 6);
                    YdfColumn columnCell09_avx1 = realsDataSession.GetColumn("Cell09", 7);
                    YdfColumn columnCell09_avx2 = realsDataSession.GetColumn("Cell09", 8);

                    YdfColumn columnCell10_vx = realsDataSession.GetColumn("Cell10", 0);
                    YdfColumn columnCell10_vy = realsDataSession.GetColumn("Cell10", 1);
                    YdfColumn columnCell10_vz = realsDataSession.GetColumn("Cell10", 2);
                    YdfColumn columnCell10_vx2 = realsDataSession.GetColumn("Cell10", 3);
                    YdfColumn columnCell10_vy2 = realsDataSession.GetColumn("Cell10", 4);
                    YdfColumn columnCell10_vz2 = realsDataSession.GetColumn("Cell10", 5);
                    YdfColumn columnCell10_error = realsDataSession.GetColumn("Cell10", 6);
                    YdfColumn columnCell10_avx1 = realsDataSession.GetColumn("Cell10", 7);
                    YdfColumn columnCell10_avx2 = realsDataSession.GetColumn("Cell10", 8);

                    DoubleArray data_Cell01_vx = new DoubleArray();
                    DoubleArray data_Cell01_vy = new DoubleArray();
                    DoubleArray data_Cell01_vz = new DoubleArray();
                    DoubleArray data_Cell01_vx2 = new DoubleArray();
                    DoubleArray data_Cell01_vy2 = new DoubleArray();
                    DoubleArray data_Cell01_vz2 = new DoubleArray();
                    DoubleArray data_Cell01_error = new DoubleArray();
                    DoubleArray data_Cell01_avx1 = new DoubleArray();
                    DoubleArray data_Cell01_avx2 = new DoubleArray();

                    DoubleArray data_Cell02_vx = new DoubleArray();
                    DoubleArray data_Cell02_vy = new DoubleArray();
                    DoubleArray data_Cell02_vz = new DoubleArray();
                    DoubleArray data_Cell02_vx2 = new DoubleArray();
                    DoubleArray data_Cell02_vy2 = new DoubleArray();
                    DoubleArray data_Cell02_vz2 = new DoubleArray();
                    DoubleArray data_Cell02_error = new DoubleArray();
                    DoubleArray data_Cell02_avx1 = new DoubleArray();
                    DoubleArray data_Cell02_avx2 = new DoubleArray();

                    DoubleArray data_Cell03_vx = new DoubleArray();
                    DoubleArray data_Cell03_vy = new DoubleArray();
                    DoubleArray data_Cell03_vz = new DoubleArray();
                    DoubleArray data_Cell03_vx2 = new DoubleArray();
                    DoubleArray data_Cell03_vy2 = new DoubleArray();
                    DoubleArray data_Cell03_vz2 = new DoubleArray();
                    DoubleArray data_Cell03_error = new DoubleArray();
                    DoubleArray data_Cell03_avx1 = new DoubleArray();
                    DoubleArray data_Cell03_avx2 = new DoubleArray();

                    DoubleArray data_Cell04_vx = new DoubleArray();
                    DoubleArray data_Cell04_vy = new DoubleArray();
                    DoubleArray data_Cell04_vz = new DoubleArray();
                    DoubleArray data_Cell04_vx2 = new DoubleArray();
                    DoubleArray data_Cell04_vy2 = new DoubleArray();
                    DoubleArray data_Cell04_vz2 = new DoubleArray();
                    DoubleArray data_Cell04_error = new DoubleArray();
                    DoubleArray data_Cell04_avx1 = new DoubleArray();
                    DoubleArray data_Cell04_avx2 = new DoubleArray();

                    DoubleArray data_Cell05_vx = new DoubleArray();
                    DoubleArray data_Cell05_vy = new DoubleArray();
                    DoubleArray data_Cell05_vz = new DoubleArray();
                    DoubleArray data_Cell05_vx2 = new DoubleArray();
                    DoubleArray data_Cell05_vy2 = new DoubleArray();
                    DoubleArray data_Cell05_vz2 = new DoubleArray();
                    DoubleArray data_Cell05_error = new DoubleArray();
                    DoubleArray data_Cell05_avx1 = new DoubleArray();
                    DoubleArray data_Cell05_avx2 = new DoubleArray();

                    DoubleArray data_Cell06_vx = new DoubleArray();
                    DoubleArray data_Cell06_vy = new DoubleArray();
                    DoubleArray data_Cell06_vz = new DoubleArray();
                    DoubleArray data_Cell06_vx2 = new DoubleArray();
                    DoubleArray data_Cell06_vy2 = new DoubleArray();
                    DoubleArray data_Cell06_vz2 = new DoubleArray();
                    DoubleArray data_Cell06_error = new DoubleArray();
                    DoubleArray data_Cell06_avx1 = new DoubleArray();
                    DoubleArray data_Cell06_avx2 = new DoubleArray();

                    DoubleArray data_Cell07_vx = new DoubleArray();
                    DoubleArray data_Cell07_vy = new DoubleArray();
                    DoubleArray data_Cell07_vz = new DoubleArray();
                    DoubleArray data_Cell07_vx2 = new DoubleArray();
                    DoubleArray data_Cell07_vy2 = new DoubleArray();
                    DoubleArray data_Cell07_vz2 = new DoubleArray();
                    DoubleArray data_Cell07_error = new DoubleArray();
                    DoubleArray data_Cell07_avx1 = new DoubleArray();
                    DoubleArray data_Cell07_avx2 = new DoubleArray();

                    DoubleArray data_Cell08_vx = new DoubleArray();
                    DoubleArray data_Cell08_vy = new DoubleArray();
                    DoubleArray data_Cell08_vz = new DoubleArray();
                    DoubleArray data_Cell08_vx2 = new DoubleArray();
                    DoubleArray data_Cell08_vy2 = new DoubleArray();
                    DoubleArray data_Cell08_vz2 = new DoubleArray();
                    DoubleArray data_Cell08_error = new DoubleArray();
                    DoubleArray data_Cell08_avx1 = new DoubleArray();
                    DoubleArray data_Cell08_avx2 = new DoubleArray();

                    DoubleArray data_Cell09_vx = new DoubleArray();
                    DoubleArray data_Cell09_vy = new DoubleArray();
                    DoubleArray data_Cell09_vz = new DoubleArray();
                    DoubleArray data_Cell09_vx2 = new DoubleArray();
                    DoubleArray data_Cell09_vy2 = new DoubleArray();
                    DoubleArray data_Cell09_vz2 = new DoubleArray();
                    DoubleArray data_Cell09_error = new DoubleArray();
                    DoubleArray data_Cell09_avx1 = new DoubleArray();
                    DoubleArray data_Cell09_avx2 = new DoubleArray();

                    DoubleArray data_Cell10_vx = new DoubleArray();
                    DoubleArray data_Cell10_vy = new DoubleArray();
                    DoubleArray data_Cell10_vz = new DoubleArray();
                    DoubleArray data_Cell10_vx2 = new DoubleArray();
                    DoubleArray data_Cell10_vy2 = new DoubleArray();
                    DoubleArray data_Cell10_vz2 = new DoubleArray();
                    DoubleArray data_Cell10_error = new DoubleArray();
                    DoubleArray data_Cell10_avx1 = new DoubleArray();
                    DoubleArray data_Cell10_avx2 = new DoubleArray();

                    // Buffer sizes use the sensor table's sample count, and every read below takes
                    // the entry at sensorCount − 1.
                    data_Cell01_vx.Size = sensorCount;
                    data_Cell01_vy.Size = sensorCount;
                    data_Cell01_vz.Size = sensorCount;
                    data_Cell01_vx2.Size = sensorCount;
                    data_Cell01_vy2.Size = sensorCount;
                    data_Cell01_vz2.Size = sensorCount;
                    data_Cell01_error.Size = sensorCount;
                    data_Cell01_avx1.Size = sensorCount;
                    data_Cell01_avx2.Size = sensorCount;

                    data_Cell02_vx.Size = sensorCount;
                    data_Cell02_vy.Size = sensorCount;
                    data_Cell02_vz.Size = sensorCount;
                    data_Cell02_vx2.Size = sensorCount;
                    data_Cell02_vy2.Size = sensorCount;
                    data_Cell02_vz2.Size = sensorCount;
                    data_Cell02_error.Size = sensorCount;
                    data_Cell02_avx1.Size = sensorCount;
                    data_Cell02_avx2.Size = sensorCount;

                    data_Cell03_vx.Size = sensorCount;
                    data_Cell03_vy.Size = sensorCount;
                    data_Cell03_vz.Size = sensorCount;
                    data_Cell03_vx2.Size = sensorCount;
                    data_Cell03_vy2.Size = sensorCount;
                    data_Cell03_vz2.Size = sensorCount;
                    data_Cell03_error.Size = sensorCount;
                    data_Cell03_avx1.Size = sensorCount;
                    data_Cell03_avx2.Size = sensorCount;

                    data_Cell04_vx.Size = sensorCount;
                    data_Cell04_vy.Size = sensorCount;
                    data_Cell04_vz.Size = sensorCount;
                    data_Cell04_vx2.Size = sensorCount;
                    data_Cell04_vy2.Size = sensorCount;
                    data_Cell04_vz2.Size = sensorCount;
                    data_Cell04_error.Size = sensorCount;
                    data_Cell04_avx1.Size = sensorCount;
                    data_Cell04_avx2.Size = sensorCount;

                    data_Cell05_vx.Size = sensorCount;
                    data_Cell05_vy.Size = sensorCount;
                    data_Cell05_vz.Size = sensorCount;
                    data_Cell05_vx2.Size = sensorCount;
                    data_Cell05_vy2.Size = sensorCount;
                    data_Cell05_vz2.Size = sensorCount;
                    data_Cell05_error.Size = sensorCount;
                    data_Cell05_avx1.Size = sensorCount;
                    data_Cell05_avx2.Size = sensorCount;

                    data_Cell06_vx.Size = sensorCount;
                    data_Cell06_vy.Size = sensorCount;
                    data_Cell06_vz.Size = sensorCount;
                    data_Cell06_vx2.Size = sensorCount;
                    data_Cell06_vy2.Size = sensorCount;
                    data_Cell06_vz2.Size = sensorCount;
                    data_Cell06_error.Size = sensorCount;
                    data_Cell06_avx1.Size = sensorCount;
                    data_Cell06_avx2.Size = sensorCount;

                    data_Cell07_vx.Size = sensorCount;
                    data_Cell07_vy.Size = sensorCount;
                    data_Cell07_vz.Size = sensorCount;
                    data_Cell07_vx2.Size = sensorCount;
                    data_Cell07_vy2.Size = sensorCount;
                    data_Cell07_vz2.Size = sensorCount;
                    data_Cell07_error.Size = sensorCount;
                    data_Cell07_avx1.Size = sensorCount;
                    data_Cell07_avx2.Size = sensorCount;

                    data_Cell08_vx.Size = sensorCount;
                    data_Cell08_vy.Size = sensorCount;
                    data_Cell08_vz.Size = sensorCount;
                    data_Cell08_vx2.Size = sensorCount;
                    data_Cell08_vy2.Size = sensorCount;
                    data_Cell08_vz2.Size = sensorCount;
                    data_Cell08_error.Size = sensorCount;
                    data_Cell08_avx1.Size = sensorCount;
                    data_Cell08_avx2.Size = sensorCount;

                    data_Cell09_vx.Size = sensorCount;
                    data_Cell09_vy.Size = sensorCount;
                    data_Cell09_vz.Size = sensorCount;
                    data_Cell09_vx2.Size = sensorCount;
                    data_Cell09_vy2.Size = sensorCount;
                    data_Cell09_vz2.Size = sensorCount;
                    data_Cell09_error.Size = sensorCount;
                    data_Cell09_avx1.Size = sensorCount;
                    data_Cell09_avx2.Size = sensorCount;

                    data_Cell10_vx.Size = sensorCount;
                    data_Cell10_vy.Size = sensorCount;
                    data_Cell10_vz.Size = sensorCount;
                    data_Cell10_vx2.Size = sensorCount;
                    data_Cell10_vy2.Size = sensorCount;
                    data_Cell10_vz2.Size = sensorCount;
                    data_Cell10_error.Size = sensorCount;
                    data_Cell10_avx1.Size = sensorCount;
                    data_Cell10_avx2.Size = sensorCount;

                        // pos is the slot the next value goes into. It is reset to 0 before each
                        // of the three passes.
                        int pos = 0;

                        // The per-cell values are only read from version 180. Older versions
                        // return ten zeroed entries.
                        if ((RealTimeSession.sensorInfo.SystemInfo as YcpSystemInfo).InstrumentVersion > 179)
                        {
                            pos = 0;

                            if (columnCell01_vx.ReadDoubleArray(0, sensorCount, "", data_Cell01_vx))
                            {
                                // The first successful read fills slot 0 without moving pos, and
                                // each later read moves pos before writing. If Cell01 fails, slot
                                // 0 stays 0 and Cell02 still lands in slot 1. A raw 12 becomes
                                // 120.
                                valueCellNumber[pos] = data_Cell01_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    // Cell positions are the raw value times 10, unless the raw
                                    // value is BadLong, which becomes NaN.
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            // pos advances only when a column read succeeds. A failed read
                            // therefore packs the later cells one slot lower rather than leaving a
                            // gap.
                            if (columnCell02_vx.ReadDoubleArray(0, sensorCount, "", data_Cell02_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell02_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell03_vx.ReadDoubleArray(0, sensorCount, "", data_Cell03_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell03_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell04_vx.ReadDoubleArray(0, sensorCount, "", data_Cell04_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell04_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell05_vx.ReadDoubleArray(0, sensorCount, "", data_Cell05_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell05_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell06_vx.ReadDoubleArray(0, sensorCount, "", data_Cell06_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell06_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell07_vx.ReadDoubleArray(0, sensorCount, "", data_Cell07_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell07_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell08_vx.ReadDoubleArray(0, sensorCount, "", data_Cell08_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell08_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell09_vx.ReadDoubleArray(0, sensorCount, "", data_Cell09_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell09_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            if (columnCell10_vx.ReadDoubleArray(0, sensorCount, "", data_Cell10_vx))
                            {
                                pos++;
                                valueCellNumber[pos] = data_Cell10_vx[sensorCount - 1];

                                if (valueCellNumber[pos] == BadLong)
                                {
                                    valueCellNumber[pos] = double.NaN;
                                }
                                else
                                {
                                    valueCellNumber[pos] = valueCellNumber[pos] * 10;
                                }
                            }

                            pos = 0;

                            if (columnCell01_vy.ReadDoubleArray(0, sensorCount, "", data_Cell01_vy))
                            {
                                valueVx_01Meters[pos] = data_Cell01_vy[sensorCount - 1];

                                // Velocities become NaN when the value is BadLong, or when the
                                // system is out of water and dummy output data is disabled.
                                // Otherwise they are scaled by 0.001, so a raw 300 becomes 0.3.
                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell02_vy.ReadDoubleArray(0, sensorCount, "", data_Cell02_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell02_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell03_vy.ReadDoubleArray(0, sensorCount, "", data_Cell03_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell03_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell04_vy.ReadDoubleArray(0, sensorCount, "", data_Cell04_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell04_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell05_vy.ReadDoubleArray(0, sensorCount, "", data_Cell05_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell05_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell06_vy.ReadDoubleArray(0, sensorCount, "", data_Cell06_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell06_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell07_vy.ReadDoubleArray(0, sensorCount, "", data_Cell07_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell07_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell08_vy.ReadDoubleArray(0, sensorCount, "", data_Cell08_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell08_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell09_vy.ReadDoubleArray(0, sensorCount, "", data_Cell09_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell09_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell10_vy.ReadDoubleArray(0, sensorCount, "", data_Cell10_vy))
                            {
                                pos++;
                                valueVx_01Meters[pos] = data_Cell10_vy[sensorCount - 1];

                                if (valueVx_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVx_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVx_01Meters[pos] = valueVx_01Meters[pos] * 0.001;
                                }
                            }

                            pos = 0;

                            // The third pass fills VelocityCellY from component 2, with the same
                            // NaN and 0.001 scaling rules as the X pass.
                            if (columnCell01_vz.ReadDoubleArray(0, sensorCount, "", data_Cell01_vz))
                            {
                                valueVy_01Meters[pos] = data_Cell01_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell02_vz.ReadDoubleArray(0, sensorCount, "", data_Cell02_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell02_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell03_vz.ReadDoubleArray(0, sensorCount, "", data_Cell03_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell03_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell04_vz.ReadDoubleArray(0, sensorCount, "", data_Cell04_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell04_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell05_vz.ReadDoubleArray(0, sensorCount, "", data_Cell05_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell05_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell06_vz.ReadDoubleArray(0, sensorCount, "", data_Cell06_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell06_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell07_vz.ReadDoubleArray(0, sensorCount, "", data_Cell07_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell07_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell08_vz.ReadDoubleArray(0, sensorCount, "", data_Cell08_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell08_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell09_vz.ReadDoubleArray(0, sensorCount, "", data_Cell09_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell09_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }

                            if (columnCell10_vz.ReadDoubleArray(0, sensorCount, "", data_Cell10_vz))
                            {
                                pos++;
                                valueVy_01Meters[pos] = data_Cell10_vz[sensorCount - 1];

                                if (valueVy_01Meters[pos] == BadLong || (realTimeData.SystemInWater == 0 && enableDummyOutputData < 1))
                                {
                                    valueVy_01Meters[pos] = double.NaN;
                                }
                                else
                                {
                                    valueVy_01Meters[pos] = valueVy_01Meters[pos] * 0.001;
                                }
                            }
                        }
                        // In this path the arrays always have ten entries, whatever number of
                        // cells actually read successfully.
                        realTimeData.VelocityCellNumber = valueCellNumber;
                        realTimeData.VelocityCellX = valueVx_01Meters;
                        realTimeData.VelocityCellY = valueVy_01Meters;

                    }           
                }
            }
            // Returned on every path. Nothing in this method catches exceptions, so a failing C3
            // call reaches the caller.
            return realTimeData;
        }

        public bool GetIqTime(out DateTime iqTime)
        {
            object obj = RealTimeSession.ycp.GetSimpleVarValue("Time", 10000);
            double dtDifferenceUs = 0;

            try
            {
                // Any exception while reading system info, including a null result from the
                // as-cast, gives a zero offset.
                dtDifferenceUs = (RealTimeSession.ycp.ReadSystemInfo() as YcpSystemInfo).TimeDifferenceUs;
            }
            catch (System.Exception e)
            {
                dtDifferenceUs = 0;
            }

            // On success the instrument's own clock is returned. Otherwise an estimate is built
            // from the local time and the stored time difference, and the method returns false.
            if (obj != null)
            {
                iqTime = (DateTime)obj;
                return true;
            }
            else
            {
                // TimeDifferenceUs is in microseconds, and dividing by 1000 gives milliseconds. An
                // offset of 2,500,000 moves the estimate 2.5 seconds ahead of local time.
                iqTime = DateTime.Now.AddMilliseconds(dtDifferenceUs / 1000.0);
                return false;
            }
        }


        public bool SetIqTime(DateTime iqTime)
        {
            // Writes the Time variable with a 10000 timeout and returns the library's success flag
            // unchanged.
            bool b = RealTimeSession.ycp.SetSimpleVarValue("Time", iqTime, 10000);
            return b;
        }

        public bool ResetSystem()
        {
            // This is the same session reset that ConnectRealTimeSession uses when no system info
            // arrives after Connect.
            bool success = RealTimeSession.ResetFirmware();
            return success;
        }

        public bool ResetToFactoryDefaults()
        {
            byte b = 0;
            RealTimeSession.ycp.SendCommand("ResetCfg", 0, ref b, 0);

            // The configuration reset is followed by a firmware reset, and only the result of the
            // firmware reset is returned.
            RealTimeSession.ycp.WaitForResultPacket(0, 10000);

            return ResetSystem();
        }

        /// <summary>
        /// Sends FlsRunFirmware and waits up to 10000 for a reply, but returns true whether or not
        /// a reply arrives.
        /// </summary>
        public bool StartFirmware()
        {
            byte b = 0;
            RealTimeSession.ycp.SendCommand("FlsRunFirmware", 0, ref b, 0);
            RealTimeSession.ycp.WaitForResultPacket(0, 10000); 
            return true;
        }

        /// <summary>
        /// Downloads one recorder file to its mapped local path. Returns true when the local copy
        /// is already complete or the transfer succeeds. On failure it records the local size in
        /// fileInfo.BytesAlreadyDownloaded and returns false. Exceptions from the transfer
        /// propagate after the handler is detached.
        /// </summary>
        public bool DownloadFile(DeviceFileInfo fileInfo, OperationStatusHandler statusHandler)
        {
            // A name that cannot be mapped throws here and reaches the caller, unlike
            // GetNewFilesList, which shows a message and skips the file.
            string localFileName = GlobalUtilities.GetDownloadFileLocation(_downloadedFilesFolder, fileInfo.Name);

            bool fileAlreadyExists = File.Exists(localFileName);

            long localFileSize = fileAlreadyExists ? new FileInfo(localFileName).Length : 0;

            // A local file at least as large as the recorder copy counts as already downloaded,
            // and no transfer happens.
            if (localFileSize >= fileInfo.Size)
            {
                return true;
            }

            // The folder is only created once a transfer is actually about to start.
            GlobalUtilities.CreateFolderForFileIfNeeded(localFileName);

            bool createdYdf = false;

            if (RealTimeSession.yfs == null)
            {
                // This follows the same temporary file-system pattern as FormatMemory, and the
                // finally block removes the object again.
                RealTimeSession.yfs = new YfsMasterClass();
                RealTimeSession.yfs.Init(RealTimeSession.ycp);

                createdYdf = true;
            }

            RealTimeSession.yfs.StatusHandler = statusHandler;

            try
            {
                bool success = RealTimeSession.yfs.DownloadFile(fileInfo.Name, localFileName, true);

                if (!success)
                {
                    // After a failed transfer, the bytes saved so far are recorded so that the
                    // next attempt can resume.
                    fileInfo.BytesAlreadyDownloaded = File.Exists(localFileName) ? new FileInfo(localFileName).Length : 0;

                    return false;
                }

                return true;
            }
            finally
            {
                // The handler is detached after success, failure or an exception from the
                // transfer.
                RealTimeSession.yfs.StatusHandler = null;

                if (createdYdf)
                {
                    RealTimeSession.yfs = null;
                }
            }
        }

        public void UpdateDeviceConfiguration()
        {
            // Writes the configuration held in the current snapshot back to the instrument. Unlike
            // ReplaceDeviceConfiguration, it does not refresh the snapshot afterwards.
            DeviceInfo.DeviceConfiguration.SaveToDevice(RealTimeSession);
        }

        public void ReplaceDeviceConfiguration(DeviceConfiguration deviceConfiguration)
        {
            // Saving first and then refreshing makes DeviceInfo reflect the instrument after the
            // write. The refresh reconnects and can throw NonfatalApplicationException.
            deviceConfiguration.SaveToDevice(RealTimeSession);

            RefreshDeviceInfoSnapshot();
        }

        public bool UpgradeFirmware(string firmwareFilePath, OperationStatusHandler statusHandler)
        {
            // The whole file is read into memory and passed as a single variant.
            return UpgradeFirmware(new[] { new UpgradeFirmwareFileInfo { FileData = File.ReadAllBytes(firmwareFilePath) } }, statusHandler);
        }

        public bool UpgradeFirmware(UpgradeFirmwareFileInfo[] firmwareVariants, OperationStatusHandler statusHandler)
        {
            RealTimeSession.SetStatusHandler(statusHandler);

            bool success = false;

            // Each firmware variant is tried in turn through a temporary file, which is always
            // deleted. The loop stops at the first variant that does not raise an FPGA upgrade
            // error, and the result of the last attempt is returned.
            foreach (UpgradeFirmwareFileInfo fileInfo in firmwareVariants)
            {
                // Clearing the flag before each attempt makes FpgaUpgradeErrorOccurred reflect
                // only the current variant.
                statusHandler.ClearFpgaError();

                // GetTempFileName creates an empty file, which is then overwritten with the
                // variant's bytes.
                string fileName = Path.GetTempFileName();

                File.WriteAllBytes(fileName, fileInfo.FileData);

                try
                {
                    success = RealTimeSession.UpgradeFirmware(fileName, "");
                }
                finally
                {
                    try
                    {
                        // A failure to delete is ignored, so it cannot replace the upgrade result
                        // with an exception.
                        File.Delete(fileName);
                    }
                    catch
                    { }
                }

                // For example, with three variants where the first raises an FPGA error and the
                // second does not, the third is never tried and the second attempt's result is
                // returned.
                if (!statusHandler.FpgaUpgradeErrorOccurred)
                {
                    break;
                }
            }

            // With an empty array the loop never runs and false is returned.
            return success;
        }

        public bool LoadIqConfigurationFile(string filePath, OperationStatusHandler statusHandler)
        {
            RealTimeSession.SetStatusHandler(statusHandler);

            // The status handler was attached to the session before the loader is created, so
            // FirstReportedError covers errors raised during the upload.
            ConfigLoader configLoader = new ConfigLoader();
            configLoader.UseResetCfg = true;
            configLoader.RealtimeSession = RealTimeSession;

            // The upload only counts as successful if the status handler also reported no error.
            bool success = configLoader.UploadConfigFile(filePath) && (statusHandler.FirstReportedError == null);

            return success;
        }

        public bool SaveIqConfigurationFile(string filePath, OperationStatusHandler statusHandler)
        {
            RealTimeSession.SetStatusHandler(statusHandler);

            try
            {
                ConfigLoader configLoader = new ConfigLoader();
                configLoader.UseResetCfg = true;
                configLoader.RealtimeSession = RealTimeSession;

                SaveConfigParams configParams = new SaveConfigParams();

                // Configuration, info and setup are saved, and the output format is left out.
                configParams.saveCfg = true;
                configParams.saveInfo = true;
                configParams.saveOutputFormat = false;
                configParams.saveSetup = true;

                bool success = configLoader.SaveConfigFile(filePath, configParams, RealTimeSession.sensorInfo) && (statusHandler.FirstReportedError == null);

                // Every comma in the saved file is replaced with a dot, so that decimal values
                // written under comma-decimal cultures read back. Commas used for any other
                // purpose are replaced as well.
                if(success)
                {
                    // intl fix -- replace ',' with '.' in every line of the saved configuration file
                    string[] lines = File.ReadAllLines(filePath);

                    // For example, a line holding 1,5 becomes 1.5.
                    for(int i = 0; i < lines.Length; i++)
                    {
                        lines[i] = lines[i].Replace(',', '.');
                    }

                    // WriteAllLines rewrites the whole file and ends every line, including the
                    // last, with the platform newline.
                    File.WriteAllLines(filePath, lines);
                }

                return success;
            }
            catch (Exception ex)
            {
                // File errors from the comma rewrite are wrapped here too, keeping only their
                // message.
                throw new NonfatalApplicationException(ex.Message);
            }
        }

        public bool ChangeBaudRateTo9600()
        {
            // The local port rate changes only after the instrument accepts the new rate, which
            // keeps both ends matched.
            if(RealTimeSession.ycp.ChangeBaud(9600))
            {
                // When the instrument refuses, this is skipped and the local port keeps its
                // previous rate, so the two ends still match.
                _comPort.BaudRate = 9600;

                return true;
            }

            return false;
        }

        public bool ChangeBaudRateToOriginalBaudRate()
        {
            // Restores the rate captured at the last successful connect, and sets the local port
            // only after the instrument accepts it.
            if (RealTimeSession.ycp.ChangeBaud(_originalBaudRate))
            {
                _comPort.BaudRate = _originalBaudRate;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Disposes the unmanaged resources that this instance is holding.
        /// </summary>
        public void Dispose()
        {
            // Returning early keeps a second call from closing an already closed session or port.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Dispose closes a connected session and the COM port. The _disposed flag makes
            // repeated calls do nothing.
            if (RealTimeSession != null && RealTimeSession.IsConnected)
            {
                // A session that is not connected is not closed again, but the port below is
                // closed whatever the session state.
                RealTimeSession.Close();
            }

            if (_comPort != null)
            {
                _comPort.Close();
            }
        }

        #endregion
    }
}
