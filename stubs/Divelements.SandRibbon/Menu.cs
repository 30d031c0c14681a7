// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: the list of
// buttons that a ribbon button drops down.
using System.Windows;
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    /// <summary>
    /// A vertical list of ribbon buttons, shown as a button's <see cref="Button.PopupChild"/>.
    /// </summary>
    public class Menu : ItemsControl
    {
        public Menu()
        {
            Background = SystemColors.MenuBrush;
            BorderBrush = SystemColors.ActiveBorderBrush;
            BorderThickness = new Thickness(1);
        }
    }
}
