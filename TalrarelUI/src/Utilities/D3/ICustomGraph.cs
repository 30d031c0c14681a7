namespace Talrarel.UI.Utilities.D3
{
    using Microsoft.Research.DynamicDataDisplay;

    /// <summary>
    /// A graph in a chart's Children that draws itself and is redrawn on request.
    /// </summary>
    public interface ICustomGraph : IPlotterElement
    {
        /// <summary>
        /// Redraws the graph from its data soon, on the UI thread; several requests before then
        /// give one redraw.
        /// </summary>
        void ScheduleRefreshGraph();
    }
}
