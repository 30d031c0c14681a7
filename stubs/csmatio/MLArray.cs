// Replacement for the array types of csmatio (csmatio.types), the MAT-file library that the
// MATLAB export writes through: MLArray and the three kinds the export builds, MLDouble (real
// double matrix), MLChar (text) and MLStructure (1-by-1 structure with named fields). Each array
// writes itself as a level-5 MAT-file miMATRIX element (see MatFileWriter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace csmatio.types
{
    /// <summary>
    /// A named MATLAB array.
    /// </summary>
    public abstract class MLArray
    {
        internal const int mxSTRUCT_CLASS = 2;
        internal const int mxCHAR_CLASS = 4;
        internal const int mxDOUBLE_CLASS = 6;

        protected MLArray(string name, int[] dimensions)
        {
            Name = name ?? "";
            Dimensions = dimensions;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Size of each dimension (rows, columns).
        /// </summary>
        public int[] Dimensions { get; private set; }

        internal abstract int ClassType { get; }

        /// <summary>
        /// Writes the sub-elements that follow the array name.
        /// </summary>
        internal abstract void WriteContent(MatElementWriter writer);

        /// <summary>
        /// Writes the whole miMATRIX element, under <paramref name="name"/>.
        /// </summary>
        internal void WriteMatrix(MatElementWriter writer, string name)
        {
            writer.BeginMatrix();
            writer.WriteElement(MatElementWriter.miUINT32, BitConverter.GetBytes((uint)ClassType).Concat(new byte[4]).ToArray());
            writer.WriteElement(MatElementWriter.miINT32, Dimensions.SelectMany(BitConverter.GetBytes).ToArray());
            writer.WriteElement(MatElementWriter.miINT8, Encoding.ASCII.GetBytes(name));
            WriteContent(writer);
            writer.EndMatrix();
        }
    }

    /// <summary>
    /// A real double matrix, stored column by column.
    /// </summary>
    public class MLDouble : MLArray
    {
        private readonly double[] _columnMajor;

        /// <summary>
        /// A matrix of <paramref name="m"/> rows from values packed column by column (a single
        /// row of values gives m = 1: a row vector).
        /// </summary>
        public MLDouble(string name, double[] vals, int m)
            : base(name, new[] { m, m == 0 ? 0 : vals.Length / m })
        {
            if (m < 0 || (m > 0 && vals.Length % m != 0))
            {
                throw new ArgumentException("The number of values must be a multiple of the number of rows.");
            }
            _columnMajor = (double[])vals.Clone();
        }

        /// <summary>
        /// A matrix with one row per element of <paramref name="vals"/>; rows shorter than the
        /// longest are padded with 0.
        /// </summary>
        public MLDouble(string name, double[][] vals)
            : base(name, new[] { vals.Length, vals.Length == 0 ? 0 : vals.Max(r => r == null ? 0 : r.Length) })
        {
            int rows = Dimensions[0];
            int columns = Dimensions[1];
            _columnMajor = new double[rows * columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; vals[i] != null && j < vals[i].Length; j++)
                {
                    _columnMajor[j * rows + i] = vals[i][j];
                }
            }
        }

        internal override int ClassType
        {
            get { return mxDOUBLE_CLASS; }
        }

        internal override void WriteContent(MatElementWriter writer)
        {
            writer.WriteElement(MatElementWriter.miDOUBLE, _columnMajor.SelectMany(BitConverter.GetBytes).ToArray());
        }
    }

    /// <summary>
    /// A text, stored as a 1-by-n char array.
    /// </summary>
    public class MLChar : MLArray
    {
        private readonly string _value;

        public MLChar(string name, string value)
            : base(name, new[] { 1, (value ?? "").Length })
        {
            _value = value ?? "";
        }

        internal override int ClassType
        {
            get { return mxCHAR_CLASS; }
        }

        internal override void WriteContent(MatElementWriter writer)
        {
            writer.WriteElement(MatElementWriter.miUINT16, Encoding.Unicode.GetBytes(_value));
        }
    }

    /// <summary>
    /// A structure with named fields, each an array; fields keep the order they were first set.
    /// </summary>
    public class MLStructure : MLArray
    {
        private readonly List<KeyValuePair<string, MLArray>> _fields = new List<KeyValuePair<string, MLArray>>();

        /// <param name="dims">Dimensions of the structure array; only 1-by-1 is written.</param>
        public MLStructure(string name, int[] dims)
            : base(name, dims)
        {
            if (dims.Aggregate(1, (a, d) => a * d) != 1)
            {
                throw new NotSupportedException("Only 1-by-1 structures are supported.");
            }
        }

        /// <summary>
        /// The value of a field; setting a field that exists replaces its value.
        /// </summary>
        public MLArray this[string field]
        {
            get { return _fields.Where(f => f.Key == field).Select(f => f.Value).FirstOrDefault(); }
            set
            {
                int i = _fields.FindIndex(f => f.Key == field);
                var item = new KeyValuePair<string, MLArray>(field, value);
                if (i >= 0)
                {
                    _fields[i] = item;
                }
                else
                {
                    _fields.Add(item);
                }
            }
        }

        internal override int ClassType
        {
            get { return mxSTRUCT_CLASS; }
        }

        internal override void WriteContent(MatElementWriter writer)
        {
            int length = Math.Max(32, _fields.Count == 0 ? 0 : _fields.Max(f => Encoding.ASCII.GetByteCount(f.Key)) + 1);
            length = (length + 7) / 8 * 8;
            writer.WriteElement(MatElementWriter.miINT32, BitConverter.GetBytes(length));
            var names = new byte[length * _fields.Count];
            for (int i = 0; i < _fields.Count; i++)
            {
                byte[] name = Encoding.ASCII.GetBytes(_fields[i].Key);
                Array.Copy(name, 0, names, i * length, name.Length);
            }
            writer.WriteElement(MatElementWriter.miINT8, names);
            foreach (var field in _fields)
            {
                (field.Value ?? new MLDouble("", new double[0], 0)).WriteMatrix(writer, "");
            }
        }
    }

    /// <summary>
    /// Writes level-5 MAT-file data elements (little-endian, each padded to 8 bytes), nesting
    /// miMATRIX elements whose size is filled in when they end.
    /// </summary>
    internal sealed class MatElementWriter
    {
        internal const int miINT8 = 1;
        internal const int miUINT16 = 4;
        internal const int miINT32 = 5;
        internal const int miUINT32 = 6;
        internal const int miDOUBLE = 9;
        internal const int miMATRIX = 14;

        private readonly BinaryWriter _writer;
        private readonly Stack<long> _open = new Stack<long>();

        internal MatElementWriter(Stream stream)
        {
            _writer = new BinaryWriter(stream);
        }

        internal void WriteElement(int type, byte[] data)
        {
            _writer.Write(type);
            _writer.Write(data.Length);
            _writer.Write(data);
            Pad(data.Length);
        }

        internal void BeginMatrix()
        {
            _writer.Write(miMATRIX);
            _writer.Write(0);
            _open.Push(_writer.BaseStream.Position);
        }

        internal void EndMatrix()
        {
            long start = _open.Pop();
            long end = _writer.BaseStream.Position;
            _writer.BaseStream.Position = start - 4;
            _writer.Write((int)(end - start));
            _writer.BaseStream.Position = end;
        }

        internal void Flush()
        {
            _writer.Flush();
        }

        private void Pad(int length)
        {
            int padding = (8 - length % 8) % 8;
            _writer.Write(new byte[padding]);
        }
    }
}
