using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talrarel.Framework.UI;
using Talrarel.Framework.Units;
using Talrarel.Globals.Structures;

namespace Talrarel.UI.Dialogs.CsvImportWizard
{
    /// <summary>
    /// Turns the lines of a CSV file of survey points into channel points: which columns hold Y,
    /// Z (the bottom, for a pipe) and the top Z of a pipe, whether the first line names the
    /// columns and whether Z is measured downwards. Numbers are read with '.' as decimal point, in
    /// the display length unit.
    /// </summary>
    public sealed class CsvImportWizardModel : ModelBase
    {
        private readonly string[][] _csvLines;
        private readonly IUnitOfMeasurement _lengthUnit;
        private bool _hasFieldNames;
        private bool _isPipeImport;
        private IList<string> _columnNames;

        public CsvImportWizardModel(bool isServiceMode, string[][] csvLines, IUnitOfMeasurement lengthUnit)
        {
            _csvLines = csvLines;
            _lengthUnit = lengthUnit;

            // Pipes are offered only where every channel type is (service mode).
            IsPipeImportAllowed = isServiceMode;

            // A first line with a field that is not a number names the columns.
            _hasFieldNames = csvLines.Length > 0 && csvLines[0].Any(f => !IsNumber(f));
            _columnNames = GetColumnNames();

            YColumn = 0;
            ZColumn = Math.Min(1, ColumnCount - 1);
            Z2Column = Math.Min(2, ColumnCount - 1);
        }

        public bool IsFileEmpty
        {
            get { return _csvLines.Length == 0; }
        }

        /// <summary>
        /// The file's lines as read, fields separated by commas.
        /// </summary>
        public string FileContents
        {
            get { return string.Join(Environment.NewLine, _csvLines.Select(l => string.Join(",", l))); }
        }

        public bool HasFieldNames
        {
            get
            {
                return _hasFieldNames;
            }
            set
            {
                if (_hasFieldNames == value)
                {
                    return;
                }
                _hasFieldNames = value;
                NotifyPropertyChanged("HasFieldNames");
                ColumnNames = GetColumnNames();
            }
        }

        /// <summary>
        /// The names of the first line, or the column numbers.
        /// </summary>
        public IList<string> ColumnNames
        {
            get
            {
                return _columnNames;
            }
            private set
            {
                _columnNames = value;
                NotifyPropertyChanged("ColumnNames");
            }
        }

        public bool IsPipeImportAllowed { get; private set; }

        public bool IsPipeImport
        {
            get
            {
                return _isPipeImport;
            }
            set
            {
                if (_isPipeImport == value)
                {
                    return;
                }
                _isPipeImport = value;
                NotifyPropertyChanged("IsPipeImport");
            }
        }

        public int YColumn { get; set; }

        public int ZColumn { get; set; }

        public int Z2Column { get; set; }

        /// <summary>
        /// True when the file's Z grows downwards (e.g. depths); Z is then negated.
        /// </summary>
        public bool InvertZ { get; set; }

        private int ColumnCount
        {
            get { return _csvLines.Length == 0 ? 0 : _csvLines.Max(l => l.Length); }
        }

        /// <summary>
        /// The points of the data lines, in base units. A line whose chosen columns do not all hold
        /// a number is skipped and counted in <paramref name="skippedRowCount"/>.
        /// </summary>
        public IList<PositionYzz2> GetPositions(out int skippedRowCount)
        {
            var positions = new List<PositionYzz2>();
            skippedRowCount = 0;

            foreach (var line in _csvLines.Skip(_hasFieldNames ? 1 : 0))
            {
                double y, z, z2 = 0.0;
                if (!TryGetNumber(line, YColumn, out y) || !TryGetNumber(line, ZColumn, out z) || (_isPipeImport && !TryGetNumber(line, Z2Column, out z2)))
                {
                    skippedRowCount++;
                    continue;
                }

                double sign = InvertZ ? -1.0 : 1.0;
                positions.Add(_isPipeImport
                                  ? new PositionYzz2(_lengthUnit.ConvertToBaseUnit(y), _lengthUnit.ConvertToBaseUnit(sign * z), _lengthUnit.ConvertToBaseUnit(sign * z2))
                                  : new PositionYzz2(_lengthUnit.ConvertToBaseUnit(y), _lengthUnit.ConvertToBaseUnit(sign * z)));
            }

            return positions;
        }

        private IList<string> GetColumnNames()
        {
            return Enumerable.Range(0, ColumnCount)
                .Select(i => _hasFieldNames && i < _csvLines[0].Length ? _csvLines[0][i] : (i + 1).ToString(CultureInfo.CurrentCulture))
                .ToList();
        }

        private static bool TryGetNumber(string[] line, int column, out double value)
        {
            value = double.NaN;
            return column >= 0 && column < line.Length && double.TryParse(line[column].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsNumber(string field)
        {
            double value;
            return double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
