using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using csmatio.io;
using csmatio.types;
using Xunit;

namespace Talrarel.Tests
{
    public class DataFilesTests
    {
        /// <summary>
        /// A structure as the MATLAB export builds it (a scalar and a text field) is written as a
        /// level-5 MAT file: the 128-byte header, then a miMATRIX struct element with its name,
        /// its field names and each field's own matrix.
        /// </summary>
        [Fact]
        public void MatFileWriter_WritesStructureAsLevel5MatFile()
        {
            var structure = new MLStructure("System_IqState", new[] { 1, 1 });
            structure["flowSampleNumber"] = new MLDouble("", new double[] { 42 }, 1);
            structure["units"] = new MLChar("", "m/s");
            string path = Path.Combine(Path.GetTempPath(), "DataFilesTests-" + Guid.NewGuid().ToString("N") + ".mat");
            try
            {
                new MatFileWriter(path, new List<MLArray> { structure }, false);
                byte[] bytes = File.ReadAllBytes(path);

                Assert.Equal("MATLAB 5.0 MAT-file", Encoding.ASCII.GetString(bytes, 0, 19));
                Assert.Equal(new byte[] { 0x00, 0x01, (byte)'I', (byte)'M' }, Slice(bytes, 124, 4));

                // miMATRIX element spanning the rest of the file, of class mxSTRUCT, 1 by 1.
                Assert.Equal(14, BitConverter.ToInt32(bytes, 128));
                Assert.Equal(bytes.Length - 136, BitConverter.ToInt32(bytes, 132));
                Assert.Equal(2, bytes[144]);
                Assert.Equal(new[] { 1, 1 }, new[] { BitConverter.ToInt32(bytes, 160), BitConverter.ToInt32(bytes, 164) });
                Assert.Equal("System_IqState", Encoding.ASCII.GetString(bytes, 176, BitConverter.ToInt32(bytes, 172)));

                // Field names in order, each in a slot of the declared length.
                int nameLength = BitConverter.ToInt32(bytes, 200);
                Assert.Equal(2 * nameLength, BitConverter.ToInt32(bytes, 212));
                Assert.Equal("flowSampleNumber", Encoding.ASCII.GetString(bytes, 216, nameLength).TrimEnd('\0'));
                Assert.Equal("units", Encoding.ASCII.GetString(bytes, 216 + nameLength, nameLength).TrimEnd('\0'));

                // First field: an unnamed 1-by-1 mxDOUBLE matrix holding 42.
                int field = 216 + 2 * nameLength;
                Assert.Equal(14, BitConverter.ToInt32(bytes, field));
                Assert.Equal(6, bytes[field + 16]);
                Assert.Equal(0, BitConverter.ToInt32(bytes, field + 44));
                Assert.Equal(9, BitConverter.ToInt32(bytes, field + 48));
                Assert.Equal(42.0, BitConverter.ToDouble(bytes, field + 56));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static byte[] Slice(byte[] bytes, int start, int count)
        {
            var slice = new byte[count];
            Array.Copy(bytes, start, slice, 0, count);
            return slice;
        }
    }
}
