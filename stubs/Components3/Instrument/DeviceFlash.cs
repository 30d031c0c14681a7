// Plain stand-in for the instrument (no real instrument is reached): its flash memories. A
// firmware upgrade (FlsBegin, FlsWrite..., FlsEnd) stores the image as Firmware.bin in the
// instrument's folder; an image that carries the text "InstrumentVersion=<number>" makes that
// number the firmware version. The flow display box (present while the state's IqBoxFlags is 1 or
// more) has a flash of its own, kept as FlowDisplay.bin, that the STM32 programmer erases, writes,
// reads back and starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Components3.Instrument
{
    internal sealed partial class Device
    {
        /// <summary>Address of the flow display's flash.</summary>
        internal const uint FlowDisplayFlashBase = 0x08000000;

        /// <summary>Size of the flow display's flash.</summary>
        private const int FlowDisplayFlashSize = 0x100000;

        private MemoryStream _flash;
        private uint _flashSize;

        private string FlowDisplayImage
        {
            get { return Path.Combine(Folder, "FlowDisplay.bin"); }
        }

        private void Flash(string command, DeviceState state, YcpBuffer input, List<DeviceReply> replies)
        {
            switch (command)
            {
                case "FlsBegin":
                    _flashSize = input.ReadDword();
                    _flash = new MemoryStream();
                    break;
                case "FlsWrite":
                    if (_flash == null)
                    {
                        replies.Add(Error(ErrorFailed, "No firmware upgrade is under way."));
                        return;
                    }
                    byte[] chunk = input.ReadRest();
                    _flash.Write(chunk, 0, chunk.Length);
                    break;
                case "FlsEnd":
                    if (_flash == null || _flashSize == 0 || _flash.Length != _flashSize)
                    {
                        _flash = null;
                        replies.Add(Error(ErrorFailed, "The firmware image is incomplete."));
                        return;
                    }
                    byte[] image = _flash.ToArray();
                    _flash = null;
                    File.WriteAllBytes(Path.Combine(Folder, "Firmware.bin"), image);
                    Match version = Regex.Match(Encoding.ASCII.GetString(image), @"InstrumentVersion=(\d{1,5})");
                    if (version.Success && int.Parse(version.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) <= ushort.MaxValue)
                    {
                        state.Set("FirmwareVersion", version.Groups[1].Value);
                        state.Save();
                    }
                    break;
                case "FlsAbort":
                    _flash = null;
                    break;
            }
            replies.Add(new DeviceReply());
        }

        /// <summary>
        /// Whether the flow display box is there to answer its programmer.
        /// </summary>
        internal bool FlowDisplayAnswers()
        {
            lock (this)
            {
                return LoadState().GetLong("IqBoxFlags") >= 1;
            }
        }

        /// <summary>
        /// Erases the flow display's flash.
        /// </summary>
        internal void FlowDisplayErase()
        {
            lock (this)
            {
                File.WriteAllBytes(FlowDisplayImage, new byte[0]);
            }
        }

        /// <summary>
        /// Writes <paramref name="data"/> to the flow display's flash at <paramref name="address"/>.
        /// </summary>
        internal void FlowDisplayWrite(uint address, byte[] data)
        {
            lock (this)
            {
                long offset = FlowDisplayOffset(address, data.Length);
                using (var stream = new FileStream(FlowDisplayImage, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    stream.Position = offset;
                    stream.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Reads <paramref name="count"/> bytes of the flow display's flash at
        /// <paramref name="address"/> (erased bytes read 0xFF).
        /// </summary>
        internal byte[] FlowDisplayRead(uint address, int count)
        {
            lock (this)
            {
                long offset = FlowDisplayOffset(address, count);
                var result = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    result[i] = 0xFF;
                }
                if (File.Exists(FlowDisplayImage))
                {
                    byte[] flash = File.ReadAllBytes(FlowDisplayImage);
                    for (long i = offset; i < flash.Length && i < offset + count; i++)
                    {
                        result[i - offset] = flash[i];
                    }
                }
                return result;
            }
        }

        private static long FlowDisplayOffset(uint address, int count)
        {
            long offset = (long)address - FlowDisplayFlashBase;
            if (offset < 0 || offset + count > FlowDisplayFlashSize)
            {
                throw new ArgumentOutOfRangeException("address", "The address is outside the flow display's flash.");
            }
            return offset;
        }
    }
}
