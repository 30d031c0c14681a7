/*
 * Copies service-level limits from a DeviceConfiguration into validated wrappers that the dialog
 * binds to, and writes them back only when OK is pressed and every wrapper is valid. Until then
 * the configuration passed in is untouched, so closing the dialog any other way discards the
 * edits. The recorder check box is bound to the inverse of IsRecorderEnabled, flipped once on load
 * and once on save.
 */
namespace Talrarel.UI.Dialogs.ModifySystemConfiguration
{
    using System.Linq;
    using System.Windows;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// Edits the system settings that only service should change: the warning limits, the
    /// validity times of pressure and continuous volume, and whether the recorder records. OK
    /// writes the values into the configuration given; the caller sends it to the instrument.
    /// </summary>
    public partial class ModifySystemConfigurationDialog
    {
        /// <summary>
        /// The caller's object, which OkButtonClick edits in place.
        /// </summary>
        private readonly DeviceConfiguration _deviceConfiguration;

        public ModifySystemConfigurationDialog(DeviceConfiguration deviceConfiguration)
        {
            _deviceConfiguration = deviceConfiguration;

            // Only the percentage is given a range, 0 to 100, so 120 is rejected; the other
            // doubles get no range arguments.
            VerticalBeamPercentGood = new ValidatedDouble("F0", true, 0.0, 100.0) { Value = deviceConfiguration.VerticalBeamPercentGood };
            MaximumSystemTiltWarning = new ValidatedDouble("F1", true) { Value = deviceConfiguration.MaximumSystemTiltWarning };
            MaximumSystemTiltChangeWarning = new ValidatedDouble("F1", true) { Value = deviceConfiguration.MaximumSystemTiltChangeWarning };
            MaximumTemperatureWarning = new ValidatedDouble("F1", true) { Value = deviceConfiguration.MaximumTemperatureWarning };
            MinimumTemperatureWarning = new ValidatedDouble("F1", true) { Value = deviceConfiguration.MinimumTemperatureWarning };
            MaximumBeamSnrDifferenceWarning = new ValidatedDouble("F0", true) { Value = deviceConfiguration.MaximumBeamSnrDifferenceWarning };
            // The two integer wrappers are given 0 and null. The second reads
            // MaxMinutesContinuosVolumeIsSaved, and OkButtonClick writes back to that same
            // property.
            MaxHoursNoPressureAdjust = new ValidatedInt32(0, null) { Value = deviceConfiguration.MaxHoursNoPressureAdjust };
            MaxMinutesContinuousVolumeIsValid = new ValidatedInt32(0, null) { Value = deviceConfiguration.MaxMinutesContinuosVolumeIsSaved };
            // Stored inverted because the dialog shows the disabled state; OK inverts it again.
            IsRecorderDisabled = !deviceConfiguration.IsRecorderEnabled;

            // Every wrapper is assigned before InitializeComponent and DataContext, so the first
            // binding pass already sees the final objects.
            InitializeComponent();
            DataContext = this;
        }

        public ValidatedDouble VerticalBeamPercentGood { get; private set; }

        public ValidatedDouble MaximumSystemTiltWarning { get; private set; }

        public ValidatedDouble MaximumSystemTiltChangeWarning { get; private set; }

        public ValidatedDouble MaximumTemperatureWarning { get; private set; }

        public ValidatedDouble MinimumTemperatureWarning { get; private set; }

        public ValidatedDouble MaximumBeamSnrDifferenceWarning { get; private set; }

        public ValidatedInt32 MaxHoursNoPressureAdjust { get; private set; }

        public ValidatedInt32 MaxMinutesContinuousVolumeIsValid { get; private set; }

        public bool IsRecorderDisabled { get; set; }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // The plain bool is left out because it cannot be invalid.
            IValidatedValue[] values =
                {
                    VerticalBeamPercentGood, MaximumSystemTiltWarning, MaximumSystemTiltChangeWarning, MaximumTemperatureWarning,
                    MinimumTemperatureWarning, MaximumBeamSnrDifferenceWarning, MaxHoursNoPressureAdjust, MaxMinutesContinuousVolumeIsValid
                };
            // One invalid value stops the save: a warning is shown, nothing is written, and the
            // dialog stays open.
            if (values.Any(v => !v.IsValid))
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Reached only when all eight values are valid, so the configuration is updated all at
            // once or not at all.
            _deviceConfiguration.VerticalBeamPercentGood = VerticalBeamPercentGood.Value;
            _deviceConfiguration.MaximumSystemTiltWarning = MaximumSystemTiltWarning.Value;
            _deviceConfiguration.MaximumSystemTiltChangeWarning = MaximumSystemTiltChangeWarning.Value;
            _deviceConfiguration.MaximumTemperatureWarning = MaximumTemperatureWarning.Value;
            _deviceConfiguration.MinimumTemperatureWarning = MinimumTemperatureWarning.Value;
            _deviceConfiguration.MaximumBeamSnrDifferenceWarning = MaximumBeamSnrDifferenceWarning.Value;
            _deviceConfiguration.MaxHoursNoPressureAdjust = MaxHoursNoPressureAdjust.Value;
            _deviceConfiguration.MaxMinutesContinuosVolumeIsSaved = MaxMinutesContinuousVolumeIsValid.Value;
            _deviceConfiguration.IsRecorderEnabled = !IsRecorderDisabled;

            // Setting DialogResult to true closes a window shown with ShowDialog and makes that
            // call return true.
            DialogResult = true;
        }
    }
}
