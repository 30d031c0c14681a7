namespace Talrarel.UI.Utilities.D3.ChartPlotterNavigation
{
    using System;
    using Microsoft.Research.DynamicDataDisplay;

    /// <summary>
    /// A selection made on a chart with the mouse.
    /// </summary>
    public class SelectionAppliedEventArgs : EventArgs
    {
        public SelectionAppliedEventArgs(DataRect selectedArea, bool isClickSelect)
        {
            SelectedArea = selectedArea;
            IsClickSelect = isClickSelect;
        }

        /// <summary>
        /// The selected rectangle in data coordinates; for a click, the clicked point.
        /// </summary>
        public DataRect SelectedArea { get; private set; }

        /// <summary>
        /// Whether the selection was a click rather than a rectangle dragged open.
        /// </summary>
        public bool IsClickSelect { get; private set; }
    }
}
