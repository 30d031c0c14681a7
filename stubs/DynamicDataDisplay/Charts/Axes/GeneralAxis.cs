// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: an axis beside a plotter's plot
// area.
using System.ComponentModel;
using System.Windows.Controls;

namespace Microsoft.Research.DynamicDataDisplay.Charts.Axes
{
    /// <summary>
    /// An axis of a plotter, shown beside the plot area on the side given by
    /// <see cref="Placement"/>. Its Content is the control that draws the ticks and labels.
    /// </summary>
    public abstract class GeneralAxis : ContentControl, IPlotterElement, ISideElement
    {
        private Plotter2D _plotter;
        private AxisPlacement _placement;

        protected GeneralAxis(AxisPlacement placement)
        {
            _placement = placement;
            Focusable = false;
        }

        public AxisPlacement Placement
        {
            get { return _placement; }
            set
            {
                if (_placement == value)
                    return;
                var plotter = _plotter;
                if (plotter != null)
                    plotter.UnplaceElement(this);
                _placement = value;
                if (plotter != null)
                    plotter.PlaceElement(this);
                OnViewportChanged();
            }
        }

        bool ISideElement.IsOutermost
        {
            get { return false; }
        }

        public Plotter Plotter
        {
            get { return _plotter; }
        }

        internal Plotter2D Plotter2D
        {
            get { return _plotter; }
        }

        internal bool IsHorizontal
        {
            get { return _placement == AxisPlacement.Bottom; }
        }

        public void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            _plotter.Viewport.PropertyChanged += OnViewportPropertyChanged;
            OnViewportChanged();
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.Viewport.PropertyChanged -= OnViewportPropertyChanged;
            _plotter = null;
        }

        /// <summary>
        /// Draws the ticks and labels again for the current viewport.
        /// </summary>
        internal abstract void OnViewportChanged();

        private void OnViewportPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnViewportChanged();
        }
    }
}
