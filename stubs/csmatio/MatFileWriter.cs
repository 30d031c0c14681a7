// Replacement for csmatio's MatFileWriter (csmatio.io): writes arrays to a MATLAB level-5 MAT
// file, uncompressed, that any MAT-file reader opens: a 128-byte header (text, version 0x0100,
// endian mark "IM") followed by one miMATRIX element per array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using csmatio.types;

namespace csmatio.io
{
    /// <summary>
    /// Writes a MAT file on construction.
    /// </summary>
    public class MatFileWriter
    {
        /// <param name="fileName">Path of the file, replaced if it exists.</param>
        /// <param name="data">The arrays, written under their names.</param>
        /// <param name="compress">Ignored: the file is always written uncompressed.</param>
        public MatFileWriter(string fileName, List<MLArray> data, bool compress)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                WriteHeader(stream);
                var writer = new MatElementWriter(stream);
                foreach (MLArray array in data)
                {
                    array.WriteMatrix(writer, array.Name);
                }
                writer.Flush();
            }
        }

        private static void WriteHeader(Stream stream)
        {
            string text = "MATLAB 5.0 MAT-file, Platform: .NET, Created on: "
                + DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var header = new byte[128];
            for (int i = 0; i < 116; i++)
            {
                header[i] = (byte)' ';
            }
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, 116), header, 0);
            // Bytes 116-123: no subsystem data. Then version 0x0100 and the endian mark 'I' 'M'.
            header[124] = 0x00;
            header[125] = 0x01;
            header[126] = (byte)'I';
            header[127] = (byte)'M';
            stream.Write(header, 0, header.Length);
        }
    }
}
