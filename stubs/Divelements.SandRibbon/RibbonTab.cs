// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: one page of the
// ribbon, a plain row of groups and chunks under a header.
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    /// <summary>
    /// A ribbon page: shows its groups and chunks side by side.
    /// </summary>
    public class RibbonTab : HeaderedItemsControl
    {
        private static readonly ControlTemplate ItemsTemplate = RibbonLayout.ItemsTemplate(typeof(RibbonTab), false);

        public RibbonTab()
        {
            ItemsPanel = RibbonLayout.HorizontalPanel;
            Template = ItemsTemplate;
        }
    }
}
