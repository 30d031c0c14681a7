using System.Globalization;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.UI.Utilities.Validation;
using Talrarel.UI.Views.SystemConfiguration;

namespace Talrarel.UI.Dialogs.EstimateBatteryLife
{
    /// <summary>
    /// The battery that the estimate is made for, and the estimate. The battery starts as the one
    /// in the configuration.
    /// </summary>
    public sealed class EstimateBatteryLifeDialogModel : ControlModelBase
    {
        private readonly DeviceConfiguration _deviceConfiguration;
        private string _estimatedBatteryLifeDays;

        public EstimateBatteryLifeDialogModel(SystemConfigurationViewModel systemConfigurationViewModel)
            : base(systemConfigurationViewModel.Resolver)
        {
            _deviceConfiguration = systemConfigurationViewModel.DeviceInfoSnapshot.DeviceConfiguration;

            // The instrument runs from 7 to 15 V.
            BatteryVoltage = new ValidatedDouble("F1", true, 7.0, 15.0) { Value = _deviceConfiguration.BatteryVoltage };
            BatteryCapacity = new ValidatedDouble("F1", true, 0.1, null) { Value = _deviceConfiguration.BatteryCapacity };
            _estimatedBatteryLifeDays = _deviceConfiguration.EstimatedBatteryLife;
        }

        public ValidatedDouble BatteryVoltage { get; private set; }

        public ValidatedDouble BatteryCapacity { get; private set; }

        public string EstimatedBatteryLifeDays
        {
            get
            {
                return _estimatedBatteryLifeDays;
            }
            private set
            {
                if (_estimatedBatteryLifeDays == value)
                {
                    return;
                }
                _estimatedBatteryLifeDays = value;
                NotifyPropertyChanged("EstimatedBatteryLifeDays");
            }
        }

        /// <summary>
        /// Estimates the battery life from the schedule, the flow display and the real-time output
        /// of the configuration; false when the battery entered is not valid. The battery and the
        /// estimate are kept in the configuration.
        /// </summary>
        public bool Calculate()
        {
            if (!BatteryVoltage.IsValid || !BatteryCapacity.IsValid)
            {
                return false;
            }

            double days = EstimatedBatteryLifeInDays.CalculateEstimatedBatteryLifeInDays(
                _deviceConfiguration.SampleDuration,
                _deviceConfiguration.SampleInterval,
                BatteryVoltage.Value,
                BatteryCapacity.Value,
                _deviceConfiguration.IsIqBoxPresent,
                _deviceConfiguration.IsIqBoxHas4To20,
                _deviceConfiguration.RealTimeOutputType);

            _deviceConfiguration.BatteryVoltage = BatteryVoltage.Value;
            _deviceConfiguration.BatteryCapacity = BatteryCapacity.Value;
            _deviceConfiguration.EstimatedBatteryLife = days.ToString("F0", CultureInfo.CurrentCulture);
            EstimatedBatteryLifeDays = _deviceConfiguration.EstimatedBatteryLife;
            return true;
        }
    }
}
