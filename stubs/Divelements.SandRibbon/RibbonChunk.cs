// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: an untitled
// block of ribbon items.
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    /// <summary>
    /// A block of ribbon items shown side by side, without a header.
    /// </summary>
    public class RibbonChunk : ItemsControl
    {
        public RibbonChunk()
        {
            ItemsPanel = RibbonLayout.HorizontalPanel;
        }
    }
}
