namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System.Windows;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Edits one stage-area equation of the channel shape editor.
    /// </summary>
    public sealed partial class AreaEquationEditor : MvvmWindow<AreaEquationEditorModel>
    {
        private AreaEquationEditor(IResolver resolver, AreaEquation areaEquation)
        {
            InitializeComponent();
            ViewModel = new AreaEquationEditorModel(resolver, areaEquation);
        }

        /// <summary>
        /// Shows the editor for <paramref name="areaEquation"/> and returns the edited equation, a
        /// new instance, or null when the editor was cancelled.
        /// </summary>
        public static AreaEquation ShowDialog(IResolver resolver, AreaEquation areaEquation, Window owner)
        {
            var editor = new AreaEquationEditor(resolver, areaEquation) { Owner = owner };
            return editor.ShowDialog() == true ? editor.ViewModel.GetAreaEquation() : null;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.IsValid)
            {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            DialogResult = true;
        }
    }
}
