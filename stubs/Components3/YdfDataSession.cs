// Replacement for Components3's YdfDataSession / YdfDataSessionClass: a recorded data file
// (.sl flow data, .bng beam-check pings) with its sensor info, start time and tables. The
// instrument maker's binary file format is not reproduced; files are kept in this plain text
// format of the replacement's own (UTF-8, one item per line, leading white space ignored, blank
// lines and lines starting with '#' skipped):
//
//   YDF-TEXT 1                                    first line: marks the format
//   start 2021-06-01T10:00:00                     FileStartTime
//   system version=3116 serial=SL1234 subtype=SL3000
//                                                 SensorInfo.SystemInfo (version = firmware)
//   structure IQSetup                             a sensor structure (YtsFixedValue), one line
//     flowSetup.sideLookingCellBegin f64 m = 0.25     per field: "path kind [unit] = value"
//   endstructure
//   table FlowData                                tables in order: index 0, 1, ...
//     sample                                      starts the next sample of the table
//       SampleNumber u32 = 1                      a field: "name[index] [kind [unit]] = value"
//       Vel f64 mm/s = 120.5 130 null NaN         or elements 0, 1, ... of a numeric field
//       sub UswFlow                               a sub-sample of the current sample (subs nest)
//         NumberGoodCells u16 = 10 12 0 0
//       endsub
//       burst Profile-0                           the sample's burst table (profile cells):
//         Vel f64 m/s | SNR f64 dB | Amp u16 counts   its columns, then one row (cell) a line
//         0.12 20.5 140
//       endburst
//   endtable
//
// Kinds: str u8 i8 i16 u16 i32 u32 i64 u64 f32 f64 time. The first line naming a field (per table
// and sub-sample path; per burst-table name for bursts) gives its kind and unit, which then hold
// for the whole table; later lines may leave them out. Values use the invariant culture; times
// are written yyyy-MM-ddTHH:mm:ss.fffffff; a str value is the rest of the line (\\, \n, \r, \t
// escaped). NaN is NaN; "null" (or nothing, for a number) is a bad value: a sample read gives
// DBNull, a column read (ReadSafeArray, ReadDoubleArray) gives NaN, a bulk read (GetArray) gives
// the caller's bad value. Integer fields hold the firmware's bad marker 32639 as a plain value.
// Burst rows are kept as text until the burst table is loaded. A file cut off inside a table (no
// endtable) opens with what it holds: OpenDirectFile returns false and SessionState is
// PENDING_DATA.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Components3
{
    /// <summary>
    /// State of a <see cref="YdfDataSession"/>.
    /// </summary>
    public enum eYdfSessionState
    {
        /// <summary>Created, no file held (also after a failed open, and after Close).</summary>
        Started = 0,
        /// <summary>A file is open but ends inside a table: it holds what was written so far.</summary>
        PENDING_DATA = 1,
        /// <summary>A whole file is open.</summary>
        YdfOpenedInDirectMode = 2,
        /// <summary>A session that holds data but cannot be written back.</summary>
        eSessionReadOnly = 3
    }

    /// <summary>
    /// Buffer sizes for <see cref="YdfDataSession.OpenDirectFile"/>.
    /// </summary>
    public static class YdfDefines
    {
        /// <summary>Buffer size that reads the whole file at once.</summary>
        public const int CAP_BUFSIZE_COMPLETE_DIRECT = -1;
    }

    /// <summary>
    /// A data file: sensor info, start time and tables.
    /// </summary>
    public class YdfDataSession
    {
        private readonly YdfTableCollection _tables = new YdfTableCollection();

        public YdfDataSession()
        {
            SensorInfo = new YssSensorInfo();
            SessionState = eYdfSessionState.Started;
        }

        /// <summary>
        /// System info and structures of the instrument that wrote the file.
        /// </summary>
        public YssSensorInfo SensorInfo { get; set; }

        /// <summary>
        /// Time of the file's start.
        /// </summary>
        public DateTime FileStartTime { get; set; }

        public eYdfSessionState SessionState { get; private set; }

        /// <summary>
        /// Path of the file last opened or saved.
        /// </summary>
        public string FilePath { get; private set; }

        public int TableCount
        {
            get { return _tables.Count; }
        }

        /// <summary>
        /// Tables by index or by name (names match without regard to case); null for a name not
        /// held.
        /// </summary>
        public YdfTableCollection Tables
        {
            get { return _tables; }
        }

        /// <summary>
        /// Same as <c>Tables[key]</c>, for an int, uint or string key.
        /// </summary>
        public YdfTable get_Tables(object key)
        {
            return _tables.Get(key);
        }

        /// <summary>
        /// Opens a data file whole (the buffer size and status handler have no effect on this
        /// text form). True when the whole file was read. A file cut off inside a table gives
        /// false with <see cref="eYdfSessionState.PENDING_DATA"/> and what it holds; a missing or
        /// unreadable file gives false with <see cref="eYdfSessionState.Started"/> and nothing.
        /// </summary>
        public bool OpenDirectFile(string path, int bufferSize, object statusHandler = null)
        {
            return Open(path, false);
        }

        /// <summary>
        /// Reads only the header of a data file: start time, system info and structures.
        /// </summary>
        public bool LoadFileHeader(string path)
        {
            return Open(path, true);
        }

        /// <summary>
        /// Names of the fields of all tables, "table.field" (with "table.sub.field" for sub-sample
        /// fields when <paramref name="withSubSamples"/>).
        /// </summary>
        public string[] GetFieldNames(bool withSubSamples)
        {
            var names = new List<string>();
            foreach (YdfTable table in _tables)
            {
                foreach (YdfFieldDef f in table.Schema.Fields)
                {
                    if (f.Path.Length == 0)
                    {
                        names.Add(table.Name + "." + f.Name);
                    }
                    else if (withSubSamples)
                    {
                        names.Add(table.Name + "." + f.Path + "." + f.Name);
                    }
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Drops the tables and structures held.
        /// </summary>
        public void Close()
        {
            _tables.Clear();
            SensorInfo = new YssSensorInfo();
            SessionState = eYdfSessionState.Started;
        }

        /// <summary>
        /// Adds an empty table at the end (or returns the one of that name).
        /// </summary>
        public YdfTable CreateTable(string name)
        {
            YdfTable table = _tables[name];
            if (table == null)
            {
                table = new YdfTable(name);
                _tables.Add(table);
            }
            return table;
        }

        /// <summary>
        /// Writes the session to <paramref name="path"/> in the text form above.
        /// </summary>
        public void SaveFile(string path)
        {
            using (var writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
            {
                YdfTextFormat.Write(this, writer);
            }
            FilePath = path;
        }

        private bool Open(string path, bool headerOnly)
        {
            Close();
            bool complete;
            try
            {
                using (var reader = new StreamReader(path, System.Text.Encoding.UTF8))
                {
                    complete = YdfTextFormat.Read(this, reader, headerOnly);
                }
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException
                || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Close();
                return false;
            }
            FilePath = path;
            SessionState = complete ? eYdfSessionState.YdfOpenedInDirectMode : eYdfSessionState.PENDING_DATA;
            return complete;
        }
    }

    /// <summary>
    /// The creatable name of <see cref="YdfDataSession"/>.
    /// </summary>
    public class YdfDataSessionClass : YdfDataSession
    {
    }

    /// <summary>
    /// Tables of a <see cref="YdfDataSession"/> by index or name.
    /// </summary>
    public class YdfTableCollection : IEnumerable<YdfTable>
    {
        private readonly List<YdfTable> _items = new List<YdfTable>();

        public YdfTable this[int index]
        {
            get { return _items[index]; }
        }

        public YdfTable this[uint index]
        {
            get { return _items[checked((int)index)]; }
        }

        public YdfTable this[string name]
        {
            get { return _items.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        internal YdfTable Get(object key)
        {
            if (key is string)
            {
                return this[(string)key];
            }
            return _items[Convert.ToInt32(key, System.Globalization.CultureInfo.InvariantCulture)];
        }

        internal void Add(YdfTable table)
        {
            _items.Add(table);
        }

        internal void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<YdfTable> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
