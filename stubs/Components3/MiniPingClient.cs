// Replacement for Components3's live beam-check client (reached as RealtimeSession.miniPingClient),
// for the live half of MiniPingData (Accumulate from the client) and for MiniPingWriter, which
// records the live pings to a .bng file in the data-file format (YdfDataSession.cs; the layout of
// .bng files is described in MiniPing.cs). The plain stand-in for the instrument answers the pings
// (Instrument/DevicePing.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Components3
{
    /// <summary>
    /// The live beam check: a prestart with the ping configuration, then one ping per request.
    /// </summary>
    public class MiniPingClient
    {
        private readonly YcpMaster _ycp;
        private bool _newInfo;
        private YcpPacket _received;

        internal MiniPingClient(YcpMaster ycp)
        {
            _ycp = ycp;
        }

        /// <summary>
        /// Cell ranges and beam directions of the pings, after the prestart; null before.
        /// </summary>
        public MiniPingInfo Info { get; private set; }

        /// <summary>
        /// Beam directions of the pings (those of <see cref="Info"/>); null before the prestart.
        /// </summary>
        public MiniPingSysInfo SysInfo
        {
            get { return Info == null ? null : Info.SysInfo; }
        }

        /// <summary>The "MiniPingInfo3" structure of the prestart.</summary>
        internal YtsFixedValue InfoStructure { get; private set; }

        /// <summary>The "MiniPingSysInfo" structure of the prestart.</summary>
        internal YtsFixedValue SysInfoStructure { get; private set; }

        /// <summary>The "MiniPingConfig3" structure of the prestart.</summary>
        internal YtsFixedValue ConfigStructure { get; private set; }

        /// <summary>Cell amplitudes (counts) of each beam of the last ping read; null for a beam
        /// that did not ping.</summary>
        internal float[][] LastAmplitudes { get; private set; }

        /// <summary>Noise level (counts) of each beam of the last ping read.</summary>
        internal double[] LastNoise { get; private set; }

        /// <summary>Instrument time of the last ping read.</summary>
        internal DateTime LastPingTime { get; private set; }

        /// <summary>
        /// Sends the ping configuration; the info it brings back is announced by the next
        /// <see cref="ReadTick"/>.
        /// </summary>
        public void SendPrestart(MiniPingConfig config)
        {
            YtsFixedValue structure = config.ToStructure();
            var writer = new YcpWriter();
            writer.WriteLpString(structure.ToText());
            YcpPacket packet = _ycp.Request("PingPrestart", writer.ToArray());
            if (packet == null)
            {
                return;
            }
            ConfigStructure = structure;
            SysInfoStructure = YtsFixedValue.FromText("MiniPingSysInfo", packet.PacketData.ReadLpString());
            InfoStructure = YtsFixedValue.FromText("MiniPingInfo3", packet.PacketData.ReadLpString());
            var info = new MiniPingInfo();
            info.ReadFromStructure(InfoStructure, SysInfoStructure);
            Info = info;
            _newInfo = true;
        }

        /// <summary>
        /// Asks the instrument for ping <paramref name="pingId"/>; it is taken in by the next
        /// <see cref="ReadTick"/>.
        /// </summary>
        public void SendPingRequest(uint pingId)
        {
            var writer = new YcpWriter();
            writer.WriteDword(pingId);
            YcpPacket packet = _ycp.Request("PingRequest", writer.ToArray());
            if (packet != null)
            {
                _received = packet;
            }
        }

        /// <summary>
        /// Takes in what came from the instrument: <paramref name="newInfo"/> when the info of a
        /// prestart came, <paramref name="readOk"/> when a ping came (it is then the last ping).
        /// </summary>
        public void ReadTick(out bool newInfo, out bool readOk)
        {
            newInfo = _newInfo;
            _newInfo = false;
            readOk = _received != null;
            if (!readOk)
            {
                return;
            }
            YcpBuffer data = _received.PacketData;
            _received = null;
            data.ReadDword();
            LastPingTime = YdfValues.TimeBase.AddTicks(data.ReadInt64() * 10);
            int beams = (int)data.ReadDword();
            LastAmplitudes = new float[beams][];
            LastNoise = new double[beams];
            for (int i = 0; i < beams; i++)
            {
                if (data.ReadByte() == 0)
                {
                    LastNoise[i] = double.NaN;
                    continue;
                }
                LastNoise[i] = data.ReadFloat();
                var cells = new float[data.ReadDword()];
                for (int k = 0; k < cells.Length; k++)
                {
                    cells[k] = data.ReadFloat();
                }
                LastAmplitudes[i] = cells;
            }
        }

        /// <summary>
        /// Ends the beam check on the instrument.
        /// </summary>
        public void SendStop()
        {
            _ycp.Request("PingStop", new byte[0]);
            _received = null;
        }
    }

    public partial class MiniPingData
    {
        /// <summary>
        /// Adds the last ping that <paramref name="client"/> read.
        /// </summary>
        public void Accumulate(MiniPingClient client)
        {
            if (client.LastAmplitudes != null)
            {
                AccumulatePing(client.LastAmplitudes, client.LastNoise);
            }
        }
    }

    /// <summary>
    /// Records live pings to a .bng file.
    /// </summary>
    public class MiniPingWriter
    {
        private YdfDataSession _session;
        private YdfTable _table;
        private string _path;

        public bool IsOpen
        {
            get { return _session != null; }
        }

        /// <summary>
        /// Pings written since the file was started.
        /// </summary>
        public int PingCount { get; private set; }

        /// <summary>
        /// Starts a .bng file with the instrument's sensor info and the client's ping structures;
        /// false when the client has no prestart yet or the file cannot be written.
        /// </summary>
        public bool StartFile(string path, MiniPingClient client, YssSensorInfo sensorInfo)
        {
            if (IsOpen)
            {
                CloseFile();
            }
            if (client == null || client.Info == null || sensorInfo == null)
            {
                return false;
            }
            var session = new YdfDataSession();
            session.FileStartTime = DateTime.Now;
            session.SensorInfo.SystemInfo = sensorInfo.SystemInfo;
            foreach (YtsFixedValue structure in sensorInfo.Structures)
            {
                session.SensorInfo.Structures[structure.Name] = structure.Clone();
            }
            session.SensorInfo.Structures["MiniPingSysInfo"] = client.SysInfoStructure.Clone();
            session.SensorInfo.Structures["MiniPingInfo3"] = client.InfoStructure.Clone();
            session.SensorInfo.Structures["MiniPingConfig3"] = client.ConfigStructure.Clone();
            YdfTable table = session.CreateTable("BeamCheck");
            try
            {
                session.SaveFile(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }
            _session = session;
            _table = table;
            _path = path;
            PingCount = 0;
            return true;
        }

        /// <summary>
        /// Adds the last ping that <paramref name="client"/> read.
        /// </summary>
        public void WritePing(MiniPingClient client)
        {
            if (!IsOpen || client.LastAmplitudes == null)
            {
                return;
            }
            YdfSample sample = _table.AddSample();
            sample.WriteField("SampleNumber", 0, "", (uint)(PingCount + 1));
            sample.WriteField("SampleTime", 0, "", client.LastPingTime);
            for (int i = 0; i < client.LastAmplitudes.Length; i++)
            {
                if (client.LastAmplitudes[i] == null)
                {
                    continue;
                }
                YdfSample beam = sample.AddSubSample("Beam-" + i.ToString(CultureInfo.InvariantCulture));
                for (uint k = 0; k < client.LastAmplitudes[i].Length; k++)
                {
                    beam.WriteField("Amplitude", k, "counts", (double)client.LastAmplitudes[i][k]);
                }
                beam.WriteField("Noise", 0, "counts", client.LastNoise[i]);
            }
            PingCount++;
        }

        /// <summary>
        /// Writes the pings to the file and closes it.
        /// </summary>
        public void CloseFile()
        {
            if (!IsOpen)
            {
                return;
            }
            try
            {
                _session.SaveFile(_path);
            }
            finally
            {
                _session = null;
                _table = null;
            }
        }
    }

    /// <summary>
    /// The creatable name of <see cref="MiniPingWriter"/>.
    /// </summary>
    public class MiniPingWriterClass : MiniPingWriter
    {
    }
}
