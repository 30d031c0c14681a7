using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A field that the profile chart can show for the selected sample: a field recorded per cell
    /// (NativeField, whose FieldIndex it shares) or one derived from the beam velocities or
    /// amplitudes (NativeField null).
    /// </summary>
    public sealed class ProfileDisplayField
    {
        private readonly Func<IUnitOfMeasurement> _unitSelector;

        internal ProfileDisplayField(int fieldIndex, ProfileField nativeField, string displayName, FieldType fieldType,
            Func<IUnitOfMeasurement> unitSelector, IList<string> elementNames)
        {
            FieldIndex = fieldIndex;
            NativeField = nativeField;
            DisplayName = displayName;
            FieldType = fieldType;
            _unitSelector = unitSelector;
            ElementNames = new ReadOnlyCollection<string>(elementNames);
        }

        /// <summary>
        /// For a recorded field, the FieldIndex of its native field, which indexes the per-beam
        /// values; for a derived field, a number of its own. Settings store the field by it.
        /// </summary>
        public int FieldIndex { get; private set; }

        public ProfileField NativeField { get; private set; }

        public string DisplayName { get; private set; }

        public FieldType FieldType { get; private set; }

        /// <summary>
        /// The name of each line of the chart (beam or component), in the order of the profile
        /// data.
        /// </summary>
        public ReadOnlyCollection<string> ElementNames { get; private set; }

        /// <summary>
        /// The unit in which values are shown, from the current display units; null for a value
        /// without a unit.
        /// </summary>
        public IUnitOfMeasurement Unit
        {
            get { return _unitSelector == null ? null : _unitSelector(); }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
