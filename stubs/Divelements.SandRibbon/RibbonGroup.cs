// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: a titled group of
// ribbon buttons and other elements.
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    /// <summary>
    /// A group of ribbon items shown side by side, with its header below them.
    /// </summary>
    public class RibbonGroup : HeaderedItemsControl
    {
        private static readonly ControlTemplate ItemsTemplate = RibbonLayout.ItemsTemplate(typeof(RibbonGroup), true);

        public RibbonGroup()
        {
            ItemsPanel = RibbonLayout.HorizontalPanel;
            Template = ItemsTemplate;
        }
    }
}
