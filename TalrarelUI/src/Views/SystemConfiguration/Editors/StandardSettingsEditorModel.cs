/*
 * Edits the standard settings of the device configuration. The constructor fills the text fields
 * and validated numbers from DeviceConfiguration, and TransferEditedValuesToDeviceConfiguration
 * writes them back together with the battery-life estimate. Battery voltage and capacity share the
 * BatteryChanged handler, which recomputes EstimatedBatteryLifeDays whenever either one changes
 * and notifies the view.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System.Globalization;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// The standard settings: the site, the recorded file, the water salinity and the battery.
    /// Saving them marks the standard settings as verified.
    /// </summary>
    public sealed class StandardSettingsEditorModel : SystemConfigurationEditorModelBase
    {
        private string _estimatedBatteryLifeDays;

        public StandardSettingsEditorModel(SystemConfigurationViewModel systemConfigurationViewModel)
            : base(systemConfigurationViewModel)
        {
            FileName = DeviceConfiguration.FileName;
            SiteName = DeviceConfiguration.SiteName;
            OperatorName = DeviceConfiguration.OperatorName;
            Comments = DeviceConfiguration.Comments;
            // Salinity must lie between 0 and 60 and is shown with one decimal. The file size must
            // be at least 1 and has no upper bound.
            WaterSalinity = new ValidatedDouble("F1", true, 0.0, 60.0) { Value = DeviceConfiguration.WaterSalinity };
            MaxFileSize = new ValidatedInt32(1, null) { Value = DeviceConfiguration.MaxFileSize };
            // The instrument runs from 7 to 15 V.
            BatteryVoltage = new ValidatedDouble("F1", true, 7.0, 15.0, BatteryChanged) { Value = DeviceConfiguration.BatteryVoltage };
            // BatteryChanged may run while BatteryVoltage is being set and BatteryCapacity is
            // still null, which is why it checks both for null. The estimate is computed only once
            // both exist.
            BatteryCapacity = new ValidatedDouble("F1", true, 0.0, null, BatteryChanged) { Value = DeviceConfiguration.BatteryCapacity };
        }

        public string FileName { get; set; }

        public string SiteName { get; set; }

        public string OperatorName { get; set; }

        public string Comments { get; set; }

        public ValidatedDouble WaterSalinity { get; private set; }

        /// <summary>
        /// Largest recorded file in megabytes; only instruments that have the setting show it.
        /// </summary>
        public ValidatedInt32 MaxFileSize { get; private set; }

        public bool IsMaxFileSizeVisible
        {
            get { return DeviceConfiguration.ShowMaxFileSize; }
        }

        public ValidatedDouble BatteryVoltage { get; private set; }

        public ValidatedDouble BatteryCapacity { get; private set; }

        /// <summary>
        /// Days the battery entered lasts with the configuration's schedule and outputs.
        /// </summary>
        public string EstimatedBatteryLifeDays
        {
            get
            {
                return _estimatedBatteryLifeDays;
            }
            private set
            {
                // The notification is raised only when the text actually changes.
                if (_estimatedBatteryLifeDays == value)
                {
                    return;
                }
                _estimatedBatteryLifeDays = value;
                NotifyPropertyChanged("EstimatedBatteryLifeDays");
            }
        }

        public override bool IsValid
        {
            // MaxFileSize counts only on instruments that show it. On other instruments even a
            // hidden invalid value does not block saving, and that value is not saved either.
            get { return WaterSalinity.IsValid && (!IsMaxFileSizeVisible || MaxFileSize.IsValid) && BatteryVoltage.IsValid && BatteryCapacity.IsValid; }
        }

        protected override void TransferEditedValuesToDeviceConfiguration()
        {
            DeviceConfiguration.FileName = FileName;
            DeviceConfiguration.SiteName = SiteName;
            DeviceConfiguration.OperatorName = OperatorName;
            DeviceConfiguration.Comments = Comments;
            DeviceConfiguration.WaterSalinity = WaterSalinity.Value;
            if (IsMaxFileSizeVisible)
            {
                DeviceConfiguration.MaxFileSize = MaxFileSize.Value;
            }
            DeviceConfiguration.BatteryVoltage = BatteryVoltage.Value;
            DeviceConfiguration.BatteryCapacity = BatteryCapacity.Value;
            // The estimate is saved as the display text, formatted in the current culture.
            DeviceConfiguration.EstimatedBatteryLife = EstimatedBatteryLifeDays;
            DeviceConfiguration.StandardSettingsChanged = true;
        }

        private void BatteryChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Any invalid or missing input clears the estimate, so an old value is never left
            // showing.
            if (BatteryVoltage == null || BatteryCapacity == null || !BatteryVoltage.IsValid || !BatteryCapacity.IsValid)
            {
                EstimatedBatteryLifeDays = string.Empty;
                return;
            }

            // The schedule and outputs are read from DeviceConfiguration only when voltage or
            // capacity change, so the estimate is not refreshed when the schedule alone changes.
            // F0 rounds to whole days, so 41.6 becomes "42".
            EstimatedBatteryLifeDays = EstimatedBatteryLifeInDays.CalculateEstimatedBatteryLifeInDays(
                DeviceConfiguration.SampleDuration,
                DeviceConfiguration.SampleInterval,
                BatteryVoltage.Value,
                BatteryCapacity.Value,
                DeviceConfiguration.IsIqBoxPresent,
                DeviceConfiguration.IsIqBoxHas4To20,
                DeviceConfiguration.RealTimeOutputType).ToString("F0", CultureInfo.CurrentCulture);
        }
    }
}
