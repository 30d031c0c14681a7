// Replacement for Components3's YCP master (the request/response command protocol on the serial
// link, reached as RealtimeSession.ycp) with its result packets, packet data reader, last error
// and the live members of the system info. Commands go over an open ComPortClass to the plain
// stand-in for the instrument (Instrument/Device.cs), which answers each with result packets;
// packet data is little-endian, strings are length-prefixed (a dword byte count, then UTF-8).
// The link carries nothing while the two ends run at different baud rates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Components3.Instrument;

namespace Components3
{
    /// <summary>
    /// Constants of the YCP protocol.
    /// </summary>
    public static class YcpConstants
    {
        /// <summary>
        /// Sub-type of the packet that ends a listing.
        /// </summary>
        public const int YCP_RESULT_ENUM_END = 128;
    }

    /// <summary>
    /// Services an instrument may offer.
    /// </summary>
    public enum eYcpServiceCode
    {
        /// <summary>The recorder's file system.</summary>
        YcpService_Yfs = 1
    }

    /// <summary>
    /// The command side of the live link.
    /// </summary>
    public class YcpMaster
    {
        /// <summary>
        /// Code of the error that a missing reply leaves.
        /// </summary>
        internal const int ErrorTimeout = 33281;

        private readonly ComPortClass _port;
        private readonly Queue<DeviceReply> _replies = new Queue<DeviceReply>();
        private readonly YcpError _lastError = new YcpError();

        internal YcpMaster(ComPort port)
        {
            _port = port as ComPortClass;
        }

        /// <summary>
        /// The port the master talks through.
        /// </summary>
        internal ComPortClass Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Error of the last result awaited; no error after a good result.
        /// </summary>
        public YcpError LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// System info as last read (see <see cref="ReadSystemInfo"/>); null before.
        /// </summary>
        public YcpSystemInfo SystemInfo { get; internal set; }

        /// <summary>
        /// Sends a named binary command with <paramref name="dataLength"/> bytes of data starting
        /// at <paramref name="data"/>; its results are then awaited with
        /// <see cref="WaitForResultPacket"/>.
        /// </summary>
        public unsafe void SendCommand(string command, uint dataLength, ref byte data, uint flags)
        {
            var payload = new byte[dataLength];
            if (dataLength > 0)
            {
                fixed (byte* p = &data)
                {
                    Marshal.Copy((IntPtr)p, payload, 0, (int)dataLength);
                }
            }
            Send(command, payload);
        }

        /// <summary>
        /// Sends a command given as text with up to three arguments; false when the instrument
        /// cannot be reached.
        /// </summary>
        public bool SendStringCommand(string command, string arg1, string arg2, string arg3)
        {
            var writer = new YcpWriter();
            writer.WriteLpString(arg1 ?? "");
            writer.WriteLpString(arg2 ?? "");
            writer.WriteLpString(arg3 ?? "");
            return Send(command, writer.ToArray());
        }

        /// <summary>
        /// Takes the next result packet of the command last sent. Null when none came in time (the
        /// last error is then a timeout) or when the result is an error (the last error holds it).
        /// </summary>
        /// <param name="resultClass">Class of result awaited; any result is taken.</param>
        /// <param name="timeoutMs">Time to wait; the instrument answers as it receives.</param>
        public YcpPacket WaitForResultPacket(uint resultClass, uint timeoutMs)
        {
            if (_replies.Count == 0)
            {
                _lastError.Set(ErrorTimeout, "No reply from the instrument.");
                return null;
            }
            DeviceReply reply = _replies.Dequeue();
            if (reply.ErrorCode != 0)
            {
                _lastError.Set(reply.ErrorCode, reply.Message);
                return null;
            }
            _lastError.Set(0, "");
            return new YcpPacket(reply.SubType, reply.Data);
        }

        /// <summary>
        /// Drops the results received and not yet taken.
        /// </summary>
        public void ClearReadBuffer()
        {
            _replies.Clear();
        }

        /// <summary>
        /// Sends what is waiting to be sent; commands go out as they are given, so nothing waits.
        /// </summary>
        public void FlushWriteBuffer()
        {
        }

        /// <summary>
        /// Moves both ends of the link to <paramref name="baud"/>; false when the instrument
        /// cannot be reached or does not run at that rate.
        /// </summary>
        public bool ChangeBaud(uint baud)
        {
            var writer = new YcpWriter();
            writer.WriteDword(baud);
            if (!Send("ChangeBaud", writer.ToArray()) || WaitForResultPacket(0, 1000) == null)
            {
                return false;
            }
            _port.BaudRate = baud;
            return true;
        }

