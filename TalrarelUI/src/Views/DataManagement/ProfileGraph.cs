/*
 * Renders the profile chart into a bitmap on each frame request. The data, the display field and
 * the element visibility list all come from the shared DataManagementViewModel. A blank image is
 * returned for a degenerate output size, missing data or field, or an OverflowException. Otherwise
 * each visible element's series is drawn with its own pen. Element index 4 is drawn as dots or
 * polylines broken at NaN gaps, and every other element as one segment per new point, dotted past
 * the cell end. Finally the region beyond the usable depth is shaded. Pens are disposed in a
 * finally block, and the bitmap by its using block.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Units;
    using Talrarel.Globals;
    using Talrarel.UI.Utilities.D3;

    using Color = System.Drawing.Color;
    using ColorHelper = Microsoft.Research.DynamicDataDisplay.ColorHelper;
    using DashStyle = System.Drawing.Drawing2D.DashStyle;
    using Pen = System.Drawing.Pen;

    public sealed class ProfileGraph : CustomGraphBase
    {
        private readonly DataManagementViewModel _viewModel;

        public ProfileGraph(DataManagementViewModel viewModel)
        {
            _viewModel = viewModel;

            // The content bounds span one year of OLE Automation dates starting at
            // GlobalConstants.UswMinDate on X, and 0 to 1 on Y.
            SetValue(Microsoft.Research.DynamicDataDisplay.Viewport2D.ContentBoundsProperty, new Microsoft.Research.DynamicDataDisplay.DataRect(GlobalConstants.UswMinDate.ToOADate(), 0, GlobalConstants.UswMinDate.AddYears(1).ToOADate(), 1));
        }
        
        protected override BitmapSource RenderFrame(Microsoft.Research.DynamicDataDisplay.DataRect dataRect, Rect outputRect)
        {
            // A width or height of 1 pixel or less yields a blank image before any model is read.
            if (outputRect.Width <= 1 || outputRect.Height <= 1)
            {
                return NewBlankImage();
            }

            var profileDataModel = _viewModel.ProfileDataModel;
            if (profileDataModel == null)
            {
                return NewBlankImage();
            }

            var profileField = _viewModel.ProfileField;
            if (profileField == null)
            {
                return NewBlankImage();
            }

            var profileDisplayUnit = profileField.Unit;
            var profileElementsVisibility = _viewModel.ProfileElementsVisibility;
            // The vertical axis label is refreshed on every render, before any drawing.
            _viewModel.UpdateProfileChartVerticalLabel();

            var isLowCut = false;
            // Low-cut mode applies to open trapezoidal channels surveyed Left with the instrument
            // Down or Right with it Up, and to every stage/area equation channel. In that mode
            // depth is plotted downward from the origin rather than added to it.
            if (((((profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater) && (profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking)) || ((profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater) && (profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking))) && (profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.TrapezoidOpen)) || (profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.Equation))
            {
                isLowCut = true;
            }
            
            try
            {
                // Sizes are rounded up to whole pixels, so a 10.2-pixel-wide output gets an
                // 11-pixel bitmap.
                using (var bmp = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
                {
                    // Both pen sets use the same colours and 1.7 width: solid for normal segments,
                    // dotted for segments that end past the cell end.
                    var pens = PresentationConstants.ChartElementColors.Select(c => new Pen(Color.FromArgb(ColorHelper.ToArgb(c)), 1.7f) { LineJoin = LineJoin.Round, DashStyle = DashStyle.Solid }).ToArray();
                    var pensLowCut = PresentationConstants.ChartElementColors.Select(c => new Pen(Color.FromArgb(ColorHelper.ToArgb(c)), 1.7f) { LineJoin = LineJoin.Round, DashStyle = DashStyle.Dot }).ToArray();

                    try
                    {
                        //Render the data
                        var points = new System.Collections.ObjectModel.Collection<PointF>();
                        // The instrument position Y, converted to the display length unit, is the
                        // vertical origin that cell depths are offset from. NaN is replaced by 0
                        // so every plotted y stays finite.
                        var origin = PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y);

                        if (double.IsNaN(origin))
                        {
                            origin = 0;
                        }

                        // The loop stops at the shorter of the visibility list and the data array,
                        // so an element missing from either is not drawn.
                        for (int dataModelIndex = 0; (dataModelIndex < profileElementsVisibility.Count) && (dataModelIndex < profileDataModel.Data.Length); dataModelIndex++)
                        {
                            var visibilityModel = profileElementsVisibility[dataModelIndex];
                            if (visibilityModel.IsVisible)
                            {
                                var pointList = profileDataModel.Data[dataModelIndex];
                                if (pointList != null)
                                {
                                    var y = origin;
                                    double x = 0;

                                    for (int i = 0; i < pointList.Length; i++)
                                    {
                                        if (isLowCut)
                                        {
                                            // In low-cut mode depth counts down from the origin:
                                            // an origin of 1.0 and a cell depth of 0.3 give y =
                                            // 0.7. In the other branch the same values give 1.3.
                                            y = origin - (PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointList[i].Y));
                                        }
                                        else
                                        {
                                            y = PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointList[i].Y) + origin;
                                        }

                                        x = profileDisplayUnit.ConvertFromBaseUnitOrNoUnit(pointList[i].X);

                                        // [Bug 236] We have decided to try and display bottom track still as a "white box",
                                        // but with an expanded range and with "minimum validity" criteria.  Because the "cell"
                                        // data format is identical to the "Water Velocity Profile" format, we will simply special
                                        // case the drawing for "Bottom Track" to a single dot instead of a line (as we only really
                                        // want to communicate where the bottom is to the operator, not an extended profile.
                                        if (dataModelIndex == 4)
                                        {
                                            // For this element, points build up until a NaN value
                                            // or the last point ends a run. The run is then drawn
                                            // as a 4-pixel dot centred on its point when it holds
                                            // one point, or as a polyline when it holds more, and
                                            // the list is cleared. A NaN point is never added, so
                                            // a gap splits the series into separate runs.
                                            bool hasFinishedDrawing = i == (pointList.Length - 1);

                                            if (!double.IsNaN(x))
                                            {
                                                points.Add(DataToPixelCoordinates(x, y, dataRect, outputRect));
                                            }
                                            else
                                            {
                                                // We have "gaps" in our data.  Make sure to finish up any
                                                // half-line and continue onto the next line
                                                hasFinishedDrawing = true;
                                            }

                                            if (hasFinishedDrawing)
                                            {
                                                // Bottom Track should just be the first point in the list,
                                                // or else some outlier
                                                if (points.Count == 1)
                                                {
                                                    bmp.Graphics.FillEllipse(pens[dataModelIndex % pens.Length].Brush, points[0].X - 2, points[0].Y - 2, 4, 4);
                                                }
                                                else if (points.Count > 1)
                                                {
                                                    bmp.CheckCoordinatesAndDrawPolyline(pens[dataModelIndex % pens.Length], points.ToArray());
                                                }

                                                points.Clear();
                                            }

                                            // Skips the segment-by-segment drawing used for the
                                            // other elements.
                                            continue;
                                        }

                                        // GoodCells must have an entry for every drawn element
                                        // index.
                                        ushort goodDepthCells = profileDataModel.GoodCells[dataModelIndex];
                                        // True only for the UpLooking and DownLooking
                                        // orientations. It gates the dotted-pen choice below.
                                        bool isSwappedOrientation = 
                                            profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking ||
                                            profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking;

                                        bool hasDrawnLastPointNormally = (i == (goodDepthCells - 1));

                                        bool willNextPointBeOutOfBounds;
                                        if (isLowCut)
                                        {
                                            // The limit is the cell end from the origin, in the
                                            // same direction as y. Not in low cut, with an origin
                                            // of 0.5 and a cell end of 2.0, a point at y = 2.7
                                            // passes the 2.5 limit and counts as out of bounds.
                                            willNextPointBeOutOfBounds = y < (origin - (PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.CellEnd)));
                                        }
                                        else
                                        {
                                            willNextPointBeOutOfBounds = y > (PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.CellEnd) + origin);
                                        }
                                        
                                        // A point past the limit, in an Up or Down orientation and
                                        // with a numeric value, is still added, but the segment
                                        // ending at it uses the dotted pen. Every other point,
                                        // including a NaN one, takes the solid branch.
                                        if ((willNextPointBeOutOfBounds) && (isSwappedOrientation) && (!double.IsNaN(x)))
                                        {
                                            points.Add(DataToPixelCoordinates(x, y, dataRect, outputRect));
                                            hasDrawnLastPointNormally = false;
                                        }
                                        else
                                        {
                                            points.Add(DataToPixelCoordinates(x, y, dataRect, outputRect));
                                            hasDrawnLastPointNormally = true;
                                        }

                                        // The first point of a series gets a dot. After that, each
                                        // new point draws only the segment from the previous
                                        // point, so the pen can change per segment. For example,
                                        // if only the fourth point is past the limit, segments 1–2
                                        // and 2–3 are solid and 3–4 is dotted.
                                        if (points.Count == 1)
                                        {
                                            bmp.Graphics.FillEllipse(pens[dataModelIndex % pens.Length].Brush, points[0].X - 2, points[0].Y - 2, 4, 4);
                                        }
                                        else if (points.Count > 1)
                                        {
                                            // The 'points' collection has to be truncated, in the
                                            // case where the line for elements becomes
                                            // invalid & out of bounds
                                            var linesCollection = new System.Collections.ObjectModel.Collection<PointF>();
                                            linesCollection.Add(points[points.Count - 2]);
                                            linesCollection.Add(points[points.Count - 1]);

                                            if (hasDrawnLastPointNormally)
                                            {
                                                bmp.CheckCoordinatesAndDrawPolyline(pens[dataModelIndex % pens.Length], linesCollection.ToArray());
                                            }
                                            else
                                            {
                                                bmp.CheckCoordinatesAndDrawPolyline(pensLowCut[dataModelIndex % pensLowCut.Length], linesCollection.ToArray());
                                            }
                                        }
                                    }//end for

                                    // Cleared between elements so one series never joins onto the
                                    // next.
                                    points.Clear();
                                }
                            }
                        }//end for

                        // In low-cut mode everything below the cell end from the origin is shaded
                        // with translucent black. Otherwise, when Depth is known, the band from
                        // the top edge down to the depth line is shaded.
                        if (isLowCut)
                        {
                            var lowCutY = DataToPixelY(origin - PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.CellEnd), dataRect, outputRect);
                            // No shading when the boundary lies at or above the top edge.
                            if (lowCutY > outputRect.Top)
                            {
                                using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(100, 0, 0, 0)))
                                {
                                    bmp.Graphics.FillRectangle(brush, (float)outputRect.Left, (float)lowCutY, (float)outputRect.Width, (float)(outputRect.Bottom - lowCutY));
                                }
                            }
                        }
                        else if (!double.IsNaN(profileDataModel.Depth))
                        {
                            double depthY = DataToPixelY(PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.Depth), dataRect, outputRect);

                            if ((profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking) ||
                                (profileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking))
                            {
                                // For Up and Down orientations the shaded edge is the cell end
                                // from the origin instead of the measured depth.
                                depthY = DataToPixelY(PresentationConstants.LengthUnit.ConvertFromBaseUnit(profileDataModel.CellEnd) + origin, dataRect, outputRect);
                            }

                            if (depthY > outputRect.Top)
                            {
                                using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(100, 0, 0, 0)))
                                {
                                    // The rectangle's height is depthY itself, measured from the
                                    // top of the output.
                                    bmp.Graphics.FillRectangle(brush, (float)outputRect.Left, (float)outputRect.Top, (float)outputRect.Width, (float)depthY);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if drawing throws, so every pen of both sets is released.
                        foreach (var pen in pens)
                        {
                            pen.Dispose();
                        }

                        foreach (var pen in pensLowCut)
                        {
                            pen.Dispose();
                        }
                    }

                    // The bitmap is converted before the using block disposes the renderer.
                    return bmp.ToBitmapSource();
                }
            }
            catch (OverflowException)
            {
                // An OverflowException from any drawing step gives a blank frame instead of
                // propagating to the chart.
                return NewBlankImage();
            }
        }
    }
}
