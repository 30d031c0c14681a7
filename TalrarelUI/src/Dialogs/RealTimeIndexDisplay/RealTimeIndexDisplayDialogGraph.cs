/*
 * Draws the side-looking velocity profile as a bitmap for the real-time chart, as two polylines:
 * one from the VelocityCellX values and one from the VelocityCellY values. Each value is plotted
 * against the depth of its cell's centre. The constructor fixes the chart's content bounds once,
 * from the device's cell layout and the largest absolute cell value, and falls back to a default
 * box when cells or data are missing. RenderFrame reads the current view-model arrays on each
 * frame and maps data to pixels through the base class. It returns a blank image for tiny outputs
 * and for any exception raised while drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Research.DynamicDataDisplay;
using Talrarel.Globals;
using Talrarel.UI.Utilities.D3;
using Math = System.Math;

namespace Talrarel.UI.Dialogs.RealTimeIndexDisplay
{
    public sealed class RealTimeIndexDisplayDialogGraph : CustomGraphBase
    {
        /// <summary>
        /// Source of the cell arrays, the selected chart parameter and the device channel
        /// configuration.
        /// </summary>
        private readonly RealTimeIndexDisplayDialogModel _viewModel;

        public RealTimeIndexDisplayDialogGraph(RealTimeIndexDisplayDialogModel dataModel)
        {
            _viewModel = dataModel;
            // Without cells or cell arrays, the bounds become a default box: x from -1 with width
            // 2 and height 5, in length units.
            if (_viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells <= 0 || _viewModel.VelocityCellX == null || _viewModel.VelocityCellY == null)
            {
                SetValue(Viewport2D.ContentBoundsProperty, new DataRect(PresentationConstants.LengthUnit.ConvertFromBaseUnit(- 1.0), 0.0, PresentationConstants.LengthUnit.ConvertFromBaseUnit(2.0), PresentationConstants.LengthUnit.ConvertFromBaseUnit(5.0)));
            }
            else
            {
                // Default X extent, kept when the catch below runs (for example, Min or Max on an
                // empty array throws).
                var max = 1.5;
                try
                {
                    // The largest absolute value across both arrays, rounded to one decimal: with
                    // minima -0.83 and -0.2 and maxima 0.47 and 0.91, the result is 0.91, times 10
                    // gives 9.1, which rounds to 9, giving 0.9.
                    max = Math.Round(Math.Max(
                                         Math.Max(Math.Abs(_viewModel.VelocityCellX.Min()),
                                                  Math.Abs(_viewModel.VelocityCellY.Min())),
                                         Math.Max(Math.Abs(_viewModel.VelocityCellX.Max()),
                                                  Math.Abs(_viewModel.VelocityCellY.Max())))*10)/10;
                }
                catch
                {
                    max = 1.5;
                }
                                     
                // One cell more than the device reports is allowed for, leaving headroom above the
                // last cell centre.
                var numCells = _viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells+1;
                var blank = PresentationConstants.LengthUnit.ConvertFromBaseUnit(_viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance);
                var size = PresentationConstants.LengthUnit.ConvertFromBaseUnit(_viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize);

                // Top of the Y range; with blank 0.5, size 0.25 and 10 cells, this is 0.5 +
                // 0.25*11 = 3.25.
                var yMax = blank+size*numCells;

                // Index 2 is amplitude counts: the X range runs from 0 to 1.25*max instead of
                // being symmetric.
                if (_viewModel.SelectedChartParameterIndex == 2)
                {

                    SetValue(Viewport2D.ContentBoundsProperty,
                             new DataRect(PresentationConstants.VelocityUnit.ConvertFromBaseUnit(0.0), 0.0,
                                          PresentationConstants.VelocityUnit.ConvertFromBaseUnit(1.25*max),
                                          yMax));
                }
                else
                {

                    // Velocity views are centred on zero, from -max with width 2*max.
                    SetValue(Viewport2D.ContentBoundsProperty,
                             new DataRect(PresentationConstants.VelocityUnit.ConvertFromBaseUnit(-max), 0.0,
                                          PresentationConstants.VelocityUnit.ConvertFromBaseUnit(2.0*max),
                                          yMax));
                }
                    }
                }

                protected override BitmapSource RenderFrame(DataRect dataRect, Rect outputRect)
                {
                    // An output of one pixel or less in either direction gets a blank image
                    // without any drawing.
                    if (outputRect.Width <= 1.0 || outputRect.Height <= 1.0)
                        return NewBlankImage();
                    var deviceStatus = _viewModel;
                    if (deviceStatus == null)
                        return NewBlankImage();
            
                    var xArray = deviceStatus.VelocityCellX;
                    var yArray = deviceStatus.VelocityCellY;
                    // Number of points drawn per line; each array must hold at least this many
                    // values, or indexing throws and the catch returns a blank image.
                    var sideLooking = _viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells;

                    var blank = PresentationConstants.LengthUnit.ConvertFromBaseUnit(_viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance);
                    var size = PresentationConstants.LengthUnit.ConvertFromBaseUnit(_viewModel.MainWindow.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize);

                    try
                    {
                        using (var bitmap = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
                        {
                            var colorPens = PresentationConstants.ChartElementColors.Select(c => new Pen(System.Drawing.Color.FromArgb(c.ToArgb()), 1.7f) { LineJoin = LineJoin.Round, DashStyle = DashStyle.Solid }).ToArray();

                            var xCellPoints = new System.Collections.ObjectModel.Collection<PointF>();
                            // Each polyline starts at the data origin (0, 0) before the first cell
                            // point.
                            xCellPoints.Add(DataToPixelCoordinates(0, 0, dataRect, outputRect));

                            for (var i = 0; i < sideLooking; i++)
                            {
                                var dataX = xArray[i];
                                
                                // Depth of the centre of cell i; with blank 0.5 and size 0.25,
                                // cell 2 sits at 0.5 + 0.5 + 0.125 = 1.125.
                                var point = DataToPixelCoordinates(dataX, blank + (i * size) + (size / 2), dataRect, outputRect);
                                xCellPoints.Add(point);
                            }
                            // The X line uses the first chart colour; the modulo wraps the pen
                            // index when the colour list is short.
                            bitmap.CheckCoordinatesAndDrawPolyline(colorPens[0 % colorPens.Length], xCellPoints.ToArray());

                            // The point list is reused for the Y line, so it is cleared and the
                            // origin is added again.
                            xCellPoints.Clear();
                            xCellPoints.Add(DataToPixelCoordinates(0, 0, dataRect, outputRect));
                            for (var i = 0; i < sideLooking; i++)
                            {
                                var dataY = yArray[i];
                                var point = DataToPixelCoordinates(dataY, blank + (i * size) + (size / 2), dataRect, outputRect);
                                xCellPoints.Add(point);
                            }
                            // The Y line uses the second chart colour.
                            bitmap.CheckCoordinatesAndDrawPolyline(colorPens[1 % colorPens.Length], xCellPoints.ToArray());

                            return bitmap.ToBitmapSource();
                        }
                    }
                    catch
                    {
                        // Any failure while drawing yields a blank frame rather than passing the
                        // exception to the chart.
                        return NewBlankImage();
                    }
                }
                
    }
}