        /// <summary>
        /// Has the instrument pass its output on to a second port at <paramref name="baud"/>.
        /// </summary>
        public void EnableSplitter(uint baud)
        {
            var writer = new YcpWriter();
            writer.WriteDword(baud);
            if (Send("EnableSplitter", writer.ToArray()))
            {
                WaitForResultPacket(0, 1000);
            }
        }

        /// <summary>
        /// Reads firmware version, serial number, sub-type, services and clock offset from the
        /// instrument; null when it does not answer.
        /// </summary>
        public YcpSystemInfo ReadSystemInfo()
        {
            if (!Send("GetSystemInfo", new byte[0]))
            {
                return null;
            }
            YcpPacket packet = WaitForResultPacket(0, 2000);
            if (packet == null)
            {
                return null;
            }
            YcpBuffer data = packet.PacketData;
            var info = new YcpSystemInfo();
            info.SerialNumber = data.ReadLpString();
            info.InstrumentVersion = data.ReadWord();
            info.InstrumentSubType = data.ReadLpString();
            long instrumentTimeUs = data.ReadInt64();
            info.Services = data.ReadDword();
            info.TimeDifferenceUs = instrumentTimeUs - (DateTime.Now - YdfValues.TimeBase).Ticks / 10.0;
            SystemInfo = info;
            return info;
        }

        /// <summary>
        /// Reads a structure variable of the instrument (such as "IqState"); the default when it
        /// cannot be read.
        /// </summary>
        public YtsFixedValue GetVarValue(string name, object defaultValue, uint timeoutMs)
        {
            var writer = new YcpWriter();
            writer.WriteLpString(name);
            YcpPacket packet = Send("GetVar", writer.ToArray()) ? WaitForResultPacket(0, timeoutMs) : null;
            if (packet == null)
            {
                return defaultValue as YtsFixedValue;
            }
            return YtsFixedValue.FromText(name, packet.PacketData.ReadLpString());
        }

        /// <summary>
        /// Writes a structure variable of the instrument ("IQSetup", "Setup", "Info"); false when
        /// the instrument refuses it or does not answer.
        /// </summary>
        public bool SetVarValue(string name, YtsFixedValue value, uint timeoutMs)
        {
            var writer = new YcpWriter();
            writer.WriteLpString(name);
            writer.WriteLpString(value.ToText());
            return Send("SetVar", writer.ToArray()) && WaitForResultPacket(0, timeoutMs) != null;
        }

        /// <summary>
        /// Reads a plain variable of the instrument (such as "Time", a DateTime); null when it
        /// cannot be read.
        /// </summary>
        public object GetSimpleVarValue(string name, uint timeoutMs)
        {
            var writer = new YcpWriter();
            writer.WriteLpString(name);
            YcpPacket packet = Send("GetSimpleVar", writer.ToArray()) ? WaitForResultPacket(0, timeoutMs) : null;
            if (packet == null)
            {
                return null;
            }
            YdfValueKind kind;
            YdfValues.TryParseKind(packet.PacketData.ReadLpString(), out kind);
            return YdfValues.Parse(packet.PacketData.ReadLpString(), kind);
        }

        /// <summary>
        /// Writes a plain variable of the instrument; false when it is refused or not answered.
        /// </summary>
        public bool SetSimpleVarValue(string name, object value, uint timeoutMs)
        {
            var writer = new YcpWriter();
            writer.WriteLpString(name);
            writer.WriteLpString(YdfValues.KindName(YdfValues.KindOfValue(value)));
            writer.WriteLpString(YdfValues.Format(value));
            return Send("SetSimpleVar", writer.ToArray()) && WaitForResultPacket(0, timeoutMs) != null;
        }

        /// <summary>
        /// Reads the instrument's structures into a new sensor info that shares
        /// <see cref="SystemInfo"/>; null when they cannot be read.
        /// </summary>
        internal YssSensorInfo ReadSensorInfo()
        {
            YcpPacket packet = Send("GetSensorInfo", new byte[0]) ? WaitForResultPacket(0, 5000) : null;
            if (packet == null)
            {
                return null;
            }
            var sensorInfo = new YssSensorInfo();
            sensorInfo.SystemInfo = SystemInfo;
            uint count = packet.PacketData.ReadDword();
            for (uint i = 0; i < count; i++)
            {
                string name = packet.PacketData.ReadLpString();
                sensorInfo.Structures[name] = YtsFixedValue.FromText(name, packet.PacketData.ReadLpString());
            }
            return sensorInfo;
        }

