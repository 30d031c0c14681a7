// Replacement for Taltevan.C3's RealtimeSession: the live link to the instrument over an open
// serial port, holding the YCP master (ycp), the instrument's sensor info (sensorInfo), the
// recorder's file system (yfs), the real-time samples (yss) and the beam-check client
// (miniPingClient). Behind the port answers the plain stand-in for the instrument of Components3.
using System;
using System.IO;
using System.Linq;
using Components3;

namespace Taltevan.C3
{
    /// <summary>
    /// The live link to an instrument.
    /// </summary>
    public class RealtimeSession
    {
        /// <summary>
        /// The rates the link is tried at, slowest first.
        /// </summary>
        private static readonly uint[] BaudRates = { 9600, 19200, 38400, 57600, 115200, 230400, 460800 };

        /// <summary>
        /// Bytes of a firmware image sent at a time.
        /// </summary>
        private const int FirmwareChunkSize = 1024;

        private ComPort _port;
        private bool _connected;

        /// <summary>The YCP master of the link; null before Connect.</summary>
        public YcpMaster ycp;

        /// <summary>The instrument's system info and structures, as last read.</summary>
        public YssSensorInfo sensorInfo;

        /// <summary>The recorder's file system while the file list is kept up to date; else
        /// null.</summary>
        public YfsMaster yfs;

        /// <summary>The real-time samples while the data acquisition is attached; else null.</summary>
        public YssMaster yss;

        /// <summary>The beam-check client.</summary>
        public MiniPingClient miniPingClient;

        /// <summary>Whether commands go as text; the link carries binary YCP packets either way.</summary>
        public bool AsciiMode { get; set; }

        /// <summary>Whether the real-time samples (yss) are attached on connecting.</summary>
        public bool AutoAttachDaq { get; set; }

        /// <summary>Whether the instrument's baud rate is searched for when it does not answer at
        /// the port's rate.</summary>
        public bool AutoDetectYcpSensor { get; set; }

        /// <summary>Whether the recorder's file system (yfs) is attached and listed on connecting.</summary>
        public bool AutoUpdateFileList { get; set; }

        /// <summary>Whether the gate list is read on connecting; this link reads none.</summary>
        public bool AutoUpdateGateList { get; set; }

        /// <summary>Whether the sensor info is read on connecting.</summary>
        public bool AutoUpdateSensorInfo { get; set; }

        /// <summary>Whether the clock offset (SystemInfo.TimeDifferenceUs) is read on connecting;
        /// the system info read on connecting brings it either way.</summary>
        public bool AutoUpdateTime { get; set; }

        public AppSettings Settings { get; set; }

        public DataSession DataSession { get; set; }

        /// <summary>Highest baud rate to move the link to after connecting.</summary>
        public uint FastBaud { get; set; }

        /// <summary>
        /// Whether the link is up.
        /// </summary>
        public bool IsConnected
        {
            get { return _connected && _port != null && _port.IsOpen; }
        }

        /// <summary>
        /// Whether data collection is stopped; throws when the instrument does not answer.
        /// </summary>
        public bool IsDaqStopped
        {
            get
            {
                YcpPacket packet = ycp == null ? null : ycp.Request("GetDaqState", new byte[0]);
                if (packet == null)
                {
                    throw new IOException("The instrument does not answer.");
                }
                return packet.PacketData.ReadByte() == 0;
            }
        }

        /// <summary>
        /// The handler of progress and errors (see <see cref="SetStatusHandler"/>).
        /// </summary>
        internal IStatusHandler StatusHandler { get; private set; }

        /// <summary>
        /// Connects through the open <paramref name="port"/>: finds the instrument, moves the link
        /// to the fast rate and reads what the Auto settings ask for. False when no instrument
        /// answers.
        /// </summary>
        public bool Connect(ComPort port, string portName, IStatusHandler statusHandler)
        {
            _port = port;
            if (statusHandler != null)
            {
                StatusHandler = statusHandler;
            }
            ycp = new YcpMaster(port);
            _connected = port != null && port.IsOpen && FindInstrument(AutoDetectYcpSensor);
            if (!_connected)
            {
                return false;
            }
            RaiseBaud();
            Refresh();
            return true;
        }

        /// <summary>
        /// Connects again on the same port (opening it again if it was closed) and reads the
        /// system info and what the Auto settings ask for; throws when the instrument does not
        /// answer.
        /// </summary>
        public void Reconnect()
        {
            if (_port == null)
            {
                throw new InvalidOperationException("The session was never connected.");
            }
            if (!_port.IsOpen && !_port.Open(_port.PortNumber))
            {
                throw new IOException("The port cannot be opened.");
            }
            _connected = FindInstrument(true);
            if (!_connected)
            {
                throw new IOException("The instrument does not answer.");
            }
            RaiseBaud();
            Refresh();
        }

        /// <summary>
        /// Ends the link and closes its port.
        /// </summary>
        public void Close()
        {
            _connected = false;
            if (_port != null)
            {
                _port.Close();
            }
        }

        /// <summary>
        /// Restarts the instrument's firmware and connects again; false when it does not come
        /// back.
        /// </summary>
        public bool ResetFirmware()
        {
            if (ycp == null || ycp.Request("Reset", new byte[0]) == null)
            {
                ReportLastError();
                return false;
            }
            _connected = FindInstrument(true);
            if (!_connected)
            {
                return false;
            }
            RaiseBaud();
            Refresh();
            return true;
        }

