// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: a second plotter laid over a
// chart's plot area, sharing its horizontal range but with a vertical scale of its own.
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A plotter placed in another plotter's Children. It shows its elements over the host's plot
    /// area with the host's horizontal range; its vertical range is the host's mapped through the
    /// linear transform set by <see cref="SetVerticalTransform"/> (identity until then). Its axes
    /// are shown beside the host's plot area.
    /// </summary>
    public class InjectedPlotter : ChartPlotter, IPlotterElement
    {
        private Plotter2D _host;
        private double _parentMin;
        private double _childMin;
        private double _parentMax = 1;
        private double _childMax = 1;

        public InjectedPlotter()
            : base(false)
        {
        }

        public Plotter Plotter
        {
            get { return _host; }
        }

        /// <summary>
        /// Makes the host's vertical value <paramref name="parentMin"/> show this plotter's value
        /// <paramref name="childMin"/>, and <paramref name="parentMax"/> show
        /// <paramref name="childMax"/>, linearly in between.
        /// </summary>
        public void SetVerticalTransform(double parentMin, double childMin, double parentMax, double childMax)
        {
            _parentMin = parentMin;
            _childMin = childMin;
            _parentMax = parentMax;
            _childMax = childMax;
            FollowHost();
        }

        public void OnPlotterAttached(Plotter plotter)
        {
            _host = (Plotter2D)plotter;
            _host.Viewport.PropertyChanged += OnHostViewportChanged;
            // Axes and titles go beside the host's plot area.
            foreach (var element in Children)
                PlaceElement(element);
            FollowHost();
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            foreach (var element in Children.OfType<ISideElement>().Cast<IPlotterElement>())
                UnplaceElement(element);
            _host.Viewport.PropertyChanged -= OnHostViewportChanged;
            _host = null;
        }

        internal override Panel GetSidePanel(AxisPlacement placement)
        {
            return _host != null ? _host.GetSidePanel(placement) : null;
        }

        internal override void OnContentBoundsChanged()
        {
            // The host's fit to view takes this plotter's content in.
            if (_host != null)
                _host.OnContentBoundsChanged();
        }

        /// <summary>
        /// The union of the content bounds of this plotter's elements, in the host's data
        /// coordinates.
        /// </summary>
        internal DataRect? GetContentBoundsInHost()
        {
            var bounds = GetContentBounds();
            if (!bounds.HasValue)
                return null;
            return new DataRect(new Point(bounds.Value.XMin, ChildToParent(bounds.Value.YMin)),
                                new Point(bounds.Value.XMax, ChildToParent(bounds.Value.YMax)));
        }

        private void OnHostViewportChanged(object sender, PropertyChangedEventArgs e)
        {
            FollowHost();
        }

        private void FollowHost()
        {
            if (_host == null)
                return;
            var hostVisible = _host.Visible;
            Viewport.SetVisibleDirect(new DataRect(new Point(hostVisible.XMin, ParentToChild(hostVisible.YMin)),
                                                   new Point(hostVisible.XMax, ParentToChild(hostVisible.YMax))));
        }

        private double ParentToChild(double y)
        {
            return _childMin + (y - _parentMin) * (_childMax - _childMin) / (_parentMax - _parentMin);
        }

        private double ChildToParent(double y)
        {
            return _parentMin + (y - _childMin) * (_parentMax - _parentMin) / (_childMax - _childMin);
        }
    }
}
