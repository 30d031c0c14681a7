// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the grid lines and frame
// drawn behind a chart's plot area.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// Draws, behind the plot area, horizontal lines at the main vertical axis' ticks and vertical
    /// lines at the main horizontal axis' ticks; the minor lines divide each space between two
    /// ticks into five.
    /// </summary>
    public sealed class AxisGrid : FrameworkElement
    {
        private const int MinorDivisions = 5;

        private static readonly Pen MajorPen = CreatePen(Color.FromRgb(0xC8, 0xC8, 0xC8));
        private static readonly Pen MinorPen = CreatePen(Color.FromRgb(0xEB, 0xEB, 0xEB));
        private static readonly Pen FramePen = CreatePen(Colors.DarkGray);

        private readonly ChartPlotter _plotter;
        private bool _drawHorizontalTicks = true;
        private bool _drawHorizontalMinorTicks = true;
        private bool _drawVerticalTicks = true;
        private bool _drawVerticalMinorTicks = true;

        internal AxisGrid(ChartPlotter plotter)
        {
            _plotter = plotter;
            IsHitTestVisible = false;
            plotter.Viewport.PropertyChanged += (sender, e) => InvalidateVisual();
        }

        /// <summary>
        /// Whether the horizontal lines at the vertical axis' ticks are drawn.
        /// </summary>
        public bool DrawHorizontalTicks
        {
            get { return _drawHorizontalTicks; }
            set
            {
                _drawHorizontalTicks = value;
                InvalidateVisual();
            }
        }

        public bool DrawHorizontalMinorTicks
        {
            get { return _drawHorizontalMinorTicks; }
            set
            {
                _drawHorizontalMinorTicks = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Whether the vertical lines at the horizontal axis' ticks are drawn.
        /// </summary>
        public bool DrawVerticalTicks
        {
            get { return _drawVerticalTicks; }
            set
            {
                _drawVerticalTicks = value;
                InvalidateVisual();
            }
        }

        public bool DrawVerticalMinorTicks
        {
            get { return _drawVerticalMinorTicks; }
            set
            {
                _drawVerticalMinorTicks = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var width = ActualWidth;
            var height = ActualHeight;

            var verticalAxis = _plotter.MainVerticalAxis;
            if (verticalAxis != null)
            {
                var positions = verticalAxis.AxisControl.GetTicks().Select(t => t.Key).ToList();
                if (_drawHorizontalMinorTicks)
                {
                    foreach (var y in MinorPositions(positions))
                        drawingContext.DrawLine(MinorPen, new Point(0, y), new Point(width, y));
                }
                if (_drawHorizontalTicks)
                {
                    foreach (var y in positions)
                        drawingContext.DrawLine(MajorPen, new Point(0, y), new Point(width, y));
                }
            }

            var horizontalAxis = _plotter.MainHorizontalAxis;
            if (horizontalAxis != null)
            {
                var positions = horizontalAxis.AxisControl.GetTicks().Select(t => t.Key).ToList();
                if (_drawVerticalMinorTicks)
                {
                    foreach (var x in MinorPositions(positions))
                        drawingContext.DrawLine(MinorPen, new Point(x, 0), new Point(x, height));
                }
                if (_drawVerticalTicks)
                {
                    foreach (var x in positions)
                        drawingContext.DrawLine(MajorPen, new Point(x, 0), new Point(x, height));
                }
            }

            // The frame of the plot area (a plotter inside another one has its host's).
            if (verticalAxis != null && width > 1 && height > 1)
                drawingContext.DrawRectangle(null, FramePen, new Rect(0.5, 0.5, width - 1, height - 1));
        }

        private static IEnumerable<double> MinorPositions(IList<double> majorPositions)
        {
            for (var i = 1; i < majorPositions.Count; i++)
            {
                var step = (majorPositions[i] - majorPositions[i - 1]) / MinorDivisions;
                for (var j = 1; j < MinorDivisions; j++)
                    yield return majorPositions[i - 1] + j * step;
            }
        }

        private static Pen CreatePen(Color color)
        {
            var pen = new Pen(new SolidColorBrush(color), 1);
            pen.Freeze();
            return pen;
        }
    }
}
