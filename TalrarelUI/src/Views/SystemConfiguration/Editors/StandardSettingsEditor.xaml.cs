namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System.Windows;

    using Talrarel.Framework.UI;

    /// <summary>
    /// Edits the standard settings: site details, water salinity, file size and battery.
    /// </summary>
    public sealed partial class StandardSettingsEditor : MvvmWindow<StandardSettingsEditorModel>
    {
        public StandardSettingsEditor(SystemConfigurationViewModel systemConfigurationViewModel)
        {
            InitializeComponent();
            ViewModel = new StandardSettingsEditorModel(systemConfigurationViewModel);
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseEditorAndSave(this);
        }
    }
}
