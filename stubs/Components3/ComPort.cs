// Replacement for Components3's serial port (ComPort / IComPort / ComPortClass, and the
// ICommunicationStreamRS232 view that the flash programmer takes). The only port on the system is
// the plain stand-in for the instrument (see Instrument/Device.cs): EnumSystemPorts lists its port
// number, and Open on that number links the port to it. Any other number does not open.
using System;
using System.Runtime.CompilerServices;
using Components3.Instrument;

[assembly: InternalsVisibleTo("Taltevan.C3")]

namespace Components3
{
    /// <summary>
    /// A serial port.
    /// </summary>
    public interface IComPort
    {
        /// <summary>
        /// Opens the port COM<paramref name="portNumber"/>; false when there is no such port.
        /// </summary>
        bool Open(ushort portNumber);

        void Close();

        /// <summary>
        /// Baud rate of the PC side of the link.
        /// </summary>
        uint BaudRate { get; set; }

        /// <summary>
        /// The numbers of the ports present, as a boxed ushort[].
        /// </summary>
        object EnumSystemPorts();

        /// <summary>
        /// The number of the port last opened.
        /// </summary>
        ushort PortNumber { get; }

        bool IsOpen { get; }

        /// <summary>
        /// Sends a line of text (a terminal command) to the instrument.
        /// </summary>
        void WriteLine(string text);

        /// <summary>
        /// Drops the text received and not yet read.
        /// </summary>
        void ClearReadBuffer();
    }

    /// <summary>
    /// A serial port.
    /// </summary>
    public interface ComPort : IComPort
    {
    }

    /// <summary>
    /// A serial port seen as a byte stream, as the flash programmer uses it.
    /// </summary>
    public interface ICommunicationStreamRS232
    {
        uint BaudRate { get; set; }

        bool IsOpen { get; }
    }

    /// <summary>
    /// The creatable serial port.
    /// </summary>
    public class ComPortClass : ComPort, ICommunicationStreamRS232
    {
        private readonly System.Text.StringBuilder _received = new System.Text.StringBuilder();
        private uint _baudRate = 9600;

        public uint BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public ushort PortNumber { get; private set; }

        public bool IsOpen
        {
            get { return Device != null; }
        }

        /// <summary>
        /// The instrument at the other end while the port is open.
        /// </summary>
        internal Device Device { get; private set; }

        public bool Open(ushort portNumber)
        {
            Close();
            Device device = Device.ForCurrentFolder();
            if (portNumber != device.PortNumber)
            {
                return false;
            }
            PortNumber = portNumber;
            Device = device;
            return true;
        }

        public void Close()
        {
            Device = null;
            _received.Length = 0;
        }

        public object EnumSystemPorts()
        {
            return new ushort[] { Device.ForCurrentFolder().PortNumber };
        }

        public void WriteLine(string text)
        {
            if (Device != null && Device.BaudRate == _baudRate)
            {
                _received.Append(Device.ExecuteText(text));
            }
        }

        public void ClearReadBuffer()
        {
            _received.Length = 0;
        }

        /// <summary>
        /// Whether the two ends of an open link run at the same rate, so that they hear each
        /// other.
        /// </summary>
        internal bool CanTalk
        {
            get { return Device != null && Device.BaudRate == _baudRate; }
        }
    }
}
