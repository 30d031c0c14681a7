/*
 * Draws the real-time velocity profile as two lines on a DynamicDataDisplay chart, one for X
 * velocity and one for Y velocity, each plotted against cell number. The constructor reads the
 * model's cell arrays once to set the chart's content bounds. RenderFrame reads the current arrays
 * again on each redraw and turns them into a bitmap. Any failure while drawing gives a blank image
 * instead of an exception. The model builds a new instance after every real-time update, so the
 * bounds follow the latest data.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Talrarel.Globals;
using Talrarel.UI.Utilities.D3;

namespace Talrarel.UI.Dialogs.RealTimeDisplay
{
    /// <summary>
    /// Plots the real time data graphs
    /// </summary>
    public sealed class RealTimeDisplayDialogGraph : CustomGraphBase
    {
        private readonly RealTimeDisplayDialogModel _viewModel;

        /// <summary>
        /// Defines everything
        /// </summary>
        /// <param name="dataModel">Our data model for the real time display</param>
        public RealTimeDisplayDialogGraph(RealTimeDisplayDialogModel dataModel)
        {
            _viewModel = dataModel;

            // These defaults set the bounds when there is no cell data yet: 10 cells tall and a
            // converted width of 1.6 on each side of zero.
            int cells = 10;
            double xLimits = PresentationConstants.LengthUnit.ConvertFromBaseUnit(3.2);
            double rxLimits = PresentationConstants.LengthUnit.ConvertFromBaseUnit(-1.6);
            if (_viewModel.VelocityCellNumber != null && _viewModel.VelocityCellX != null && _viewModel.VelocityCellNumber.Length > 0 && _viewModel.VelocityCellX.Length > 0)
            {
                cells = _viewModel.VelocityCellNumber.Length;
                // The half-width is 1.5 times the largest absolute X value, in base units.
                // Example: X values from -0.2 to 0.4 give 1.5 * 0.4 = 0.6, so rxLimits becomes the
                // converted value of -0.6.
                xLimits = 1.5 * Math.Max(Math.Abs(_viewModel.VelocityCellX.Max()), Math.Abs(_viewModel.VelocityCellX.Min()));
                // Only values above 0.1 move the left edge. Smaller spreads keep the default
                // rxLimits.
                if (xLimits > 0.1)
                    rxLimits = PresentationConstants.LengthUnit.ConvertFromBaseUnit( -xLimits);
                else
                    xLimits = 0.1; // minimum
            }

            // The rectangle is symmetric about zero: x runs from rxLimits for twice its size, and
            // y runs from 0 to the cell count.
            SetValue(Viewport2D.ContentBoundsProperty, new DataRect(rxLimits, 0.0, Math.Abs(rxLimits) * 2.0, cells));
        }

        /// <summary>
        /// Renders an image from data.  Data in a DynamicDataDisplay DataRect.  Output in a WPF Rectangle.
        /// </summary>
        protected override BitmapSource RenderFrame(DataRect dataRect, Rect outputRect)
        {
            // A target of 1 pixel or less in either direction is not drawn.
            if (outputRect.Width <= 1.0 || outputRect.Height <= 1.0)
                return NewBlankImage();

            var model = _viewModel;
            if (model == null)
                return NewBlankImage();

            // Only call these once.
            var velocityX = model.VelocityCellX;
            // All three arrays are read into locals once. The model replaces these arrays on each
            // real-time update, so using locals keeps one redraw from mixing two updates.
            var velocityY = model.VelocityCellY;
            var velocityCell = model.VelocityCellNumber;

            try
            {
                // The size is rounded up, so a 300.4-pixel-wide target gives a 301-pixel bitmap.
                // The renderer is disposed when this block ends.
                using (BitmapRenderer br = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
                {
                    // One 1.7-pixel solid pen with round joins is made for each chart colour.
                    var pens = PresentationConstants.ChartElementColors.Select(c =>
                                                                               new Pen(
                                                                                   System.Drawing.Color.FromArgb(
                                                                                       ColorHelper.ToArgb(c)), 1.7f)
                    {
                        LineJoin = LineJoin.Round,
                        DashStyle = DashStyle.Solid,
                    }).ToArray();

                    // Draw the track that only contains valid data.
                    Collection<PointF> screenPoints = new Collection<PointF>();
                    // The cell-number array sets the loop length. If the X array is shorter or
                    // missing, the exception is caught below and a blank image is returned.
                    for (var i = 0; i < velocityCell.Length; i++)
                    {
                        var velocityXConverted = PresentationConstants.LengthUnit.ConvertFromBaseUnit(velocityX[i]);
                        // Cells numbered 0 or below are skipped. Each point is (converted
                        // velocity, cell number) mapped to pixels.
                        if (velocityCell[i] > 0)
                            screenPoints.Add(DataToPixelCoordinates(velocityXConverted, velocityCell[i], dataRect, outputRect));
                    }
                    // The modulo keeps the index in range when there are fewer colours than lines.
                    br.CheckCoordinatesAndDrawPolyline(pens[0 % pens.Length], screenPoints.ToArray());

                    // The point list is reused for the Y line, so it must be emptied first.
                    screenPoints.Clear();
                    for (var i = 0; i < velocityCell.Length; i++)
                    {
                        var velocityYConverted = PresentationConstants.LengthUnit.ConvertFromBaseUnit(velocityY[i]);
                        if (velocityCell[i] > 0)
                            screenPoints.Add(DataToPixelCoordinates(velocityYConverted, velocityCell[i], dataRect, outputRect));
                    }
                    // The Y line uses the second colour, or wraps back to the first colour if only
                    // one exists.
                    br.CheckCoordinatesAndDrawPolyline(pens[1 % pens.Length], screenPoints.ToArray());
                    
                    return br.ToBitmapSource();
                }
            }
            catch
            {
                // Any drawing error, including null arrays, gives a blank frame.
                return NewBlankImage();
            }
        }
    }
}
