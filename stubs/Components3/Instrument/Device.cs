// Plain stand-in for the instrument (no real instrument is reached). It lives in a folder, named
// by the environment variable TALRAREL_INSTRUMENT_FOLDER (by default "TalrarelInstrument" under
// the temporary folder), which holds all it keeps:
//   Instrument.ini          its state: serial number, firmware version, sub-type, port number,
//                           clock offset, running flag and run, site memory (volumes, bank),
//                           pressure offset, recorder capacity, and the water it stands in
//   Structures/<name>.txt   its settings structures IQSetup, Setup, Info, IdentificationInfo, in
//                           the structure format of YtsFixedValue ("path kind [unit] = value")
//   Factory/<name>.txt      the same as first written; ResetCfg restores IQSetup and Setup
//   Recorder/, Recorder/RAW the recorder's files, in the data-file format of YdfDataSession
//   Firmware.bin, FlowDisplay.bin   the images last flashed
// A missing file is created with its factory content (FactorySettings.cs). The instrument reads
// its folder at every command, so what is changed there counts at once. It answers the commands
// of the YCP master (YcpMaster.cs) sent over an open ComPortClass at its baud rate; what it
// answers is what was written to it or what it computes from its state (Water.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Components3.Instrument
{
    /// <summary>
    /// One result the instrument sends back.
    /// </summary>
    internal sealed class DeviceReply
    {
        public int SubType;
        public byte[] Data = new byte[0];
        public int ErrorCode;
        public string Message = "";
    }

    /// <summary>
    /// The instrument of one folder.
    /// </summary>
    internal sealed partial class Device
    {
        internal const string FolderVariable = "TALRAREL_INSTRUMENT_FOLDER";

        private const int ErrorUnknownCommand = 257;
        private const int ErrorUnknownVariable = 258;
        private const int ErrorAccessDenied = 259;
        private const int ErrorNotSupported = 260;
        private const int ErrorNoRecorder = 261;
        private const int ErrorNoFile = 262;
        private const int ErrorFailed = 263;

        /// <summary>
        /// Data collection is already in the state asked for.
        /// </summary>
        private const int ErrorAlreadyInState = 514;

        private static readonly uint[] BaudRates = { 9600, 19200, 38400, 57600, 115200, 230400, 460800 };
        private static readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);

        private bool _systemAccess;

        private Device(string folder)
        {
            Folder = folder;
            BaudRate = (uint)LoadState().GetLong("DefaultBaudRate");
        }

        /// <summary>
        /// The instrument's folder.
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>
        /// The rate the instrument's serial port runs at now.
        /// </summary>
        public uint BaudRate { get; private set; }

        /// <summary>
        /// The number of the serial port the instrument is on.
        /// </summary>
        public ushort PortNumber
        {
            get
            {
                lock (this)
                {
                    return (ushort)LoadState().GetLong("PortNumber");
                }
            }
        }

        /// <summary>
        /// The folder that the environment names.
        /// </summary>
        internal static string CurrentFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FolderVariable);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "TalrarelInstrument");
                }
                return Path.GetFullPath(folder);
            }
        }

        /// <summary>
        /// The instrument of the folder that the environment names (one per folder and process).
        /// </summary>
        internal static Device ForCurrentFolder()
        {
            string folder = CurrentFolder;
            lock (Devices)
            {
                Device device;
                if (!Devices.TryGetValue(folder, out device))
                {
                    device = new Device(folder);
                    Devices.Add(folder, device);
                }
                return device;
            }
        }

        /// <summary>
        /// Answers one command of the YCP master.
        /// </summary>
        public List<DeviceReply> Execute(string command, byte[] data)
        {
            lock (this)
            {
                var replies = new List<DeviceReply>();
                try
                {
                    Dispatch(command, new YcpBuffer(data), replies);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException
                    || e is ArgumentException || e is InvalidCastException || e is OverflowException)
                {
                    replies.Clear();
                    replies.Add(Error(ErrorFailed, e.Message));
                }
                return replies;
            }
        }

        /// <summary>
        /// Answers a line typed on the instrument's terminal.
        /// </summary>
        public string ExecuteText(string line)
        {
            lock (this)
            {
                if (line.Trim().Equals("stop", StringComparison.OrdinalIgnoreCase))
                {
                    DeviceState state = LoadState();
                    return Stop(state) ? "OK\r\n" : "Error: data collection is not running\r\n";
                }
                return "Unknown command: " + line.Trim() + "\r\n";
            }
        }

        private void Dispatch(string command, YcpBuffer input, List<DeviceReply> replies)
        {
            DeviceState state = LoadState();
            var output = new YcpWriter();
            switch (command)
            {
                case "GetSystemInfo":
                    output.WriteLpString(state.GetText("SerialNumber"));
                    output.WriteWord(FirmwareVersion(state));
                    output.WriteLpString(state.GetText("InstrumentSubType"));
                    output.WriteInt64((Now(state) - YdfValues.TimeBase).Ticks / 10);
                    output.WriteDword(state.GetBool("HasRecorder") ? 1u << (int)eYcpServiceCode.YcpService_Yfs : 0u);
                    break;
                case "GetSensorInfo":
                    List<YtsFixedValue> structures = FactorySettings.StructureNames.Select(LoadStructure).ToList();
                    structures.Add(IqState(state));
                    output.WriteDword((uint)structures.Count);
                    foreach (YtsFixedValue structure in structures)
                    {
                        output.WriteLpString(structure.Name);
                        output.WriteLpString(structure.ToText());
                    }
                    break;
                case "GetVar":
                    string getName = input.ReadLpString();
                    if (getName.Equals("IqState", StringComparison.OrdinalIgnoreCase))
                    {
                        output.WriteLpString(IqState(state).ToText());
                        break;
                    }
                    string known = StructureName(getName);
                    if (known == null)
                    {
                        replies.Add(Error(ErrorUnknownVariable, "Unknown variable " + getName + "."));
                        return;
                    }
                    output.WriteLpString(LoadStructure(known).ToText());
                    break;
                case "SetVar":
                    string setName = StructureName(input.ReadLpString());
                    if (setName == null || setName == "IdentificationInfo")
                    {
                        replies.Add(Error(ErrorUnknownVariable, "The variable cannot be written."));
                        return;
                    }
                    if (setName == "Info" && !_systemAccess)
                    {
                        replies.Add(Error(ErrorAccessDenied, "System access is needed to write Info."));
                        return;
                    }
                    SaveStructure(YtsFixedValue.FromText(setName, input.ReadLpString()));
                    break;
                case "GetSimpleVar":
                    if (!input.ReadLpString().Equals("Time", StringComparison.OrdinalIgnoreCase))
                    {
                        replies.Add(Error(ErrorUnknownVariable, "Unknown variable."));
                        return;
                    }
                    output.WriteLpString(YdfValues.KindName(YdfValueKind.Time));
                    output.WriteLpString(YdfValues.Format(Now(state)));
                    break;
                case "SetSimpleVar":
                    if (!input.ReadLpString().Equals("Time", StringComparison.OrdinalIgnoreCase))
                    {
                        replies.Add(Error(ErrorUnknownVariable, "Unknown variable."));
                        return;
                    }
                    input.ReadLpString();
                    var time = (DateTime)YdfValues.Parse(input.ReadLpString(), YdfValueKind.Time);
                    state.Set("ClockOffsetUs", (time - DateTime.Now).Ticks / 10);
                    state.Save();
                    break;
                case "ChangeBaud":
                    uint baud = input.ReadDword();
                    if (Array.IndexOf(BaudRates, baud) < 0 || baud > state.GetLong("MaxBaudRate"))
                    {
                        replies.Add(Error(ErrorNotSupported, "The instrument does not run at " + baud.ToString(CultureInfo.InvariantCulture) + " baud."));
                        return;
                    }
                    replies.Add(new DeviceReply());
                    BaudRate = baud;
                    return;
                case "EnableSplitter":
                    input.ReadDword();
                    break;
                case "Reset":
                    replies.Add(new DeviceReply());
                    BaudRate = (uint)state.GetLong("DefaultBaudRate");
                    _systemAccess = false;
                    _flash = null;
                    _pingConfig = null;
                    return;
                case "EnableSystemAccess":
                    _systemAccess = true;
                    break;
                case "GetDaqState":
                    output.WriteByte((byte)(state.GetBool("Running") ? 1 : 0));
                    break;
                case "StartDaq":
                case "start":
                    uint limit = command == "StartDaq" ? input.ReadDword() : uint.MaxValue;
                    if (!Start(state, limit))
                    {
                        replies.Add(Error(ErrorAlreadyInState, "Data collection is already running."));
                        return;
                    }
                    break;
                case "stop":
                    if (!Stop(state))
                    {
                        replies.Add(Error(ErrorAlreadyInState, "Data collection is not running."));
                        return;
                    }
                    break;
                case "BattVoltage":
                    output.WriteWord((ushort)Math.Round(Measure(state).BatteryVoltage * 1000));
                    break;
                case "Sensors":
                case "SensorsVb":
                    WriteSensors(state, command == "SensorsVb", output);
                    break;
                case "GetIQProfile":
                    WriteProfile(state, output);
                    break;
                case "GetRealtimeSamples":
                    output.WriteLpString(RealtimeSamples(state));
                    break;
                case "ResetIqState":
                    ResetSiteMemory(state);
                    break;
                case "ZeroAdjustedPressure":
                case "SetAdjustedPressure":
                    double offset = Measure(state).RawPressure;
                    state.Set("PressureOffset", offset);
                    state.Set("PressureAdjustTime", Now(state));
                    state.Save();
                    if (command == "SetAdjustedPressure")
                    {
                        output.WriteLpString(string.Format(CultureInfo.InvariantCulture, "Pressure offset set to {0:0.000} dbar.", offset));
                    }
                    break;
                case "ResetCfg":
                    SaveStructure(LoadFactoryStructure("IQSetup"));
                    SaveStructure(LoadFactoryStructure("Setup"));
                    break;
                case "FlsRunFirmware":
                    break;
                case "SetMinAoValues":
                case "SetMaxAoValues":
                case "SetMeanAoValues":
                    state.Set("AnalogOutputTest", command.Substring(3, command.Length - 11));
                    state.Save();
                    break;
                case "YfsEnumFiles":
                case "YfsSpace":
                case "YfsFileSize":
                case "YfsRead":
                case "YfsFormat":
                    if (!state.GetBool("HasRecorder"))
                    {
                        replies.Add(Error(ErrorNoRecorder, "The instrument has no recorder."));
                        return;
                    }
                    Recorder(command, state, input, replies);
                    return;
                case "FlsBegin":
                case "FlsWrite":
                case "FlsEnd":
                case "FlsAbort":
                    Flash(command, state, input, replies);
                    return;
                case "PingPrestart":
                case "PingRequest":
                case "PingStop":
                    Ping(command, state, input, replies);
                    return;
                default:
                    replies.Add(Error(ErrorUnknownCommand, "Unknown command " + command + "."));
                    return;
            }
            replies.Add(new DeviceReply { Data = output.ToArray() });
        }

        private static DeviceReply Error(int code, string message)
        {
            return new DeviceReply { ErrorCode = code, Message = message };
        }

        private static ushort FirmwareVersion(DeviceState state)
        {
            return (ushort)state.GetLong("FirmwareVersion");
        }

        /// <summary>
        /// The instrument's clock.
        /// </summary>
        private static DateTime Now(DeviceState state)
        {
            return DateTime.Now.AddTicks(state.GetLong("ClockOffsetUs") * 10);
        }

        private Water Measure(DeviceState state)
        {
            return Water.Measure(state, LoadStructure("IQSetup"), LoadStructure("Info"));
        }

        /// <summary>
        /// The system info as a data file of the instrument gives it.
        /// </summary>
        private static YcpSystemInfo SystemInfo(DeviceState state)
        {
            return new YcpSystemInfo
            {
                SerialNumber = state.GetText("SerialNumber"),
                InstrumentVersion = FirmwareVersion(state),
                InstrumentSubType = state.GetText("InstrumentSubType")
            };
        }

        private static string StructureName(string name)
        {
            return FactorySettings.StructureNames.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the state, writing the factory files that the folder lacks first.
        /// </summary>
        private DeviceState LoadState()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Structures"));
            Directory.CreateDirectory(Path.Combine(Folder, "Factory"));
            Directory.CreateDirectory(Path.Combine(RecorderFolder, "RAW"));
            foreach (string name in FactorySettings.StructureNames)
            {
                string factory = Path.Combine(Folder, "Factory", name + ".txt");
                if (!File.Exists(factory))
                {
                    File.WriteAllText(factory, FactorySettings.Structure(name).ToText(), new UTF8Encoding(false));
                }
                string current = Path.Combine(Folder, "Structures", name + ".txt");
                if (!File.Exists(current))
                {
                    File.Copy(factory, current);
                }
            }
            DeviceState state = DeviceState.Load(Folder);
            if (!File.Exists(Path.Combine(Folder, DeviceState.FileName)))
            {
                state.Save();
            }
            return state;
        }

        private YtsFixedValue LoadStructure(string name)
        {
            return YtsFixedValue.FromText(name, File.ReadAllText(Path.Combine(Folder, "Structures", name + ".txt"), Encoding.UTF8));
        }

        private YtsFixedValue LoadFactoryStructure(string name)
        {
            return YtsFixedValue.FromText(name, File.ReadAllText(Path.Combine(Folder, "Factory", name + ".txt"), Encoding.UTF8));
        }

        private void SaveStructure(YtsFixedValue structure)
        {
            File.WriteAllText(Path.Combine(Folder, "Structures", structure.Name + ".txt"), structure.ToText(), new UTF8Encoding(false));
        }
    }
}
