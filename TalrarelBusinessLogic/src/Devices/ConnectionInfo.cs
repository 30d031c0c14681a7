namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Where an instrument was found: its serial port, the baud rate it answered at and its serial
    /// number.
    /// </summary>
    public class ConnectionInfo
    {
        public ushort ComportNumber { get; set; }

        public ushort BaudRate { get; set; }

        public string SerialNumber { get; set; }
    }
}
