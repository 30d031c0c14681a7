// Plain stand-in for the instrument (no real instrument is reached): the beam check ("mini-ping").
// The prestart takes a ping configuration (a MiniPingConfig3 structure) and answers with the beam
// directions (MiniPingSysInfo, from Info) and the cell ranges (MiniPingInfo3: cells half a pulse
// length apart, from the blank to the range of each beam). Each ping request is then answered with
// one ping: per beam in the mask that the instrument has, its noise level and the echo amplitude
// of each cell (Water.cs).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Components3.Instrument
{
    internal sealed partial class Device
    {
        /// <summary>Most cells a beam returns.</summary>
        private const int MaxPingCells = 512;

        private YtsFixedValue _pingConfig;

        private void Ping(string command, DeviceState state, YcpBuffer input, List<DeviceReply> replies)
        {
            var output = new YcpWriter();
            switch (command)
            {
                case "PingPrestart":
                    _pingConfig = YtsFixedValue.FromText("MiniPingConfig3", input.ReadLpString());
                    Water water = Measure(state);
                    var sysInfo = new YtsFixedValue("MiniPingSysInfo");
                    var info = new YtsFixedValue("MiniPingInfo3");
                    sysInfo.Set("beamCount", "", (byte)Water.BeamCount);
                    for (int i = 0; i < Water.BeamCount; i++)
                    {
                        sysInfo.Set(BeamPath(i, "azimuth"), "rad", (float)water.Azimuth(i));
                        sysInfo.Set(BeamPath(i, "elevation"), "rad", (float)water.Elevation(i));
                        double offset, scale;
                        int cells;
                        CellRanges(i, out offset, out scale, out cells);
                        info.Set(BeamPath(i, "rangeOffset"), "m", offset);
                        info.Set(BeamPath(i, "rangeScale"), "m", scale);
                    }
                    output.WriteLpString(sysInfo.ToText());
                    output.WriteLpString(info.ToText());
                    break;
                case "PingRequest":
                    if (_pingConfig == null)
                    {
                        replies.Add(Error(ErrorFailed, "No ping configuration was sent."));
                        return;
                    }
                    uint id = input.ReadDword();
                    Water now = Measure(state);
                    int mask = (int)Water.Number(_pingConfig, "beamMask", "");
                    output.WriteDword(id);
                    output.WriteInt64((Now(state) - YdfValues.TimeBase).Ticks / 10);
                    output.WriteDword(Water.BeamCount);
                    for (int i = 0; i < Water.BeamCount; i++)
                    {
                        double offset, scale;
                        int cells;
                        CellRanges(i, out offset, out scale, out cells);
                        bool pinged = (mask & (1 << i)) != 0 && now.HasBeam(i) && cells > 0;
                        output.WriteByte((byte)(pinged ? 1 : 0));
                        if (!pinged)
                        {
                            continue;
                        }
                        bool attenuated = Water.Number(_pingConfig, BeamPath(i, "receiverAttenuation"), "") != 0;
                        output.WriteFloat((float)now.NoiseLevel);
                        output.WriteDword((uint)cells);
                        for (int k = 0; k < cells; k++)
                        {
                            output.WriteFloat((float)now.Amplitude(i, offset + k * scale, scale, attenuated));
                        }
                    }
                    break;
                case "PingStop":
                    _pingConfig = null;
                    break;
            }
            replies.Add(new DeviceReply { Data = output.ToArray() });
        }

        /// <summary>
        /// Range of the first cell, cell spacing (m) and number of cells of a beam under the ping
        /// configuration.
        /// </summary>
        private void CellRanges(int beam, out double offset, out double scale, out int cells)
        {
            double blank = Water.Number(_pingConfig, BeamPath(beam, "blankLength"), "m");
            double pulse = Water.Number(_pingConfig, BeamPath(beam, "pulseLength"), "m");
            double range = Water.Number(_pingConfig, BeamPath(beam, "range"), "m");
            scale = pulse / 2;
            offset = blank + scale;
            cells = scale > 0 ? (int)Math.Min(MaxPingCells, Math.Max(0, Math.Floor((range - blank) / scale))) : 0;
        }

        private static string BeamPath(int beam, string field)
        {
            return "beam[" + beam.ToString(CultureInfo.InvariantCulture) + "]." + field;
        }
    }
}
