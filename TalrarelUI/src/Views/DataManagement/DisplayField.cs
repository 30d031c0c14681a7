using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A sample field as the data management screen shows it: its name, its tier (which users see
    /// it), the display unit of its values and where it appears (grid, statistics, charts).
    /// </summary>
    public sealed class DisplayField
    {
        private readonly Func<IUnitOfMeasurement> _unitSelector;

        /// <param name="unitSelector">Gives the field's unit among the display units; null for a
        /// value without a unit.</param>
        /// <param name="elementNames">The name of each element; null names the elements 1, 2, 3 and
        /// so on.</param>
        internal DisplayField(SampleField sampleField, string displayName, FieldType fieldType,
            Func<IUnitOfMeasurement> unitSelector, bool showInDataTable, bool showInStatistics,
            IList<string> elementNames = null)
        {
            SampleField = sampleField;
            DisplayName = displayName;
            FieldType = fieldType;
            _unitSelector = unitSelector;
            ShowInDataTable = showInDataTable;
            ShowInStatistics = showInStatistics;
            ElementNames = new ReadOnlyCollection<string>(elementNames ??
                Enumerable.Range(1, sampleField.ElementCount).Select(i => i.ToString(NumberFormatInfo.InvariantInfo)).ToArray());
        }

        public SampleField SampleField { get; private set; }

        public string DisplayName { get; private set; }

        public FieldType FieldType { get; private set; }

        public int FieldIndex
        {
            get { return SampleField.FieldIndex; }
        }

        public int ElementCount
        {
            get { return SampleField.ElementCount; }
        }

        public ReadOnlyCollection<string> ElementNames { get; private set; }

        public bool ShowInDataTable { get; private set; }

        public bool ShowInStatistics { get; private set; }

        /// <summary>
        /// The unit in which values are shown, from the current display units; null for a value
        /// without a unit. Values are held in base units and converted with this unit.
        /// </summary>
        public IUnitOfMeasurement Unit
        {
            get { return _unitSelector == null ? null : _unitSelector(); }
        }

        /// <summary>
        /// The column name of one element: the field name, then ".element name" when the field has
        /// several elements, then the unit in parentheses. For example "Flow (m3/s)", "Noise.3".
        /// </summary>
        public string GetDisplayNameWithUnits(int elementIndex)
        {
            var name = ElementCount > 1 ? DisplayName + "." + ElementNames[elementIndex] : DisplayName;
            var unit = Unit;
            return unit == null ? name : name + " (" + unit.Abbreviation + ")";
        }

        /// <summary>
        /// The binding path of one element's value on a DisplaySample: the sample number and time
        /// are its own properties, other fields go through its indexer.
        /// </summary>
        public string GetDisplayBinding(int elementIndex)
        {
            if (this == DisplayFields.SampleNumberField)
            {
                return "SampleNumber";
            }

            if (this == DisplayFields.SampleTimeField)
            {
                return "SampleTime";
            }

            return "[" + FieldIndex.ToString(NumberFormatInfo.InvariantInfo) + "," + elementIndex.ToString(NumberFormatInfo.InvariantInfo) + "]";
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
