namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System;
    using System.Windows;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;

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

        /// <summary>
        /// The OK of an editor: with valid values the editor closes before the configuration is
        /// saved, as the save may take a while.
        /// </summary>
        public void CloseEditorAndSave(Window editor)
        {
            if (!IsValid)
            {
                MessageBox.Show(editor, Lang.Common_FixValidationErrors, App.Caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var owner = editor.Owner;
            editor.Close();

            try
            {
                Save();
            }
            catch (Exception ex)
            {
                if (!owner.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }
            }
        }

        protected abstract void TransferEditedValuesToDeviceConfiguration();
    }
}
