// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the title of a chart's vertical
// axis.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// Its Content is shown turned a quarter turn, left of the vertical axis.
    /// </summary>
    public class VerticalAxisTitle : ContentControl, IPlotterElement, ISideElement
    {
        private Plotter _plotter;

        public VerticalAxisTitle()
        {
            LayoutTransform = new RotateTransform(-90);
            VerticalAlignment = VerticalAlignment.Center;
            Focusable = false;
        }

        public Plotter Plotter
        {
            get { return _plotter; }
        }

        AxisPlacement ISideElement.Placement
        {
            get { return AxisPlacement.Left; }
        }

        bool ISideElement.IsOutermost
        {
            get { return true; }
        }

        public void OnPlotterAttached(Plotter plotter)
        {
            _plotter = plotter;
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            _plotter = null;
        }
    }
}
