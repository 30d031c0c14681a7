/*
 * Defines the fixed set of fields the data management screen can show. Each is a DisplayField that
 * wraps a SampleField carrying a slot number, a native name, an element count and a unit name.
 * Table and profile fields take their slot from one static counter in the order their initializers
 * run, which C# makes the textual order of the static fields, so FlowField gets 0 and
 * CellVelocityZField gets 41. The lists are built from those fields and must stay below them in
 * the file, because a list initialized earlier would capture nulls. GetExportString turns one
 * element of one sample into export text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// The fields that the data management screen shows of the samples of a recorded file. The
    /// system fields (sample number and time) come first; every other field has a FieldIndex
    /// from 0 on, in the order of AllDisplayFieldsNoSystemFields, which is also its slot in the
    /// per-field arrays and settings.
    /// </summary>
    public static class DisplayFields
    {
        /// <summary>
        /// TableField and ProfileField read this counter and then advance it by one. Adding,
        /// removing or reordering a declaration from FlowField to CellVelocityZField shifts the
        /// FieldIndex of every later field, and with it the slot that field reads in the sample
        /// arrays and settings.
        /// </summary>
        private static int _nextFieldIndex;

        /// <summary>
        /// The two system fields set their numbers 0 and 1 directly instead of taking them from the
        /// counter, so they share numbers with FlowField and StageField. GetExportString therefore
        /// recognises them by reference before it reads anything by FieldIndex.
        /// </summary>
        public static readonly DisplayField SampleNumberField = new DisplayField(
            new SampleField(0, "SampleNumber", 1, ""), Lang.Parameter_SampleNumber, FieldType.System, null, true, false);

        public static readonly DisplayField SampleTimeField = new DisplayField(
            new SampleField(1, "SampleTime", 1, ""), Lang.Parameter_SampleTime, FieldType.System, null, true, false);

        /// <summary>
        /// Each table field gives its native name, element count, label, FieldType, a function
        /// returning the display unit, the base unit whose IqUnitName is stored, and whether
        /// statistics show it. The unit is passed as a function rather than as a unit, so it is not
        /// fixed when the class is initialized.
        /// </summary>
        public static readonly DisplayField FlowField = TableField("Flow", 1, Lang.Parameter_Flow, FieldType.Standard, () => PresentationConstants.FlowUnit, BaseUnits.Flow, true);
        public static readonly DisplayField StageField = TableField("Stage", 1, Lang.Parameter_Stage, FieldType.Standard, () => PresentationConstants.LengthUnit, BaseUnits.Length, true);
        public static readonly DisplayField AreaField = TableField("Area", 1, Lang.Parameter_Area, FieldType.Standard, () => PresentationConstants.AreaUnit, AreaMeasurementType.Instance.BaseUnit, true);
        public static readonly DisplayField MeanVelocityField = TableField("Vel_Mean", 1, Lang.Parameter_Velocitymean, FieldType.Standard, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, true);
        public static readonly DisplayField IndexVelocityField = TableField("Vel_Index", 1, Lang.Parameter_VelocityIndex, FieldType.Standard, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, true);
        public static readonly DisplayField VolumeTotalField = TableField("Volume_Total", 1, Lang.Parameter_VolumeTotal, FieldType.Standard, () => PresentationConstants.VolumeUnit, BaseUnits.Volume, true);
        public static readonly DisplayField VolumePositiveField = TableField("Volume_Positive", 1, Lang.Parameter_Volumepositive, FieldType.Standard, () => PresentationConstants.VolumeUnit, BaseUnits.Volume, true);
        public static readonly DisplayField VolumeNegativeField = TableField("Volume_Negative", 1, Lang.Parameter_Volumenegative, FieldType.Standard, () => PresentationConstants.VolumeUnit, BaseUnits.Volume, true);
        public static readonly DisplayField DepthField = TableField("Depth", 1, Lang.Parameter_Depth, FieldType.Standard, () => PresentationConstants.LengthUnit, BaseUnits.Length, true);
        public static readonly DisplayField RangeField = TableField("Range", 1, Lang.Parameter_Range, FieldType.Standard, () => PresentationConstants.LengthUnit, BaseUnits.Length, false);
        public static readonly DisplayField CellEndField = TableField("CellEnd", 1, Lang.Parameter_CellEnd, FieldType.Standard, () => PresentationConstants.LengthUnit, BaseUnits.Length, false);
        public static readonly DisplayField CellEndIvcField = TableField("CellEndIvc", 1, Lang.Parameter_CellEndIvc, FieldType.Standard, () => PresentationConstants.LengthUnit, BaseUnits.Length, false);
        public static readonly DisplayField TemperatureField = TableField("Temp", 1, Lang.Parameter_Temperature, FieldType.Standard, () => PresentationConstants.DisplayUnits.TemperatureUnits, TemperatureMeasurementType.Instance.BaseUnit, true);
        public static readonly DisplayField SoundSpeedField = TableField("SoundSpeed", 1, Lang.Parameter_SoundSpeed, FieldType.Standard, () => PresentationConstants.DisplayUnits.SoundSpeedUnits, SoundSpeedMeasurementType.Instance.BaseUnit, false);
        public static readonly DisplayField PressureField = TableField("Pressure", 1, Lang.Parameter_Pressureuncorrected, FieldType.Standard, () => PresentationConstants.DisplayUnits.PressureUnits, PressureMeasurementType.Instance.BaseUnit, false);
        public static readonly DisplayField PressureAdjustField = TableField("PressOffsetAdjust", 1, Lang.Parameter_PressureAdjustValue, FieldType.ServiceMode, () => PresentationConstants.DisplayUnits.PressureUnits, PressureMeasurementType.Instance.BaseUnit, false);
        /// <summary>
        /// With no unit function and no base unit, the stored unit name is empty. BatteryField,
        /// PitchField and RollField are still shown in statistics.
        /// </summary>
        public static readonly DisplayField BatteryField = TableField("Batt", 1, Lang.Parameter_BatteryVoltageVolts, FieldType.Standard, null, null, true);
        public static readonly DisplayField PitchField = TableField("Pitch", 1, Lang.Parameter_Pitchdeg, FieldType.Standard, null, null, true);
        public static readonly DisplayField RollField = TableField("Roll", 1, Lang.Parameter_Rolldeg, FieldType.Standard, null, null, true);
        public static readonly DisplayField SystemInWaterField = TableField("SystemInWater", 1, Lang.Parameter_SystemInWater, FieldType.Standard, null, null, false);
        public static readonly DisplayField SystemStatusField = TableField("SystemStatus", 1, Lang.Parameter_SystemStatus, FieldType.Standard, null, null, false);
        /// <summary>
        /// Four elements, named in order by this array: element 0 is "1-MC" and element 3 is
        /// "2-IVC".
        /// </summary>
        public static readonly DisplayField VelocityBeamField = TableField("Vel", 4, Lang.Parameter_Velocitybeam, FieldType.Standard, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, true,
            new[] { "1-MC", "2-MC", "1-IVC", "2-IVC" });

        /// <summary>
        /// The X and Y velocities of the velocity cell and of the multi-cell, whose elements the
        /// velocity toggles of the screen show and hide.
        /// </summary>
        public static readonly DisplayField VelocityXZField = TableField("VelXYZ", 4, Lang.Parameter_VelocityXY, FieldType.Standard, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, true,
            new[] { "X-MC", "Y-MC", "X-IVC", "Y-IVC" });

        /// <summary>
        /// Same element names as VelocityBeamField, but marked FieldType.Elite and left out of
        /// statistics.
        /// </summary>
        public static readonly DisplayField VelocityObsField = TableField("VelOBS", 4, Lang.Parameter_VelocityXOneBeam, FieldType.Elite, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, false,
            new[] { "1-MC", "2-MC", "1-IVC", "2-IVC" });

        /// <summary>
        /// These per-beam fields give no element names. Each has four elements, except NoiseField
        /// below, which has five.
        /// </summary>
        public static readonly DisplayField VelocityStandardDeviationField = TableField("VelStd", 4, Lang.Parameter_Standarddeviationvel, FieldType.Elite, () => PresentationConstants.VelocityUnit, BaseUnits.Velocity, false);
        public static readonly DisplayField SnrField = TableField("SNR", 4, Lang.Parameter_Snrdb, FieldType.Standard, null, null, false);
        public static readonly DisplayField NoiseField = TableField("NoiseLevel", 5, Lang.Parameter_Noise, FieldType.Standard, null, null, false);
        /// <summary>
        /// AmplitudeField, CorrelationField and BestPowerLawExponentField are
        /// FieldType.ServiceMode, as is PressureAdjustField above.
        /// </summary>
        public static readonly DisplayField AmplitudeField = TableField("Amp", 4, Lang.Parameter_AmplitudeCounts, FieldType.ServiceMode, null, null, false);
        public static readonly DisplayField CorrelationField = TableField("CorScore", 4, Lang.Parameter_Correlation, FieldType.ServiceMode, null, null, false);
        public static readonly DisplayField VbPercentGoodField = TableField("VbPercentGood", 1, Lang.Parameter_VBpercentgood, FieldType.Standard, null, null, false);
        public static readonly DisplayField HorizontalSkewField = TableField("HorizontalSkew", 1, Lang.Parameter_Horizontalskew, FieldType.Elite, null, null, false);
        public static readonly DisplayField BestPowerLawExponentField = TableField("BestFilteredM", 1, Lang.Parameter_BestPowerLawExponent, FieldType.ServiceMode, null, null, false);

        // Cell values drawn from the profiles of each sample; charts only.
        public static readonly DisplayField SpeedColormapField = ProfileField(Lang.Parameter_VelocityColormap, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed);
        /// <summary>
        /// Fields with a null unit function, such as direction, SNR and amplitude, get no display
        /// unit.
        /// </summary>
        public static readonly DisplayField DirectionColormapField = ProfileField(Lang.Parameter_DirectionColormap, null, ProfileDerivedData.DerivedDataType.Direction);
        public static readonly DisplayField SpeedDirectionArrowsField = ProfileField(Lang.Parameter_SpeedDirectionArrows, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed, ProfileDerivedData.DerivedDataType.Direction);
        public static readonly DisplayField SnrColormapField = ProfileField(Lang.Parameter_SnrColormap, null, ProfileDerivedData.DerivedDataType.Snr);
        public static readonly DisplayField AmpColormapField = ProfileField(Lang.Parameter_AmpColorMap, null, ProfileDerivedData.DerivedDataType.Amp);
        public static readonly DisplayField CellSpeedField = ProfileField(Lang.Parameter_CellSpeed, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed);
        public static readonly DisplayField CellDirectionField = ProfileField(Lang.Parameter_CellDirection, null, ProfileDerivedData.DerivedDataType.Direction);
        public static readonly DisplayField CellVelocityXField = ProfileField(Lang.Parameter_CellVelocityX, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed, ProfileDerivedData.DerivedDataType.Direction);
        public static readonly DisplayField CellVelocityYField = ProfileField(Lang.Parameter_CellVelocityY, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed, ProfileDerivedData.DerivedDataType.Direction);
        public static readonly DisplayField CellVelocityZField = ProfileField(Lang.Parameter_CellVelocityZ, () => PresentationConstants.VelocityUnit, ProfileDerivedData.DerivedDataType.Speed, ProfileDerivedData.DerivedDataType.Direction);

        /// <summary>
        /// The empty choice of a chart side: nothing is plotted.
        /// </summary>
        public static readonly DisplayField NoneField = new DisplayField(
            new SampleField(-1, "", 1, ""), Lang.Parameter_None, FieldType.System, null, false, false);

        /// <summary>
        /// Every field but the system fields, by FieldIndex.
        /// </summary>
        public static readonly IList<DisplayField> AllDisplayFieldsNoSystemFields = new ReadOnlyCollection<DisplayField>(new[]
        {
            FlowField, StageField, AreaField, MeanVelocityField, IndexVelocityField, VolumeTotalField, VolumePositiveField,
            VolumeNegativeField, DepthField, RangeField, CellEndField, CellEndIvcField, TemperatureField, SoundSpeedField,
            PressureField, PressureAdjustField, BatteryField, PitchField, RollField, SystemInWaterField, SystemStatusField,
            VelocityBeamField, VelocityXZField, VelocityObsField, VelocityStandardDeviationField, SnrField, NoiseField,
            AmplitudeField, CorrelationField, VbPercentGoodField, HorizontalSkewField, BestPowerLawExponentField,
            SpeedColormapField, DirectionColormapField, SpeedDirectionArrowsField, SnrColormapField, AmpColormapField,
            CellSpeedField, CellDirectionField, CellVelocityXField, CellVelocityYField, CellVelocityZField
        }.OrderBy(f => f.FieldIndex).ToArray());

        /// <summary>
        /// The system fields and then every other field; the grid's fields, in this order.
        /// </summary>
        public static readonly IList<DisplayField> AllDisplayFields = new ReadOnlyCollection<DisplayField>(
            new[] { SampleNumberField, SampleTimeField }.Concat(AllDisplayFieldsNoSystemFields).ToArray());

        /// <summary>
        /// The choices of a chart side: none, or any field but the system fields.
        /// </summary>
        public static readonly IList<DisplayField> GraphDisplayFields = new ReadOnlyCollection<DisplayField>(
            new[] { NoneField }.Concat(AllDisplayFieldsNoSystemFields).ToArray());

        /// <summary>
        /// The fields of a side-looking file's export: the table fields that such a file records.
        /// </summary>
        public static readonly IList<DisplayField> SlDisplayFields = new ReadOnlyCollection<DisplayField>(new[]
        {
            SampleNumberField, SampleTimeField, FlowField, StageField, AreaField, MeanVelocityField, IndexVelocityField,
            VolumeTotalField, VolumePositiveField, VolumeNegativeField, DepthField, RangeField, CellEndField, CellEndIvcField,
            TemperatureField, SoundSpeedField, PressureField, PressureAdjustField, BatteryField, PitchField, RollField,
            SystemInWaterField, SystemStatusField, VelocityBeamField, VelocityXZField, VelocityObsField,
            VelocityStandardDeviationField, SnrField, NoiseField, AmplitudeField, CorrelationField, VbPercentGoodField,
            HorizontalSkewField
        });

        /// <summary>
        /// The fields of the .dat file written beside a side-looking file's export: the sample
        /// number and time, then the flow values.
        /// </summary>
        public static readonly IList<DisplayField> SlDisplayFieldsFlowPack = new ReadOnlyCollection<DisplayField>(new[]
        {
            SampleNumberField, SampleTimeField, FlowField, StageField, AreaField, MeanVelocityField, VolumeTotalField,
            DepthField, TemperatureField, BatteryField
        });

        /// <summary>
        /// One exported value: the sample number, the sample time as "yyyy-MM-dd HH:mm:ss", or the
        /// element's value in its display unit, in the invariant culture; empty for a value that
        /// is not a number.
        /// </summary>
        public static string GetExportString(DisplaySample sample, DisplayField field, int elementIndex)
        {
            // The system fields are answered from the sample's own number and time. Reading by
            // their numbers 0 and 1 would reach the slots of FlowField and StageField instead.
            if (field == SampleNumberField)
            {
                // The invariant format keeps the exported text independent of the user's culture.
                return sample.SampleNumber.ToString(NumberFormatInfo.InvariantInfo);
            }

            if (field == SampleTimeField)
            {
                // A fixed 24-hour pattern down to whole seconds; fractions of a second are not
                // written.
                return sample.SampleTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // The value at the field's slot and element is passed through field.Unit's
            // ConvertFromBaseUnitOrNoUnit. Fields created without a unit function go through the
            // same call.
            var value = field.Unit.ConvertFromBaseUnitOrNoUnit(sample[field.FieldIndex, elementIndex]);
            // NaN gives an empty cell. Any other value is written with a period as the decimal
            // separator, whatever the culture: 1.25 becomes "1.25".
            return double.IsNaN(value) ? "" : value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a table field with the next slot. elementNames stays null for fields whose
        /// elements have no names.
        /// </summary>
        private static DisplayField TableField(string nativeName, int elementCount, string displayName, FieldType fieldType,
            Func<IUnitOfMeasurement> unitSelector, IUnitOfMeasurement baseUnit, bool showInStatistics,
            IList<string> elementNames = null)
        {
            // The post-increment hands out the current counter value, so the first call gets 0 and
            // the next gets 1. A null baseUnit stores an empty unit name.
            return new DisplayField(
                new SampleField(_nextFieldIndex++, nativeName, elementCount, baseUnit == null ? "" : baseUnit.IqUnitName),
                displayName, fieldType, unitSelector, true, showInStatistics, elementNames);
        }

        /// <summary>
        /// Builds a chart field derived from profiles: one element, the label reused as native
        /// name, an empty unit name, FieldType.Elite, and false for the last two flags, so
        /// showInStatistics is off.
        /// </summary>
        private static DisplayField ProfileField(string name, Func<IUnitOfMeasurement> unitSelector,
            params ProfileDerivedData.DerivedDataType[] profileDataTypes)
        {
            // The profile data types the field needs go to SampleField. SpeedDirectionArrowsField
            // and the cell velocity fields pass both Speed and Direction.
            return new DisplayField(
                new SampleField(_nextFieldIndex++, name, 1, "", profileDataTypes),
                name, FieldType.Elite, unitSelector, false, false);
        }
    }
}
