/*
 * Edits the data collection schedule: validated copies of the schedule values are loaded from
 * DeviceConfiguration. ScheduleChanged is the shared handler of the four numbers. It keeps the
 * sample duration no longer than the interval and recomputes the recorder life. The constructor
 * also calls it once after loading. On save, TransferEditedValuesToDeviceConfiguration writes the
 * values back and sets StandardSettingsChanged.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// The data collection schedule (sample duration and interval, alignment or deployment start)
    /// and what is recorded besides the samples. The schedule is part of the standard settings, so
    /// saving it marks them as verified.
    /// </summary>
    public sealed class DataCollectionScheduleEditorModel : SystemConfigurationEditorModelBase
    {
        private AlignSampleToHour _alignSampleToHour;
        private string _recorderLifeDays;

        public DataCollectionScheduleEditorModel(SystemConfigurationViewModel systemConfigurationViewModel)
            : base(systemConfigurationViewModel)
        {
            AlignSampleToHourItems = Enum.GetValues(typeof(AlignSampleToHour)).Cast<AlignSampleToHour>().ToList();

            // Duration and interval must be at least 10 and have no maximum. Value is set in the
            // initializer after construction, so ScheduleChanged can run before the other
            // properties exist, which is why it checks for nulls.
            SampleDuration = new ValidatedInt32(10, null, ScheduleChanged) { Value = DeviceConfiguration.SampleDuration };
            SampleInterval = new ValidatedInt32(10, null, ScheduleChanged) { Value = DeviceConfiguration.SampleInterval };
            _alignSampleToHour = DeviceConfiguration.AlignSampleToHour;
            // The start time has no handler, so editing it does not recompute the recorder life.
            DeployStartingDateTime = new ValidatedDateTime { Value = DeviceConfiguration.DeployStartingDateTime };
            // Both recording counts accept 0 or more, with 0 meaning never.
            RecordSubsampleProfiles = new ValidatedInt32(0, null, ScheduleChanged) { Value = DeviceConfiguration.RecordSubsampleProfiles };
            RecordBeamCheckProfiles = new ValidatedInt32(0, null, ScheduleChanged) { Value = DeviceConfiguration.RecordBeamCheckProfiles };
            RecordAdpFile = DeviceConfiguration.RecordAdpFile;
            // One explicit pass once everything is loaded, so the duration check and the recorder
            // life reflect the loaded values.
            ScheduleChanged(null, null);
        }

        public ValidatedInt32 SampleDuration { get; private set; }

        public ValidatedInt32 SampleInterval { get; private set; }

        public IList<AlignSampleToHour> AlignSampleToHourItems { get; private set; }

        public AlignSampleToHour AlignSampleToHour
        {
            get
            {
                return _alignSampleToHour;
            }
            set
            {
                if (_alignSampleToHour == value)
                {
                    return;
                }
                _alignSampleToHour = value;
                NotifyPropertyChanged("AlignSampleToHour");
                // Visibility of the start time depends on this value, so both properties are
                // raised together.
                NotifyPropertyChanged("IsDeployStartingDateTimeVisible");
            }
        }

        /// <summary>
        /// When the deployment starts; only for a deployment that starts at a given time.
        /// </summary>
        public ValidatedDateTime DeployStartingDateTime { get; private set; }

        public bool IsDeployStartingDateTimeVisible
        {
            get { return _alignSampleToHour == AlignSampleToHour.DeployStartDateTime; }
        }

        /// <summary>
        /// Every how many samples the multi-cell data is recorded (0: never).
        /// </summary>
        public ValidatedInt32 RecordSubsampleProfiles { get; private set; }

        public bool IsRecordSubsampleProfilesVisible
        {
            get { return SystemConfigurationViewModel.IsRecordSubsampleProfilesVisible; }
        }

        /// <summary>
        /// Every how many samples the beam check data is recorded (0: never).
        /// </summary>
        public ValidatedInt32 RecordBeamCheckProfiles { get; private set; }

        public bool RecordAdpFile { get; set; }

        /// <summary>
        /// Days of recording that the free recorder space holds with the schedule entered.
        /// </summary>
        public string RecorderLifeDays
        {
            get
            {
                return _recorderLifeDays;
            }
            private set
            {
                if (_recorderLifeDays == value)
                {
                    return;
                }
                _recorderLifeDays = value;
                NotifyPropertyChanged("RecorderLifeDays");
            }
        }

        public override bool IsValid
        {
            get
            {
                // The start time counts only while it is visible, so an invalid hidden date does
                // not block saving.
                return SampleDuration.IsValid && SampleInterval.IsValid && RecordSubsampleProfiles.IsValid && RecordBeamCheckProfiles.IsValid &&
                       (!IsDeployStartingDateTimeVisible || DeployStartingDateTime.IsValid);
            }
        }

        protected override void TransferEditedValuesToDeviceConfiguration()
        {
            DeviceConfiguration.SampleDuration = SampleDuration.Value;
            DeviceConfiguration.SampleInterval = SampleInterval.Value;
            DeviceConfiguration.AlignSampleToHour = _alignSampleToHour;
            // Unless the deployment starts at a given time, the stored start time is left
            // unchanged.
            if (IsDeployStartingDateTimeVisible)
            {
                DeviceConfiguration.DeployStartingDateTime = DeployStartingDateTime.Value;
            }
            DeviceConfiguration.RecordSubsampleProfiles = RecordSubsampleProfiles.Value;
            DeviceConfiguration.RecordBeamCheckProfiles = RecordBeamCheckProfiles.Value;
            DeviceConfiguration.RecordAdpFile = RecordAdpFile;
            // Saving the schedule marks the standard settings as changed.
            DeviceConfiguration.StandardSettingsChanged = true;
        }

        /// <summary>
        /// A sample cannot last longer than the interval between samples. The recorder life follows
        /// the schedule.
        /// </summary>
        private void ScheduleChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Any of these may still be null while the constructor is assigning them one by one.
            if (SampleDuration == null || SampleInterval == null || RecordSubsampleProfiles == null || RecordBeamCheckProfiles == null)
            {
                return;
            }

            // Equal values are allowed: a duration and interval of 60 pass, while 61 and 60 fail
            // and both fields show the message.
            string errorMessage = SampleDuration.IsValidStandalone && SampleInterval.IsValidStandalone && SampleDuration.Value > SampleInterval.Value
                                      ? Lang.ValidationError_SampleDurationSampleInterval
                                      : null;
            SampleDuration.SetGlobalErrorMessage(errorMessage);
            SampleInterval.SetGlobalErrorMessage(errorMessage);

            // An invalid schedule shows an empty recorder life instead of a figure from bad
            // values.
            if (!IsValid)
            {
                RecorderLifeDays = string.Empty;
                return;
            }

            // Combines the free memory with the edited values and with settings not edited here,
            // read from DeviceConfiguration as they stand. The result is formatted with one
            // decimal in the current culture, so 12.34 shows as "12.3", or "12,3" where the comma
            // is the decimal separator.
            RecorderLifeDays = DeviceInfoSnapshot.GetRecorderLifeDays(
                SystemConfigurationViewModel.DeviceInfoSnapshot.FreeMemoryMegabytes,
                SampleInterval.Value,
                SampleDuration.Value,
                DeviceConfiguration.SubSampleInterval,
                RecordSubsampleProfiles.Value,
                DeviceConfiguration.IsEliteOptionEnabled,
                RecordBeamCheckProfiles.Value,
                DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells,
                DeviceConfiguration.InstrumentVersion).ToString("F1", CultureInfo.CurrentCulture);
        }
    }
}
