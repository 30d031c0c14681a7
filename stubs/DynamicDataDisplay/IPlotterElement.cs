// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: an element held in a plotter's
// Children.
namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// An element of a plotter. The plotter calls <see cref="OnPlotterAttached"/> when the element
    /// is added to its Children and <see cref="OnPlotterDetaching"/> when it is removed. An element
    /// that is a UIElement and has not placed itself is shown in the plot area, sized to it.
    /// </summary>
    public interface IPlotterElement
    {
        void OnPlotterAttached(Plotter plotter);

        void OnPlotterDetaching(Plotter plotter);

        /// <summary>
        /// The plotter the element is attached to, or null.
        /// </summary>
        Plotter Plotter { get; }
    }
}
