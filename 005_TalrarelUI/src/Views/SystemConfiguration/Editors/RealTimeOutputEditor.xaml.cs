namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System;
    using System.Windows;

    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Edits the real-time output: its units, format and the Modbus, SDI-12 and analog outputs.
    /// </summary>
    public sealed partial class RealTimeOutputEditor : MvvmWindow<RealTimeOutputEditorModel>
    {
        public RealTimeOutputEditor(SystemConfigurationViewModel systemConfigurationViewModel)
        {
            InitializeComponent();
            ViewModel = new RealTimeOutputEditorModel(systemConfigurationViewModel);
        }

        /// <summary>
        /// The editor closes before the configuration is saved, as the save may take a while.
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.IsValid)
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, App.Caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var owner = Owner;
            Close();

            try
            {
                ViewModel.Save();
            }
            catch (Exception ex)
            {
                if (!owner.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }
            }
        }
    }
}
