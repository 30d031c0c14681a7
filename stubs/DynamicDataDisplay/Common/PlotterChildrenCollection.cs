// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the list of a plotter's
// elements.
using System.Collections.ObjectModel;

namespace Microsoft.Research.DynamicDataDisplay.Common
{
    /// <summary>
    /// The elements of a plotter; adding one attaches it to the plotter, removing one detaches it.
    /// </summary>
    public sealed class PlotterChildrenCollection : Collection<IPlotterElement>
    {
        private readonly Plotter _plotter;

        internal PlotterChildrenCollection(Plotter plotter)
        {
            _plotter = plotter;
        }

        protected override void InsertItem(int index, IPlotterElement item)
        {
            base.InsertItem(index, item);
            _plotter.OnChildAdded(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            _plotter.OnChildRemoving(item);
            base.RemoveItem(index);
            _plotter.OnChildRemoved();
        }

        protected override void SetItem(int index, IPlotterElement item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
        }
    }
}