        /// <summary>
        /// Sends a command with its data and queues its results in place of those of the command
        /// before; false when nobody hears it.
        /// </summary>
        internal bool Send(string command, byte[] data)
        {
            _replies.Clear();
            if (_port == null || !_port.CanTalk)
            {
                return false;
            }
            foreach (DeviceReply reply in _port.Device.Execute(command, data))
            {
                _replies.Enqueue(reply);
            }
            return true;
        }

        /// <summary>
        /// Sends a command and awaits its one result; null when it fails (see
        /// <see cref="LastError"/>).
        /// </summary>
        internal YcpPacket Request(string command, byte[] data)
        {
            return Send(command, data) ? WaitForResultPacket(0, 10000) : null;
        }
    }

    /// <summary>
    /// A result packet.
    /// </summary>
    public class YcpPacket
    {
        internal YcpPacket(int subType, byte[] data)
        {
            SubType = subType;
            PacketData = new YcpBuffer(data);
        }

        /// <summary>
        /// Kind of result; <see cref="YcpConstants.YCP_RESULT_ENUM_END"/> ends a listing.
        /// </summary>
        public int SubType { get; private set; }

        /// <summary>
        /// The packet's data, read from its start.
        /// </summary>
        public YcpBuffer PacketData { get; private set; }
    }

    /// <summary>
    /// Reader of a packet's data: each read takes the next little-endian value.
    /// </summary>
    public class YcpBuffer
    {
        private readonly BinaryReader _reader;

        internal YcpBuffer(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data ?? new byte[0]), Encoding.UTF8);
        }

        public byte ReadByte()
        {
            return _reader.ReadByte();
        }

        public ushort ReadWord()
        {
            return _reader.ReadUInt16();
        }

        public short ReadShort()
        {
            return _reader.ReadInt16();
        }

        public uint ReadDword()
        {
            return _reader.ReadUInt32();
        }

        public ulong ReadQword()
        {
            return _reader.ReadUInt64();
        }

        public long ReadInt64()
        {
            return _reader.ReadInt64();
        }

        public float ReadFloat()
        {
            return _reader.ReadSingle();
        }

        public double ReadDouble()
        {
            return _reader.ReadDouble();
        }

        /// <summary>
        /// A string: a dword byte count, then the UTF-8 bytes.
        /// </summary>
        public string ReadLpString()
        {
            int length = checked((int)_reader.ReadUInt32());
            return Encoding.UTF8.GetString(_reader.ReadBytes(length));
        }

        /// <summary>
        /// The bytes from here to the end.
        /// </summary>
        internal byte[] ReadRest()
        {
            return _reader.ReadBytes((int)(_reader.BaseStream.Length - _reader.BaseStream.Position));
        }
    }

    /// <summary>
    /// Writer of packet data in the layout <see cref="YcpBuffer"/> reads.
    /// </summary>
    internal sealed class YcpWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public YcpWriter()
        {
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }

        public void WriteByte(byte value) { _writer.Write(value); }

        public void WriteWord(ushort value) { _writer.Write(value); }

        public void WriteShort(short value) { _writer.Write(value); }

        public void WriteDword(uint value) { _writer.Write(value); }

        public void WriteQword(ulong value) { _writer.Write(value); }

        public void WriteInt64(long value) { _writer.Write(value); }

        public void WriteFloat(float value) { _writer.Write(value); }

        public void WriteDouble(double value) { _writer.Write(value); }

        public void WriteBytes(byte[] value) { _writer.Write(value); }

        public void WriteLpString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            _writer.Write((uint)bytes.Length);
            _writer.Write(bytes);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    /// <summary>
    /// Error state of the YCP master.
    /// </summary>
    public class YcpError
    {
        /// <summary>
        /// Whether the last result awaited was an error or did not come.
        /// </summary>
        public bool IsError
        {
            get { return Code != 0; }
        }

        /// <summary>
        /// Error code (0 = none; 33281 = no reply; 514 = data collection already in that state).
        /// </summary>
        public int Code { get; private set; }

        public string Message { get; private set; }

        internal void Set(int code, string message)
        {
            Code = code;
            Message = message ?? "";
        }
    }

    public partial class YcpSystemInfo
    {
        /// <summary>
        /// Services offered, one bit per <see cref="eYcpServiceCode"/>.
        /// </summary>
        internal uint Services { get; set; }

        /// <summary>
        /// Checks that the instrument offers <paramref name="service"/>; throws when it does not.
        /// </summary>
        public void CheckService(eYcpServiceCode service)
        {
            if ((Services & (1u << (int)service)) == 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The instrument does not offer the service {0}.", service));
            }
        }
    }
}
