using System;
using System.Windows;
using Talrarel.Framework.UI;

namespace Talrarel.UI.Dialogs.RealTimeDisplay
{
    /// <summary>
    /// Shows the readings of the connected instrument, and while it collects data its flow,
    /// velocities and per-cell velocity chart. The readings are renewed by the view model's timer
    /// until the window closes.
    /// </summary>
    public sealed partial class RealTimeDisplayDialog : MvvmWindow<RealTimeDisplayDialogModel>
    {
        public RealTimeDisplayDialog(MainWindowModel mainWindowModel)
        {
            InitializeComponent();
            ViewModel = new RealTimeDisplayDialogModel(mainWindowModel);
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.SetChart(_chart);
        }

        /// <summary>
        /// Stops the view model's timer and lets go of the chart.
        /// </summary>
        private void WindowClosed(object sender, EventArgs e)
        {
            ViewModel.SetChart(null);
            ViewModel.Dispose();
        }
    }
}