        /// <summary>
        /// Starts data collection for <paramref name="sampleCount"/> samples (uint.MaxValue: no
        /// limit); an error goes to the status handler.
        /// </summary>
        /// <param name="attachDaq">Whether to attach the real-time samples; they are reached
        /// through yss either way.</param>
        /// <param name="waitForFirstSample">Whether to wait for the first sample; the start is
        /// answered at once either way.</param>
        public void StartDaq(uint sampleCount, bool attachDaq, bool waitForFirstSample)
        {
            byte[] count = BitConverter.GetBytes(sampleCount);
            if (ycp.Request("StartDaq", count) == null)
            {
                ReportLastError();
            }
        }

        /// <summary>
        /// Reads the sensor info again; with <paramref name="useCache"/> a sensor info already read
        /// is kept.
        /// </summary>
        public void UpdateSensorInfo(bool useCache)
        {
            if (useCache && sensorInfo != null)
            {
                return;
            }
            YssSensorInfo info = ycp.ReadSensorInfo();
            if (info == null)
            {
                throw new IOException("The sensor info cannot be read.");
            }
            sensorInfo = info;
        }

        /// <summary>
        /// Unlocks the writing of the system structure "Info" until the instrument restarts.
        /// </summary>
        public bool EnableSystemAccess()
        {
            return ycp != null && ycp.Request("EnableSystemAccess", new byte[0]) != null;
        }

        /// <summary>
        /// Flashes the firmware image <paramref name="firmwareFilePath"/> into the instrument and
        /// restarts it; progress, errors and abort go through the status handler.
        /// </summary>
        /// <param name="options">Upgrade options; none are defined.</param>
        public bool UpgradeFirmware(string firmwareFilePath, string options)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(firmwareFilePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                ReportError(0, e.Message);
                return false;
            }
            if (ycp == null || ycp.Request("FlsBegin", BitConverter.GetBytes((uint)image.Length)) == null)
            {
                ReportLastError();
                return false;
            }
            for (int offset = 0; offset < image.Length; offset += FirmwareChunkSize)
            {
                if (StatusHandler != null && StatusHandler.CheckAbort())
                {
                    ycp.Request("FlsAbort", new byte[0]);
                    return false;
                }
                byte[] chunk = image.Skip(offset).Take(FirmwareChunkSize).ToArray();
                if (ycp.Request("FlsWrite", chunk) == null)
                {
                    ReportLastError();
                    return false;
                }
                if (StatusHandler != null)
                {
                    StatusHandler.ReportProgress((int)(100L * (offset + chunk.Length) / image.Length));
                }
            }
            if (ycp.Request("FlsEnd", new byte[0]) == null)
            {
                ReportLastError();
                return false;
            }
            return ResetFirmware();
        }

        /// <summary>
        /// Sets the handler of progress, errors and abort requests of later operations.
        /// </summary>
        public void SetStatusHandler(IStatusHandler handler)
        {
            StatusHandler = handler;
        }

        /// <summary>
        /// Reads the system info at the port's rate, or else (when <paramref name="search"/>) at
        /// each rate in turn; the port is left at the rate that answered.
        /// </summary>
        private bool FindInstrument(bool search)
        {
            if (ycp.ReadSystemInfo() != null)
            {
                return true;
            }
            if (!search)
            {
                return false;
            }
            uint original = _port.BaudRate;
            foreach (uint rate in BaudRates)
            {
                _port.BaudRate = rate;
                if (ycp.ReadSystemInfo() != null)
                {
                    return true;
                }
            }
            _port.BaudRate = original;
            return false;
        }

        /// <summary>
        /// Moves the link to the fastest rate up to <see cref="FastBaud"/> that the instrument
        /// takes.
        /// </summary>
        private void RaiseBaud()
        {
            foreach (uint rate in BaudRates.Reverse())
            {
                if (rate <= FastBaud && rate > _port.BaudRate && ycp.ChangeBaud(rate))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the sensor info and attaches the file system, the real-time samples and the
        /// beam-check client as the Auto settings ask.
        /// </summary>
        private void Refresh()
        {
            if (AutoUpdateSensorInfo)
            {
                UpdateSensorInfo(false);
            }
            else if (sensorInfo != null)
            {
                sensorInfo.SystemInfo = ycp.SystemInfo;
            }
            yfs = null;
            if (AutoUpdateFileList && OffersService(eYcpServiceCode.YcpService_Yfs))
            {
                var files = new YfsMasterClass();
                files.Init(ycp);
                files.EnumFiles("");
                yfs = files;
            }
            yss = AutoAttachDaq ? new YssMaster(ycp) : null;
            miniPingClient = new MiniPingClient(ycp);
        }

        private bool OffersService(eYcpServiceCode service)
        {
            try
            {
                ycp.SystemInfo.CheckService(service);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private void ReportLastError()
        {
            if (ycp != null)
            {
                ReportError(ycp.LastError.Code, ycp.LastError.Message);
            }
        }

        private void ReportError(int code, string message)
        {
            if (StatusHandler != null)
            {
                StatusHandler.Error(code, message);
            }
        }
    }
}
