/*
 * Handles serial-port work for a display upgrade: listing system ports, checking whether one can
 * be opened, and writing firmware to an STM32 device. Each method makes its own ComPortClass, so
 * no port object is shared between calls.
 */
using System.Collections.Generic;
using Components3;
using Taltevan.C3.DeviceDrivers.Stm32;

namespace Talrarel.BusinessLogic.Devices
{
    public static class FlowDisplayUpgrade
    {
        /// <summary>
        /// Gets the available ports on the system.
        /// </summary>
        public static IList<ushort> GetAvailablePorts()
        {
            var comPort = new ComPortClass();
			var ports = ((IComPort)comPort).EnumSystemPorts();
            // The cast assumes EnumSystemPorts returns a ushort array; any other runtime type
            // throws InvalidCastException here.
            return (ushort[])ports;
        }

        /// <summary>
        /// Determines whether the specified port number is open.
        /// </summary>
        /// <param name="portNumber">The port number.</param>
        public static bool IsPortOpen(ushort portNumber)
        {
            var comPort = new ComPortClass();
            // The result of Open is the answer, and the port is closed right away so that the
            // check does not leave it held.
            bool result = ((IComPort)comPort).Open(portNumber);
			((IComPort)comPort).Close();
            return result;
        }

        public static bool UpgradeFirmware(ushort portNumber, string filePath, OperationStatusHandler statusHandler)
        {
            var comPort = new ComPortClass();
            ((IComPort)comPort).Open(portNumber);
			((IComPort)comPort).BaudRate = 115200;
            // Programs, verifies and starts the image at the given address at 115200 baud. The
            // result is taken before Close, which runs only if no exception is thrown.
            bool result = Stm32Programmer.ProgramVerifyAndRun((ICommunicationStreamRS232)comPort, null, filePath, 0x08000000u, (IStatusHandler)statusHandler);
			((IComPort)comPort).Close();
            return result;
        }
    }
}
