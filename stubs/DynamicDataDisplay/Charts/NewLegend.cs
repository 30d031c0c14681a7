// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: a chart's legend.
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// A list of legend entries (its Items) shown in the top right corner of the plot area.
    /// </summary>
    public class NewLegend : ItemsControl, IPlotterElement
    {
        private Plotter _plotter;

        public NewLegend()
        {
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(10);
            Panel.SetZIndex(this, 500);
        }

        public Plotter Plotter
        {
            get { return _plotter; }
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
