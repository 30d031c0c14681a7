using System.Collections.ObjectModel;
using Talrarel.BusinessLogic.Devices;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A field of the samples of a recorded file: its name in the flow data table, the number of
    /// elements and the unit name in which its values are read; or, for cell values drawn from the
    /// profiles, the name of the chart and the profiles it draws.
    /// </summary>
    public sealed class SampleField
    {
        internal SampleField(int fieldIndex, string nativeName, int elementCount, string unitsNativeName,
            params ProfileDerivedData.DerivedDataType[] profileDataTypes)
        {
            FieldIndex = fieldIndex;
            NativeName = nativeName;
            ElementCount = elementCount;
            UnitsNativeName = unitsNativeName;
            ProfileDataTypes = new ReadOnlyCollection<ProfileDerivedData.DerivedDataType>(profileDataTypes);
        }

        /// <summary>
        /// The slot of the field in the per-field arrays of a data set (values, minimums and
        /// maximums).
        /// </summary>
        public int FieldIndex { get; private set; }

        public string NativeName { get; private set; }

        public int ElementCount { get; private set; }

        /// <summary>
        /// The unit name in which values are read from the file: the base unit of the field's
        /// quantity, or empty for a value without a unit.
        /// </summary>
        public string UnitsNativeName { get; private set; }

        /// <summary>
        /// The profiles of each sample that a cell field draws; empty for a field of the flow data
        /// table.
        /// </summary>
        public ReadOnlyCollection<ProfileDerivedData.DerivedDataType> ProfileDataTypes { get; private set; }
    }
}
