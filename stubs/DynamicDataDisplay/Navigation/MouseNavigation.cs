// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: moving and zooming a chart's
// view with the mouse.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.Navigation
{
    /// <summary>
    /// A transparent layer over a plotter's plot area: the mouse wheel zooms the view in or out
    /// about the point under the mouse, and dragging with the left button moves the view.
    /// </summary>
    public class MouseNavigation : Canvas, IPlotterElement
    {
        private const double WheelZoomFactor = 1.2;

        private Plotter2D _plotter;
        private Point _dragStart;
        private DataRect _dragStartVisible;
        private CoordinateTransform _dragStartTransform;
        private bool _isDragging;

        public MouseNavigation()
        {
            Background = Brushes.Transparent;
            Panel.SetZIndex(this, 1000);
        }

        public Plotter Plotter
        {
            get { return _plotter; }
        }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            _plotter = null;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_plotter == null || e.Handled)
                return;
            var factor = e.Delta > 0 ? 1 / WheelZoomFactor : WheelZoomFactor;
            var center = _plotter.Transform.ScreenToData(e.GetPosition(this));
            var visible = _plotter.Visible;
            _plotter.Visible = new DataRect(center.X - (center.X - visible.XMin) * factor,
                                            center.Y - (center.Y - visible.YMin) * factor,
                                            visible.Width * factor, visible.Height * factor);
            e.Handled = true;
        }

        /// <summary>
        /// Every left-button drag pans the view in this stub; it offers no zoom to a dragged
        /// rectangle, which DynamicDataDisplay's MouseNavigation does when a modifier key is held.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_plotter == null || e.Handled)
                return;
            _dragStart = e.GetPosition(this);
            _dragStartVisible = _plotter.Visible;
            _dragStartTransform = _plotter.Transform;
            _isDragging = CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_isDragging || _plotter == null)
                return;
            var start = _dragStartTransform.ScreenToData(_dragStart);
            var now = _dragStartTransform.ScreenToData(e.GetPosition(this));
            _plotter.Visible = new DataRect(_dragStartVisible.XMin + start.X - now.X, _dragStartVisible.YMin + start.Y - now.Y,
                                            _dragStartVisible.Width, _dragStartVisible.Height);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_isDragging)
                return;
            _isDragging = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _isDragging = false;
        }
    }
}
