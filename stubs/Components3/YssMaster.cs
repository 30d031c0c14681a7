// Replacement for Components3's real-time sample service (YssMaster, reached as
// RealtimeSession.yss) and its per-session readers. The instrument sends the samples of the run
// under way (the plain stand-in: the last 100, see Instrument/DeviceRun.cs); a reader fetches them
// into a data session whose table of index DATASESSION_YSS_SAMPLE_REALTIME holds the cell values
// (Cell01..Cell10) and whose table of index DATASESSION_YSS_SAMPLE_REALTIME_SENSOR holds the sensor
// and flow values, with the field names of the data files.
using System.Collections.Generic;
using System.IO;

namespace Components3
{
    /// <summary>
    /// Ids of the real-time data sessions (also the index of their table).
    /// </summary>
    public static class YssDataSessionConstants
    {
        /// <summary>Cell values of the real-time samples.</summary>
        public const int DATASESSION_YSS_SAMPLE_REALTIME = 0;

        /// <summary>Sensor and flow values of the real-time samples.</summary>
        public const int DATASESSION_YSS_SAMPLE_REALTIME_SENSOR = 1;
    }

    /// <summary>
    /// The real-time sample service.
    /// </summary>
    public class YssMaster
    {
        private readonly YcpMaster _ycp;
        private readonly YdfDataSession _session = new YdfDataSession();
        private readonly Dictionary<uint, YssDataReader> _readers = new Dictionary<uint, YssDataReader>();

        internal YssMaster(YcpMaster ycp)
        {
            _ycp = ycp;
            _session.CreateTable("Realtime");
            _session.CreateTable("RealtimeSensor");
        }

        /// <summary>
        /// The reader of a data session by id (see <see cref="YssDataSessionConstants"/>).
        /// </summary>
        public YssDataReaderCollection DataSession
        {
            get { return new YssDataReaderCollection(this); }
        }

        /// <summary>
        /// Has the next read of session <paramref name="dataSessionId"/> deliver its samples
        /// again, whether new or not.
        /// </summary>
        /// <param name="count">Samples to deliver again, 0 for all the instrument keeps; the
        /// instrument always sends all it keeps.</param>
        public void ResendSamples(uint dataSessionId, int count)
        {
            GetReader(dataSessionId).Resend();
        }

        internal YssDataReader GetReader(uint id)
        {
            YssDataReader reader;
            if (!_readers.TryGetValue(id, out reader))
            {
                reader = new YssDataReader(this, id);
                _readers.Add(id, reader);
            }
            return reader;
        }

        internal YdfDataSession Session
        {
            get { return _session; }
        }

        /// <summary>
        /// Fetches the instrument's real-time samples into the session; false when it does not
        /// answer.
        /// </summary>
        internal bool Fetch()
        {
            YcpPacket packet = _ycp.Request("GetRealtimeSamples", new byte[0]);
            if (packet == null)
            {
                return false;
            }
            _session.Close();
            YdfTextFormat.Read(_session, new StringReader(packet.PacketData.ReadLpString()), false);
            return true;
        }
    }

    /// <summary>
    /// Readers of a <see cref="YssMaster"/> by data session id.
    /// </summary>
    public class YssDataReaderCollection
    {
        private readonly YssMaster _master;

        internal YssDataReaderCollection(YssMaster master)
        {
            _master = master;
        }

        public YssDataReader this[uint dataSessionId]
        {
            get { return _master.GetReader(dataSessionId); }
        }
    }

    /// <summary>
    /// Reader of one real-time data session.
    /// </summary>
    public class YssDataReader
    {
        private readonly YssMaster _master;
        private readonly uint _id;
        private double _lastSampleNumber = double.NegativeInfinity;
        private bool _resend;

        internal YssDataReader(YssMaster master, uint id)
        {
            _master = master;
            _id = id;
        }

        /// <summary>
        /// The session the samples are read into; its table of index id is this reader's.
        /// </summary>
        public YdfDataSession DataSession
        {
            get { return _master.Session; }
        }

        /// <summary>
        /// Reads the samples the instrument has; true when there are samples not read before (or
        /// samples asked for again with ResendSamples).
        /// </summary>
        public bool ReadSamples()
        {
            if (!_master.Fetch())
            {
                return false;
            }
            YdfTable table = _master.Session.TableCount > _id ? _master.Session.get_Tables(_id) : null;
            YdfColumn numbers = table == null ? null : table.GetColumn("SampleNumber");
            if (numbers == null || numbers.Count == 0)
            {
                return false;
            }
            double newest = System.Convert.ToDouble(numbers[numbers.Count - 1], System.Globalization.CultureInfo.InvariantCulture);
            bool fresh = newest > _lastSampleNumber || _resend;
            _lastSampleNumber = newest;
            _resend = false;
            return fresh;
        }

        internal void Resend()
        {
            _resend = true;
        }
    }
}
