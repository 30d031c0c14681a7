// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the chart control, a plotter
// with a horizontal and a vertical axis, grid lines, mouse navigation and a context menu.
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Navigation;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A chart: its plot area shows the elements in Children; a numeric horizontal axis below it
    /// and a numeric vertical axis to its left, with grid lines at their ticks. The mouse wheel
    /// zooms and dragging pans; the context menu fits the view to the content and copies or saves
    /// a picture of the chart.
    /// </summary>
    public class ChartPlotter : Plotter2D
    {
        private readonly AxisGrid _axisGrid;
        private readonly DefaultContextMenu _defaultContextMenu;
        private AxisBase<double> _mainHorizontalAxis;
        private readonly AxisBase<double> _mainVerticalAxis;

        public ChartPlotter()
            : this(true)
        {
        }

        /// <param name="isMainPlotter">False for a plotter shown inside another one's plot area,
        /// which has no axes, navigation or menu of its own.</param>
        internal ChartPlotter(bool isMainPlotter)
            : base(isMainPlotter)
        {
            _axisGrid = new AxisGrid(this);
            Panel.SetZIndex(_axisGrid, -1);
            CentralGrid.Children.Add(_axisGrid);

            _defaultContextMenu = new DefaultContextMenu(this);
            if (!isMainPlotter)
                return;

            ContextMenu = new ContextMenu { ItemsSource = _defaultContextMenu.StaticMenuItems };
            MainHorizontalAxis = new HorizontalAxis();
            _mainVerticalAxis = new VerticalAxis();
            Children.Add(_mainVerticalAxis);
            Children.Add(new MouseNavigation());
        }

        /// <summary>
        /// The axis below the plot area. Setting it replaces the previous one.
        /// </summary>
        public AxisBase<double> MainHorizontalAxis
        {
            get { return _mainHorizontalAxis; }
            set
            {
                if (_mainHorizontalAxis != null)
                    Children.Remove(_mainHorizontalAxis);
                _mainHorizontalAxis = value;
                if (value != null)
                    Children.Add(value);
                _axisGrid.InvalidateVisual();
            }
        }

        /// <summary>
        /// The axis to the left of the plot area.
        /// </summary>
        public AxisBase<double> MainVerticalAxis
        {
            get { return _mainVerticalAxis; }
        }

        public Visibility MainVerticalAxisVisibility
        {
            get { return _mainVerticalAxis.Visibility; }
            set { _mainVerticalAxis.Visibility = value; }
        }

        /// <summary>
        /// The grid lines drawn behind the plot area at the main axes' ticks.
        /// </summary>
        public AxisGrid AxisGrid
        {
            get { return _axisGrid; }
        }

        public DefaultContextMenu DefaultContextMenu
        {
            get { return _defaultContextMenu; }
        }
    }
}
