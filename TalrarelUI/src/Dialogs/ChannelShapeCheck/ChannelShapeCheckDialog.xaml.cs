using System.Windows;

namespace Talrarel.UI.Dialogs.ChannelShapeCheck
{
    using global::Talrarel.Globals.Localization;

    /// <summary>
    ///     A window to check if the user would like to start collecting data
    ///     before having taken a depth profile and determined the shape type
    /// </summary>
    public partial class ChannelShapeCheckDialog
    {
        #region Constructor

        /// <summary>
        ///     A window to check if the user would like to start collecting
        ///     data before having taken a depth profile and determined the
        ///     shape type.  This constructor initializes required components.
        /// </summary>
        /// <param name="message">A message to display on how to check the channel shape</param>
        public ChannelShapeCheckDialog(string message)
        {
            // InitializeComponent has to run first, because the named elements set below are null
            // until the XAML is loaded.
            this.InitializeComponent();
            this._textChannelShape.Text = message;
            // The button captions come from the localized strings so that they follow the current
            // language.
            this._buttonStart.Content = Lang.ChannelShapeCheck_StartDataCollection;
            this._buttonDoNotStart.Content = Lang.ChannelShapeCheck_DoNotStartDataCollection;
        }

        #endregion //Constructor

        #region Event Handlers

        /// <summary>
        ///     Check if the user would like to start collecting data
        ///     before having taken a depth profile and determined the
        ///     shape type
        /// </summary>
        /// <param name="sender">
        ///     Object that called event
        /// </param>
        /// <param name="e">
        ///     Event arguments
        /// </param>
        private void DoNotStartButtonClick(object sender, RoutedEventArgs e)
        {
            // A false DialogResult makes ShowDialog return false, which the caller takes as a
            // decision not to start collecting data.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        ///     Check if the user would like to start collecting data
        ///     before having taken a depth profile and determined the
        ///     shape type
        /// </summary>
        /// <param name="sender">
        ///     Object that called event
        /// </param>
        /// <param name="e">
        ///     Event arguments
        /// </param>
        private void StartButtonClick(object sender, RoutedEventArgs e)
        {
            // A true DialogResult makes ShowDialog return true, which means the user chose to
            // start collecting before the channel shape was checked.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        ///     Shut down the window
        /// </summary>
        /// <param name="sender">
        ///     Object that called event
        /// </param>
        /// <param name="e">
        ///     Event arguments
        /// </param>
        private void WindowClosed(object sender, System.EventArgs e)
        {
            this.Close();
        }

        #endregion //Event Handlers
    }
}
