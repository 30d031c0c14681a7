/*
 * Window code-behind: it builds the form from XAML, creates its view model from the system
 * configuration view model, and on OK passes itself to the model's CloseEditorAndSave.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using System.Windows;

    using Talrarel.Framework.UI;

    /// <summary>
    /// Edits the data collection schedule and what is recorded.
    /// </summary>
    public sealed partial class DataCollectionScheduleEditor : MvvmWindow<DataCollectionScheduleEditorModel>
    {
        public DataCollectionScheduleEditor(SystemConfigurationViewModel systemConfigurationViewModel)
        {
            InitializeComponent();
            ViewModel = new DataCollectionScheduleEditorModel(systemConfigurationViewModel);
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseEditorAndSave(this);
        }
    }
}
