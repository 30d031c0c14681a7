/*
 * Wraps a text box in a user control that carries an IValidatedValue through a dependency
 * property. It shows a button's tooltip text in a message box and passes line count and wrapping
 * through to the inner text box.
 */
namespace Talrarel.UI.Utilities.Validation
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ValidatedTextBox.xaml
    /// </summary>
    public partial class ValidatedTextBox : UserControl
    {
        public ValidatedTextBox()
        {
            InitializeComponent();
        }

        #region Dependency properties

        public IValidatedValue ValidatedValue
        {
            get { return (IValidatedValue)GetValue(ValidatedValueProperty); }
            set { SetValue(ValidatedValueProperty, value); }
        }

        public static readonly DependencyProperty ValidatedValueProperty = DependencyProperty.Register("ValidatedValue", typeof(IValidatedValue), typeof(ValidatedTextBox));

        #endregion Dependency properties

        #region Msg box suuport

        /// <summary>
        /// Click handler for a button whose tooltip holds the message text; the message box is
        /// owned by the button's window.
        /// </summary>
        private void DisplayError(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            MessageBox.Show(Window.GetWindow(button), (string)button.ToolTip, "TalteVan SL: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        #endregion Msg box suuport

        #region Implementing properties in order to expose critical properties of the underlying textbox

        public int NumberOfLines
        {
            get { return this._textBox.MinLines; }
            // Setting both limits makes the box exactly this many lines tall; the getter reads
            // only MinLines.
            set
            {
                this._textBox.MinLines = value;
                this._textBox.MaxLines = value;
            }
        }

        public TextWrapping TextWrapping
        {
            get { return this._textBox.TextWrapping; }
            set { this._textBox.TextWrapping = value; }
        }

        #endregion Implementing properties in order to expose critical properties of the underlying textbox
    }
}
