// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the viewport of a plotter, i.e.
// which data rectangle is shown in a plot area of which size.
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// The visible data rectangle of a plotter and the size of its plot area. Until the visible
    /// rectangle is set, it follows the content bounds of the plotter's elements; every proposed
    /// rectangle passes through the <see cref="Restrictions"/> in turn.
    /// </summary>
    public class Viewport2D : INotifyPropertyChanged
    {
        /// <summary>
        /// The data rectangle that an element's content takes up; fitting to view shows the union
        /// of these.
        /// </summary>
        public static readonly DependencyProperty ContentBoundsProperty = DependencyProperty.RegisterAttached(
            "ContentBounds", typeof(DataRect), typeof(Viewport2D),
            new FrameworkPropertyMetadata(default(DataRect), OnContentBoundsChanged));

        private readonly Plotter2D _plotter;
        private readonly RestrictionCollection _restrictions;
        private DataRect _visible = new DataRect(0, 0, 1, 1);
        private Rect _output;
        private bool _fitToContent = true;

        internal Viewport2D(Plotter2D plotter)
        {
            _plotter = plotter;
            _restrictions = new RestrictionCollection(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The data rectangle shown. Setting it stops the viewport from following the content.
        /// </summary>
        public DataRect Visible
        {
            get { return _visible; }
            set
            {
                _fitToContent = false;
                ApplyVisible(value);
            }
        }

        /// <summary>
        /// The plot area, in its own screen coordinates (origin at its top-left corner).
        /// </summary>
        public Rect Output
        {
            get { return _output; }
            internal set
            {
                if (_output == value)
                    return;
                _output = value;
                OnPropertyChanged("Output");
                // A restriction may depend on the plot area's size (e.g. a fixed aspect ratio).
                ApplyVisible(_visible);
            }
        }

        public CoordinateTransform Transform
        {
            get { return new CoordinateTransform(_visible, _output); }
        }

        public RestrictionCollection Restrictions
        {
            get { return _restrictions; }
        }

        /// <summary>
        /// Shows the union of the content bounds of the plotter's elements, and follows them again
        /// from now on.
        /// </summary>
        public void FitToView()
        {
            _fitToContent = true;
            var bounds = _plotter.GetContentBounds();
            if (bounds.HasValue)
                ApplyVisible(bounds.Value);
        }

        /// <summary>
        /// Applies the restrictions again, e.g. after one of them changed.
        /// </summary>
        internal void Reapply()
        {
            ApplyVisible(_visible);
        }

        internal void OnContentChanged()
        {
            if (_fitToContent)
                FitToView();
        }

        /// <summary>
        /// Sets the visible rectangle without restrictions (for a plotter whose viewport follows
        /// another one).
        /// </summary>
        internal void SetVisibleDirect(DataRect visible)
        {
            _fitToContent = false;
            SetVisibleCore(visible);
        }

        private void ApplyVisible(DataRect proposed)
        {
            var visible = _restrictions.Aggregate(proposed, (current, restriction) => restriction.Apply(_visible, current, this));
            SetVisibleCore(visible);
        }

        private void SetVisibleCore(DataRect visible)
        {
            // A rectangle without area (or with NaN or infinite edges) cannot be shown.
            if (!visible.IsDrawable || visible.Equals(_visible))
                return;
            _visible = visible;
            OnPropertyChanged("Visible");
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private static void OnContentBoundsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as IPlotterElement;
            var plotter = element != null ? element.Plotter as Plotter2D : null;
            if (plotter != null)
                plotter.OnContentBoundsChanged();
        }
    }
}
