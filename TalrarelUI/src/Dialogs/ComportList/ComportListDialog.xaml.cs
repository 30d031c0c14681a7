namespace Talrarel.UI.Dialogs.ComportList
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// Lets the user choose the serial port of the instrument to connect to.
    /// </summary>
    public partial class ComportListDialog
    {
        private readonly IList<ushort> _ports;

        /// <param name="ports">The port numbers present; the first is selected.</param>
        public ComportListDialog(IEnumerable<ushort> ports)
        {
            InitializeComponent();
            _ports = ports.ToList();
            _portsListBox.ItemsSource = _ports.Select(p => "COM" + p.ToString(CultureInfo.InvariantCulture)).ToList();
            _portsListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The number of the port chosen.
        /// </summary>
        public ushort SelectedPort
        {
            get { return _ports[_portsListBox.SelectedIndex]; }
        }

        private void ConnectButtonClick(object sender, RoutedEventArgs e)
        {
            if (_portsListBox.SelectedIndex < 0)
            {
                return;
            }

            DialogResult = true;
        }
    }
}
