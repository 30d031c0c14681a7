using System;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// Keeps a data chart from being zoomed or panned beyond MaxVisible: a larger rectangle is cut
    /// to its size and moved inside it. Without MaxVisible any rectangle is allowed.
    /// </summary>
    public sealed class DataGraphViewportRestriction : ViewportRestriction
    {
        private readonly ChartPlotter _chart;
        private DataRect? _maxVisible;

        public DataGraphViewportRestriction(ChartPlotter chart)
        {
            _chart = chart;
        }

        /// <summary>
        /// The largest rectangle the chart may show; null for no limit.
        /// </summary>
        public DataRect? MaxVisible
        {
            get { return _maxVisible; }
            set
            {
                if (Nullable.Equals(_maxVisible, value))
                {
                    return;
                }
                _maxVisible = value;
                RaiseChanged();
            }
        }

        public override DataRect Apply(DataRect oldVisible, DataRect newVisible, Viewport2D viewport)
        {
            if (_maxVisible == null)
            {
                return newVisible;
            }

            var maxVisible = _maxVisible.Value;
            var width = Math.Min(newVisible.Width, maxVisible.Width);
            var height = Math.Min(newVisible.Height, maxVisible.Height);
            var xMin = Math.Max(maxVisible.XMin, Math.Min(newVisible.XMin, maxVisible.XMax - width));
            var yMin = Math.Max(maxVisible.YMin, Math.Min(newVisible.YMin, maxVisible.YMax - height));
            return new DataRect(xMin, yMin, width, height);
        }
    }
}
