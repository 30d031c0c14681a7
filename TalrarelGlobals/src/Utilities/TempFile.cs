using System;
using System.IO;

namespace Talrarel.Globals.Utilities
{
    /// <summary>
    /// A file in the temporary folder that lives until Dispose deletes it. Cast to string it gives
    /// the file's path.
    /// </summary>
    public sealed class TempFile : IDisposable
    {
        private readonly string _filePath;

        public TempFile()
        {
            _filePath = Path.GetTempFileName();
        }

        public static explicit operator string(TempFile tempFile)
        {
            return tempFile._filePath;
        }

        public void Dispose()
        {
            GlobalUtilities.TryDeleteFile(_filePath);
        }
    }
}
