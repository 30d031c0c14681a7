using System;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// A file on the instrument's recorder that is not yet, or not fully, downloaded.
    /// </summary>
    public class DeviceFileInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceFileInfo"/> class.
        /// </summary>
        /// <param name="name">The name on the recorder, with its folder for files below the root.</param>
        /// <param name="creationTime">The file time on the recorder.</param>
        /// <param name="size">The size on the recorder, in bytes.</param>
        /// <param name="bytesAlreadyDownloaded">The size of the local copy, in bytes.</param>
        public DeviceFileInfo(string name, DateTime creationTime, long size, long bytesAlreadyDownloaded)
        {
            Name = name;
            CreationTime = creationTime;
            Size = size;
            BytesAlreadyDownloaded = bytesAlreadyDownloaded;
        }

        public string Name { get; private set; }

        public DateTime CreationTime { get; private set; }

        public long Size { get; private set; }

        /// <summary>
        /// Bytes of the file already held locally; a download resumes from there.
        /// </summary>
        public long BytesAlreadyDownloaded { get; set; }

        public long BytesLeftToDownload
        {
            get { return Size - BytesAlreadyDownloaded; }
        }
    }
}
