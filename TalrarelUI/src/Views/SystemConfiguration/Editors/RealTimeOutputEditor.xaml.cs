namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System.Windows;

    using Talrarel.Framework.UI;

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

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseEditorAndSave(this);
        }
    }
}
