/*
 * Declares the fields the profile chart can plot and lists them in combo order. Each is a
 * ProfileDisplayField with an index, an optional ProfileFields entry, a label, a FieldType, an
 * optional display-unit function and the names of its elements. Four fields take their index and
 * source from ProfileFields; the rest have fixed indexes and no source. The combo list puts the
 * empty choice first and does not follow index order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// The fields of the profile chart. Profiles are recorded by files with the Elite option;
    /// correlation and amplitude are for service mode.
    /// </summary>
    public static class ProfileDisplayFields
    {
        /// <summary>
        /// Shared element names of the per-beam fields: four numbered beams, then the localized
        /// vertical beam, five in all.
        /// </summary>
        private static readonly string[] BeamNames = { "1", "2", "3", "4", Lang.DataManagement_SL_VerticalBeam };

        /// <summary>
        /// Index -1, no source and an empty element list: the choice that plots nothing.
        /// </summary>
        public static readonly ProfileDisplayField NoneProfileField = new ProfileDisplayField(
            -1, null, Lang.Parameter_None, FieldType.System, null, new string[0]);

        /// <summary>
        /// Index and source both come from the ProfileFields entry, so the two cannot drift apart.
        /// </summary>
        public static readonly ProfileDisplayField VelocityBeam = new ProfileDisplayField(
            ProfileFields.VelocityBeam.FieldIndex, ProfileFields.VelocityBeam, Lang.Parameter_Velocitybeam, FieldType.Elite, () => PresentationConstants.VelocityUnit, BeamNames);

        public static readonly ProfileDisplayField VelocityStandardDeviation = new ProfileDisplayField(
            ProfileFields.VelocityStandardDeviation.FieldIndex, ProfileFields.VelocityStandardDeviation, Lang.Parameter_Standarddeviationvel, FieldType.Elite, () => PresentationConstants.VelocityUnit, BeamNames);

        public static readonly ProfileDisplayField Correlation = new ProfileDisplayField(
            ProfileFields.Correlation.FieldIndex, ProfileFields.Correlation, Lang.Parameter_Correlation, FieldType.ServiceMode, null, BeamNames);

        public static readonly ProfileDisplayField SignalStrength = new ProfileDisplayField(
            ProfileFields.SignalStrength.FieldIndex, ProfileFields.SignalStrength, Lang.Parameter_Signalstrength, FieldType.ServiceMode, null, BeamNames);

        /// <summary>
        /// Snr through VelocityObs have only the indexes 10 to 14 given here, with null in place of
        /// a ProfileFields entry. Snr, VelocityXyz and VelocityObs have two elements each; Speed
        /// and Direction have one, named like the field.
        /// </summary>
        public static readonly ProfileDisplayField Snr = new ProfileDisplayField(
            10, null, Lang.Parameter_Snr, FieldType.Elite, null, new[] { "1", "2" });

        public static readonly ProfileDisplayField VelocityXyz = new ProfileDisplayField(
            11, null, Lang.Parameter_VelocityXY, FieldType.Elite, () => PresentationConstants.VelocityUnit, new[] { "X", "Y" });

        public static readonly ProfileDisplayField Speed = new ProfileDisplayField(
            12, null, Lang.Parameter_Speed, FieldType.Elite, () => PresentationConstants.VelocityUnit, new[] { Lang.Parameter_Speed });

        public static readonly ProfileDisplayField Direction = new ProfileDisplayField(
            13, null, Lang.Parameter_Direction, FieldType.Elite, null, new[] { Lang.Parameter_Direction });

        public static readonly ProfileDisplayField VelocityObs = new ProfileDisplayField(
            14, null, Lang.Parameter_VelocityXOneBeam, FieldType.Elite, () => PresentationConstants.VelocityUnit, new[] { "1", "2" });

        /// <summary>
        /// The choices of the profile chart, none first.
        /// </summary>
        public static readonly IList<ProfileDisplayField> ProfileComboDisplayFields = new ReadOnlyCollection<ProfileDisplayField>(new[]
        {
            NoneProfileField, VelocityXyz, Speed, Direction, VelocityObs, Snr, VelocityBeam, VelocityStandardDeviation,
            SignalStrength, Correlation
        });
    }
}
