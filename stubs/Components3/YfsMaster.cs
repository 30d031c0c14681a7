// Replacement for Components3's recorder file system client (YfsMaster / YfsMasterClass, reached
// as RealtimeSession.yfs) and its file entries. It lists, measures, downloads and formats the
// instrument's recorder through the YCP master; the plain stand-in for the instrument keeps the
// recorder as a folder (Instrument/DeviceRecorder.cs).
using System;
using System.Collections.Generic;
using System.IO;

namespace Components3
{
    /// <summary>
    /// One file of the recorder.
    /// </summary>
    public class YfsFileInfo
    {
        public string Name { get; internal set; }

        /// <summary>
        /// Time the file was last written.
        /// </summary>
        public DateTime Time { get; internal set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public long Size { get; internal set; }
    }

    /// <summary>
    /// The recorder's file system.
    /// </summary>
    public class YfsMaster
    {
        /// <summary>
        /// Bytes asked for at a time while downloading.
        /// </summary>
        private const uint ChunkSize = 16384;

        private readonly List<YfsFileInfo> _files = new List<YfsFileInfo>();
        private YcpMaster _ycp;

        /// <summary>
        /// Receives progress, errors and abort requests of downloads and formats; may be null.
        /// </summary>
        public IStatusHandler StatusHandler { get; set; }

        /// <summary>
        /// Number of files of the last listing.
        /// </summary>
        public uint FileCount
        {
            get { return (uint)_files.Count; }
        }

        /// <summary>
        /// Free bytes of the recorder; 0 when the instrument does not answer.
        /// </summary>
        public double FreeSpace
        {
            get { return Space(0); }
        }

        /// <summary>
        /// Size of the recorder in bytes; 0 when the instrument does not answer.
        /// </summary>
        public double TotalSpace
        {
            get { return Space(1); }
        }

        /// <summary>
        /// Works through <paramref name="ycp"/> from now on.
        /// </summary>
        public void Init(YcpMaster ycp)
        {
            _ycp = ycp;
        }

        /// <summary>
        /// Lists the files of a recorder folder ("" the root, "RAW"); false when the listing
        /// fails (the last listing is then empty).
        /// </summary>
        public bool EnumFiles(string folder)
        {
            _files.Clear();
            if (_ycp == null || !_ycp.SendStringCommand("YfsEnumFiles", folder ?? "", "", ""))
            {
                return false;
            }
            if (_ycp.WaitForResultPacket(0, 10000) == null)
            {
                return false;
            }
            YcpPacket packet;
            while ((packet = _ycp.WaitForResultPacket(0, 1000)) != null && packet.SubType != YcpConstants.YCP_RESULT_ENUM_END)
            {
                var file = new YfsFileInfo();
                file.Name = packet.PacketData.ReadLpString();
                file.Time = YdfValues.TimeBase.AddTicks(packet.PacketData.ReadInt64() * 10);
                file.Size = (long)packet.PacketData.ReadQword();
                _files.Add(file);
            }
            if (packet == null)
            {
                _files.Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entry <paramref name="index"/> of the last listing.
        /// </summary>
        public YfsFileInfo get_Files(uint index)
        {
            return _files[checked((int)index)];
        }

        /// <summary>
        /// Downloads a recorder file ("name" or "RAW\name") to <paramref name="localPath"/>. With
        /// <paramref name="resume"/> a shorter local file is taken as the first part of the file
        /// and only the rest is fetched. False when the file cannot be read, the transfer fails or
        /// the status handler aborts it; what came so far stays in the local file.
        /// </summary>
        public bool DownloadFile(string remoteName, string localPath, bool resume)
        {
            var name = new YcpWriter();
            name.WriteLpString(remoteName);
            YcpPacket sizePacket = _ycp == null ? null : _ycp.Request("YfsFileSize", name.ToArray());
            if (sizePacket == null)
            {
                ReportLastError();
                return false;
            }
            long size = (long)sizePacket.PacketData.ReadQword();
            long offset = resume && File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
            if (offset > size)
            {
                offset = 0;
            }
            using (var stream = new FileStream(localPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                while (offset < size)
                {
                    if (StatusHandler != null && StatusHandler.CheckAbort())
                    {
                        return false;
                    }
                    var request = new YcpWriter();
                    request.WriteLpString(remoteName);
                    request.WriteQword((ulong)offset);
                    request.WriteDword((uint)Math.Min(ChunkSize, size - offset));
                    YcpPacket chunk = _ycp.Request("YfsRead", request.ToArray());
                    byte[] data = chunk == null ? new byte[0] : chunk.PacketData.ReadRest();
                    if (data.Length == 0)
                    {
                        ReportLastError();
                        return false;
                    }
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    offset += data.Length;
                    if (StatusHandler != null)
                    {
                        StatusHandler.ReportProgress((int)(100 * offset / size));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes all files of the recorder; false when the instrument refuses.
        /// </summary>
        public bool FormatVolume()
        {
            if (StatusHandler != null)
            {
                StatusHandler.ReportProgress(0);
            }
            if (_ycp == null || _ycp.Request("YfsFormat", new byte[0]) == null)
            {
                ReportLastError();
                return false;
            }
            _files.Clear();
            if (StatusHandler != null)
            {
                StatusHandler.ReportProgress(100);
            }
            return true;
        }

        private double Space(int which)
        {
            YcpPacket packet = _ycp == null ? null : _ycp.Request("YfsSpace", new byte[0]);
            if (packet == null)
            {
                return 0;
            }
            ulong free = packet.PacketData.ReadQword();
            ulong total = packet.PacketData.ReadQword();
            return which == 0 ? free : total;
        }

        private void ReportLastError()
        {
            if (StatusHandler != null && _ycp != null)
            {
                StatusHandler.Error(_ycp.LastError.Code, _ycp.LastError.Message);
            }
        }
    }

    /// <summary>
    /// The creatable recorder file system client.
    /// </summary>
    public class YfsMasterClass : YfsMaster
    {
    }
}
