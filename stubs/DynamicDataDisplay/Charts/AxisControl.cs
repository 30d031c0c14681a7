// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the drawing of an axis' line,
// ticks and labels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// Draws an axis: a line along the plot area's edge, a tick at each value the
    /// <see cref="TicksProvider"/> gives for the visible range, and the label of each tick.
    /// </summary>
    public class AxisControl<T> : ContentControl
    {
        private const double TickLength = 5;
        private const double LabelGap = 2;
        private const double HorizontalTickSpacing = 80;
        private const double VerticalTickSpacing = 40;

        private readonly AxisBase<T> _axis;
        private ITicksProvider<T> _ticksProvider;

        internal AxisControl(AxisBase<T> axis)
        {
            _axis = axis;
            Focusable = false;
        }

        public ITicksProvider<T> TicksProvider
        {
            get { return _ticksProvider; }
            set
            {
                _ticksProvider = value;
                Redraw();
            }
        }

        internal void Redraw()
        {
            InvalidateMeasure();
            InvalidateVisual();
            var chartPlotter = _axis.Plotter2D as ChartPlotter;
            if (chartPlotter != null)
                chartPlotter.AxisGrid.InvalidateVisual();
        }

        /// <summary>
        /// The ticks for the current viewport: their position along the plot area's edge (from its
        /// left or top) and their label.
        /// </summary>
        internal List<KeyValuePair<double, string>> GetTicks()
        {
            var ticks = new List<KeyValuePair<double, string>>();
            var plotter = _axis.Plotter2D;
            if (plotter == null || _ticksProvider == null || _axis.ConvertFromDouble == null || _axis.ConvertToDouble == null)
                return ticks;

            var visible = plotter.Viewport.Visible;
            var output = plotter.Viewport.Output;
            var horizontal = _axis.IsHorizontal;
            var dataMin = horizontal ? visible.XMin : visible.YMin;
            var dataMax = horizontal ? visible.XMax : visible.YMax;
            var length = horizontal ? output.Width : output.Height;
            if (!(length > 0) || !(dataMax > dataMin))
                return ticks;

            var min = _axis.ConvertFromDouble(dataMin);
            var max = _axis.ConvertFromDouble(dataMax);
            if (Comparer<T>.Default.Compare(min, max) > 0)
            {
                var swap = min;
                min = max;
                max = swap;
            }

            var ticksCount = Math.Max(2, (int)(length / (horizontal ? HorizontalTickSpacing : VerticalTickSpacing)));
            var values = _ticksProvider.GetTicks(min, max, ticksCount) ?? new T[0];
            foreach (var value in values)
            {
                var fraction = (_axis.ConvertToDouble(value) - dataMin) / (dataMax - dataMin);
                var position = horizontal ? fraction * length : (1 - fraction) * length;
                if (double.IsNaN(position) || position < -0.5 || position > length + 0.5)
                    continue;
                var label = _axis.LabelProvider != null ? _axis.LabelProvider.GetLabelText(new LabelTickInfo<T> { Tick = value }) : string.Empty;
                ticks.Add(new KeyValuePair<double, string>(position, label ?? string.Empty));
            }
            return ticks;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var size = base.MeasureOverride(constraint);
            var labelsExtent = 0.0;
            foreach (var tick in GetTicks())
            {
                var text = CreateText(tick.Value);
                labelsExtent = Math.Max(labelsExtent, _axis.IsHorizontal ? text.Height : text.Width);
            }
            var extent = TickLength + LabelGap + labelsExtent;
            return _axis.IsHorizontal
                ? new Size(size.Width, Math.Max(size.Height, extent))
                : new Size(Math.Max(size.Width, extent), size.Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var pen = new Pen(Foreground ?? Brushes.Black, 1);
            var width = ActualWidth;
            var height = ActualHeight;
            var placement = _axis.Placement;

            // The line runs along the side that touches the plot area.
            if (placement == AxisPlacement.Bottom)
                drawingContext.DrawLine(pen, new Point(0, 0.5), new Point(width, 0.5));
            else if (placement == AxisPlacement.Left)
                drawingContext.DrawLine(pen, new Point(width - 0.5, 0), new Point(width - 0.5, height));
            else
                drawingContext.DrawLine(pen, new Point(0.5, 0), new Point(0.5, height));

            foreach (var tick in GetTicks())
            {
                var text = CreateText(tick.Value);
                var position = tick.Key;
                switch (placement)
                {
                    case AxisPlacement.Bottom:
                        drawingContext.DrawLine(pen, new Point(position, 0), new Point(position, TickLength));
                        drawingContext.DrawText(text, new Point(position - text.Width / 2, TickLength + LabelGap));
                        break;
                    case AxisPlacement.Left:
                        drawingContext.DrawLine(pen, new Point(width - TickLength, position), new Point(width, position));
                        drawingContext.DrawText(text, new Point(width - TickLength - LabelGap - text.Width, position - text.Height / 2));
                        break;
                    default:
                        drawingContext.DrawLine(pen, new Point(0, position), new Point(TickLength, position));
                        drawingContext.DrawText(text, new Point(TickLength + LabelGap, position - text.Height / 2));
                        break;
                }
            }
        }

        private FormattedText CreateText(string label)
        {
            return new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                     new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
                                     Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
