namespace Talrarel.UI.Dialogs.StatusCodeLookup
{
    using System.Globalization;
    using System.Windows;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Explains a system status code: one message per warning the code holds.
    /// </summary>
    public partial class StatusCodeLookupDialog
    {
        public StatusCodeLookupDialog()
        {
            InitializeComponent();
        }

        private void LookupButtonClick(object sender, RoutedEventArgs e)
        {
            int code;
            // Text that is not a whole number is shown as an invalid code.
            _messagesList.ItemsSource =
                int.TryParse(_statusCodeTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out code)
                    ? StatusCodeInterpreter.GetErrorsForCode(code)
                    : new[] { Lang.StatusCode_Invalid };
        }
    }
}
