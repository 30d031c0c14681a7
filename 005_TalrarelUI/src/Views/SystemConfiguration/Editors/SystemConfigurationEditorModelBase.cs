namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;

    /// <summary>
    /// Base of the models of the settings editors opened from the system configuration view. An
    /// editor starts from the configuration of the view's snapshot; Save writes the edited values
    /// into that configuration and saves it to the instrument or the open file.
    /// </summary>
    public abstract class SystemConfigurationEditorModelBase : ControlModelBase
    {
        protected SystemConfigurationEditorModelBase(SystemConfigurationViewModel systemConfigurationViewModel)
            : base(systemConfigurationViewModel.Resolver)
        {
            SystemConfigurationViewModel = systemConfigurationViewModel;
            DeviceConfiguration = systemConfigurationViewModel.DeviceInfoSnapshot.DeviceConfiguration;
        }

        public SystemConfigurationViewModel SystemConfigurationViewModel { get; private set; }

        /// <summary>
        /// The configuration being edited.
        /// </summary>
        public DeviceConfiguration DeviceConfiguration { get; private set; }

        /// <summary>
        /// Whether every edited value is valid.
        /// </summary>
        public abstract bool IsValid { get; }

        /// <summary>
        /// Writes the edited values into the configuration and saves it. With an instrument that no
        /// longer answers, the values stay in the configuration unsaved.
        /// </summary>
        public void Save()
        {
            TransferEditedValuesToDeviceConfiguration();

            if (!SystemConfigurationViewModel.SystemStatusDisplayControlModel.IsOffline && !Resolver.Resolve<MainWindow>().CheckConnection())
            {
                return;
            }

            SystemConfigurationViewModel.SaveChanges();
        }

        protected abstract void TransferEditedValuesToDeviceConfiguration();
    }
}
