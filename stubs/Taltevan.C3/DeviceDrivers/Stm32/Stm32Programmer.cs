// Replacement for Taltevan.C3's STM32 flash programmer, which loads a firmware image into the
// flow display box through a serial port: it erases the box's flash, writes the image at the start
// address, reads it back to verify it and leaves the box to run it. Behind the port answers the
// plain stand-in for the instrument of Components3, whose flow display keeps its flash in the
// instrument's folder.
using System;
using System.IO;
using System.Linq;
using Components3;

namespace Taltevan.C3.DeviceDrivers.Stm32
{
    /// <summary>
    /// Flash programmer of the flow display's STM32 controller.
    /// </summary>
    public static class Stm32Programmer
    {
        /// <summary>
        /// Bytes written or verified at a time.
        /// </summary>
        private const int BlockSize = 256;

        /// <summary>
        /// Programs the image <paramref name="filePath"/> at <paramref name="startAddress"/>,
        /// verifies it and starts it. Progress (writing up to 50, verifying up to 100), errors and
        /// abort go through <paramref name="statusHandler"/>. False when the box does not answer,
        /// the image cannot be read or does not fit, the verify fails or the handler aborts.
        /// </summary>
        /// <param name="options">Programming options; none are defined.</param>
        public static bool ProgramVerifyAndRun(ICommunicationStreamRS232 stream, object options, string filePath, uint startAddress, IStatusHandler statusHandler)
        {
            var port = stream as ComPortClass;
            if (port == null || !port.IsOpen || !port.Device.FlowDisplayAnswers())
            {
                Report(statusHandler, "The flow display does not answer.");
                return false;
            }
            byte[] image;
            try
            {
                image = File.ReadAllBytes(filePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Report(statusHandler, e.Message);
                return false;
            }
            if (image.Length == 0)
            {
                Report(statusHandler, "The firmware image is empty.");
                return false;
            }
            try
            {
                port.Device.FlowDisplayErase();
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int offset = 0; offset < image.Length; offset += BlockSize)
                    {
                        if (statusHandler != null && statusHandler.CheckAbort())
                        {
                            return false;
                        }
                        byte[] block = image.Skip(offset).Take(BlockSize).ToArray();
                        uint address = startAddress + (uint)offset;
                        if (pass == 0)
                        {
                            port.Device.FlowDisplayWrite(address, block);
                        }
                        else if (!port.Device.FlowDisplayRead(address, block.Length).SequenceEqual(block))
                        {
                            Report(statusHandler, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Verify failed at 0x{0:X8}.", address));
                            return false;
                        }
                        if (statusHandler != null)
                        {
                            statusHandler.ReportProgress((int)(50L * pass + 50L * (offset + block.Length) / image.Length));
                        }
                    }
                }
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException || e is IOException || e is UnauthorizedAccessException)
            {
                Report(statusHandler, e.Message);
                return false;
            }
            return true;
        }

        private static void Report(IStatusHandler statusHandler, string message)
        {
            if (statusHandler != null)
            {
                statusHandler.Error(0, message);
            }
        }
    }
}
