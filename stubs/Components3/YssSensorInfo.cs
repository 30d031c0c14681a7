// Replacement for Components3's YssSensorInfo (the description of an instrument: its system
// info and its named settings structures), read from a data file's header or kept by the live
// session, and for the data part of YcpSystemInfo (firmware version, serial number, sub-type,
// clock offset). YcpSystemInfo is partial: the live session adds its own members elsewhere.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Components3
{
    /// <summary>
    /// System info and named structures of one instrument.
    /// </summary>
    public class YssSensorInfo
    {
        private readonly YssStructureCollection _structures = new YssStructureCollection();

        public YssSensorInfo()
        {
            SystemInfo = new YcpSystemInfo();
        }

        /// <summary>
        /// Firmware version, serial number and sub-type of the instrument.
        /// </summary>
        public YcpSystemInfo SystemInfo { get; set; }

        /// <summary>
        /// The structures by name (IQSetup, Setup, Info, iqState, ...); null for a name not held.
        /// </summary>
        public YssStructureCollection Structures
        {
            get { return _structures; }
        }

        /// <summary>
        /// Same as <c>Structures[name]</c>.
        /// </summary>
        public YtsFixedValue get_Structures(string name)
        {
            return _structures[name];
        }
    }

    /// <summary>
    /// Named structures of a <see cref="YssSensorInfo"/>; names match without regard to case.
    /// </summary>
    public class YssStructureCollection : IEnumerable<YtsFixedValue>
    {
        private readonly List<YtsFixedValue> _items = new List<YtsFixedValue>();

        /// <summary>
        /// The structure of that name, or null. Setting replaces (or adds) the structure and
        /// gives it that name; setting null removes it.
        /// </summary>
        public YtsFixedValue this[string name]
        {
            get { return _items.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
            set
            {
                int i = _items.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                {
                    if (i >= 0)
                    {
                        _items.RemoveAt(i);
                    }
                    return;
                }
                value.Name = name;
                if (i >= 0)
                {
                    _items[i] = value;
                }
                else
                {
                    _items.Add(value);
                }
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator<YtsFixedValue> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// System info of an instrument.
    /// </summary>
    public partial class YcpSystemInfo
    {
        /// <summary>
        /// Firmware version.
        /// </summary>
        public ushort InstrumentVersion { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// "Std", "Plus", "Pipe", "SL3000", "SL1500", "SL500", ...
        /// </summary>
        public string InstrumentSubType { get; set; }

        /// <summary>
        /// Instrument clock minus PC clock, in microseconds.
        /// </summary>
        public double TimeDifferenceUs { get; set; }
    }
}
