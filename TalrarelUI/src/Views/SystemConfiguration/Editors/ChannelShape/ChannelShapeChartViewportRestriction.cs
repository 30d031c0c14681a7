namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System;

    using Microsoft.Research.DynamicDataDisplay;
    using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

    /// <summary>
    /// The viewport rule of the channel shape chart, placed among the chart's children. With
    /// FixedRatio a data unit takes as many pixels across as up, so a pipe is drawn round: the
    /// shorter side of the rectangle is widened about its centre. When the rectangle is only
    /// applied again (the plot area was resized, or the rule changed) the SuggestedVisible
    /// rectangle is fitted instead, so repeated resizing does not keep widening it.
    /// </summary>
    public sealed class ChannelShapeChartViewportRestriction : ViewportRestriction, IPlotterElement
    {
        private bool _fixedRatio;
        private DataRect _suggestedVisible;

        public bool FixedRatio
        {
            get { return _fixedRatio; }
            set
            {
                if (_fixedRatio == value)
                {
                    return;
                }
                _fixedRatio = value;
                RaiseChanged();
            }
        }

        /// <summary>
        /// The rectangle the chart should show for the current shape.
        /// </summary>
        public DataRect SuggestedVisible
        {
            get { return _suggestedVisible; }
            set
            {
                _suggestedVisible = value;
                RaiseChanged();
            }
        }

        public Plotter Plotter { get; private set; }

        public override DataRect Apply(DataRect oldVisible, DataRect newVisible, Viewport2D viewport)
        {
            var visible = newVisible.Equals(oldVisible) && HasArea(_suggestedVisible) ? _suggestedVisible : newVisible;

            var output = viewport.Output;
            if (!_fixedRatio || output.Width <= 0 || output.Height <= 0 || !HasArea(visible))
            {
                return visible;
            }

            // The larger of the two data-per-pixel scales is used on both axes.
            var scale = Math.Max(visible.Width / output.Width, visible.Height / output.Height);
            var width = scale * output.Width;
            var height = scale * output.Height;
            return new DataRect(visible.XMin - (width - visible.Width) / 2, visible.YMin - (height - visible.Height) / 2, width, height);
        }

        private static bool HasArea(DataRect rect)
        {
            return rect.Width > 0 && rect.Height > 0 && !double.IsInfinity(rect.Width) && !double.IsInfinity(rect.Height) &&
                   !double.IsNaN(rect.XMin) && !double.IsNaN(rect.YMin) && !double.IsInfinity(rect.XMin) && !double.IsInfinity(rect.YMin);
        }

        public void OnPlotterAttached(Plotter plotter)
        {
            Plotter = plotter;
            ((Plotter2D)plotter).Viewport.Restrictions.Add(this);
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            ((Plotter2D)plotter).Viewport.Restrictions.Remove(this);
            Plotter = null;
        }
    }
}
