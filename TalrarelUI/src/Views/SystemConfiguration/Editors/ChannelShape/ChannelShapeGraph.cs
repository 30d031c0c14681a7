/*
 * Draws a channel cross-section as a bitmap for a DynamicDataDisplay plot. The data context
 * supplies a device configuration, either alone or wrapped with editor selections, and each
 * RenderFrame call turns it into GDI+ drawing on an offscreen bitmap: the channel walls, the
 * instrument icon, side-looking cells and beams. Before drawing, RenderFrame decides whether
 * horizontal coordinates are mirrored and whether side-looking offsets are negated. For non-custom
 * shapes it also writes the orientation and survey origin back into the configuration. Every data
 * point goes through DataToPixelCoordinatesWithUnitConversion, and shapes are gathered in one
 * alternate-fill GraphicsPath so an enclosed outline leaves a hole in the surrounding rectangle.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Research.DynamicDataDisplay;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals.Structures;
using Talrarel.Globals;
using Talrarel.UI.Utilities.D3;


namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    /// <summary>
    /// Plot layer whose frame is rebuilt from the current data context. The two fields below are
    /// replaced together whenever the data context changes, and RenderFrame reads them on every
    /// frame.
    /// </summary>
    public sealed class ChannelShapeGraph : CustomGraphBase
    {
        /// <summary>
        /// True only when the data context was a ClonedDataForDrawing. It controls the crosshair
        /// through the instrument and the custom-point and selection markers.
        /// </summary>
        bool _isDisplayedInEditor;
        /// <summary>
        /// Holds the configuration to draw plus the editor's selected positions and selected
        /// equation. It stays null until the first data context change, so any frame requested
        /// before then comes back blank.
        /// </summary>
        ClonedDataForDrawing _clonedDataForDrawing;        

        public ChannelShapeGraph()
        {
            // Sets the starting visible data range. DataRect takes minimum x, minimum y, width and
            // height, so this spans -5 to 15 on both axes.
            SetValue(Viewport2D.ContentBoundsProperty, new DataRect(-5, -5, 20, 20));

            // Each new data context replaces the drawing data and then asks for a redraw through
            // ScheduleRefreshGraph instead of rendering here.
            DataContextChanged += (sender, e) =>
                {
                    var configDev = e.NewValue as ClonedDataForDrawing;
                    if (configDev != null)
                    {
                        _clonedDataForDrawing = configDev;
                        _isDisplayedInEditor = true;
                    }
                    else
                    {
                        // Any other value is cast to DeviceConfiguration. A null context yields a
                        // wrapper with a null configuration, which RenderFrame turns into a blank
                        // image, while a value of another type throws InvalidCastException here.
                        // The empty list and null selection mean nothing is marked as selected.
                        _isDisplayedInEditor = false;
                        _clonedDataForDrawing = new ClonedDataForDrawing((DeviceConfiguration)e.NewValue, new List<PositionYzz2>(), null);
                    }
                    ScheduleRefreshGraph();
                };
        }


        /// <summary>
        /// Builds one frame that shows the data range dataRect inside the pixel area outputRect. It
        /// returns a blank image for a degenerate area or missing data. Otherwise the channel-type
        /// switch adds the shape to wallPath, and every switch case reaches the shared default
        /// branch through goto default.
        /// </summary>
        protected override System.Windows.Media.Imaging.BitmapSource RenderFrame(DataRect dataRect, System.Windows.Rect outputRect)
        {
            // Widths or heights of one pixel or less, such as 0.5 or 1, give a blank frame. A
            // width of 1.2 passes and is rounded up to a 2-pixel bitmap below.
            if (outputRect.Width <= 1 || outputRect.Height <= 1)
                return NewBlankImage();

            // The field is read once into a local, so the null checks here and most reads below
            // see the same reference even if the data context is replaced meanwhile.
            var clonedDataForDrawing = _clonedDataForDrawing;
            if (clonedDataForDrawing == null)
                return NewBlankImage();

            var deviceConfig = clonedDataForDrawing.DeviceConfiguration;
            if (deviceConfig == null)
                return NewBlankImage();

            //Instrument and custom shapes are drawn mirrored when the survey origin is CM
            bool invertX = (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.Irregular || deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe) &&
                (deviceConfig.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater);

            // This flag is set only for side-looking orientations whose survey origin is not the
            // edge named for that orientation, and only for Irregular and IrregularPipe shapes.
            // When set, it negates the horizontal distances of the side-looking band, the cells
            // and the side-looking beams.
            bool isSL3000RelatedOption = false;

            // For side-looking left, an origin at the right edge mirrors the drawing without
            // negation, and any other origin leaves it unmirrored with negated offsets. The value
            // of invertX computed above is replaced here, so it only stands for other
            // orientations.
            if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
            {
                if (deviceConfig.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater)
                {
                    isSL3000RelatedOption = false;

                    invertX = true;
                }
                else
                {
                    isSL3000RelatedOption = true;

                    invertX = false;
                }

                // Shapes other than the two custom types override the choice above.
                // RightEdgeOfWater is stored into the configuration, so it persists past this
                // frame, and these shapes are always drawn mirrored for side-looking left.
                if ((deviceConfig.ChannelShapeConfiguration.ChannelType != ChannelType.Irregular) && (deviceConfig.ChannelShapeConfiguration.ChannelType != ChannelType.IrregularPipe))
                {
                    deviceConfig.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin.RightEdgeOfWater;

                    isSL3000RelatedOption = false;

                    invertX = true;
                }
            }

            // This mirrors the left-looking case. An origin at the left edge draws unmirrored, and
            // any other origin both mirrors and negates. Non-custom shapes are then forced to
            // LeftEdgeOfWater and drawn unmirrored.
            if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight)
            {
                if (deviceConfig.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater)
                {
                    isSL3000RelatedOption = false;

                    invertX = false;
                }
                else
                {
                    isSL3000RelatedOption = true;

                    invertX = true;
                }

                if ((deviceConfig.ChannelShapeConfiguration.ChannelType != ChannelType.Irregular) && (deviceConfig.ChannelShapeConfiguration.ChannelType != ChannelType.IrregularPipe))
                {
                    deviceConfig.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin.LeftEdgeOfWater;

                    isSL3000RelatedOption = false;

                    invertX = false;
                }
            }

            // This block runs after both orientation blocks and overrides them. Example: a
            // None-type configuration stored as side-looking left first gets RightEdgeOfWater
            // above, then is rewritten here to side-looking right with LeftEdgeOfWater, so the
            // next frame takes the right-looking branch from the start.
            if (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.None)
            {
                deviceConfig.ChannelShapeConfiguration.IqOrientation = IqOrientation.SideLookingRight;
                deviceConfig.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin.LeftEdgeOfWater;

                isSL3000RelatedOption = false;
                invertX = false;
            }

            // Only OverflowException is caught. It replaces the whole frame with a blank image;
            // any other exception leaves this method.
            try
            {
                // The bitmap is the output area rounded up, e.g. 300.4 by 200 pixels becomes 301
                // by 200. wallPath uses alternate fill: where a shape outline lies inside the
                // full-area rectangle added for closed shapes, the overlap is left unfilled, so
                // only the walls around the channel are painted.
                using (var output = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
                using (var wallPath = new GraphicsPath(FillMode.Alternate))
                {
                    // Equation channels plot each area equation as a curve and return from inside
                    // this branch. For them, no wall fill, instrument, cells, beams or editor
                    // markers are drawn.
                    if (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.Equation)
                    {
                        using (var pen = new Pen(Brushes.Red, 2.5f) { LineJoin = LineJoin.Round })
                        using (var pen2 = new Pen(Brushes.Blue, 3.5f) { LineJoin = LineJoin.Round })
                        {
                            // This list is reused across samples and equations. It is cleared each
                            // time a run is drawn, and the last sample of each equation always
                            // ends a run, so no points carry over into the next equation.
                            var linePoints = new List<System.Drawing.PointF>();

                            // Each equation is sampled over the same pixel columns and drawn as
                            // its own curve.
                            foreach (var equation in deviceConfig.ChannelShapeConfiguration.AreaEquations)
                            {
                                // The loop steps one pixel column at a time and runs one column
                                // past the right edge. Example: Left 0 and Right 100 sample x = 0
                                // to 101, and x = 101 is the last sample because 101 + 1 >= 102.
                                for (double x = outputRect.Left; x < outputRect.Right + 2; x++)
                                {
                                    // Here y holds a horizontal data value, not a vertical one:
                                    // the column is mapped into the data range and converted to
                                    // base units for the equation. Example: XMin 0, Width 10,
                                    // output X 0 and Width 200 give 2.5 display units for column
                                    // 50.
                                    var y = PresentationConstants.LengthUnit.ConvertToBaseUnit(dataRect.XMin + dataRect.Width * (x - outputRect.X) / outputRect.Width);
                                    // The area comes back in base units. It is converted to the
                                    // display area unit and then mapped to a pixel row, which can
                                    // be NaN or infinite and is then treated as a break.
                                    var area = equation.CalculateArea(y);
                                    var yy = DataToPixelY(PresentationConstants.AreaUnit.ConvertFromBaseUnit(area), dataRect, outputRect);

                                    // A NaN or infinite sample ends the current run, as does the
                                    // last sample of the equation. A run of one point is drawn as
                                    // a 2-pixel dot, a longer run as a polyline.
                                    // The selected equation is drawn thicker and in blue.
                                    var invalidSample = double.IsNaN(yy) || double.IsInfinity(yy);
                                    if (!invalidSample)
                                        linePoints.Add(new System.Drawing.PointF((float)x, (float)yy));
                                    if (invalidSample || x + 1 >= outputRect.Right + 2)
                                    {
                                        // The selected equation is recognised by
                                        // HasSamePropertiesAs rather than by reference comparison.
                                        var selected = clonedDataForDrawing.SelectedEquation != null && clonedDataForDrawing.SelectedEquation.HasSamePropertiesAs(equation);
                                        if (linePoints.Count == 1)
                                            output.Graphics.DrawEllipse((selected) ? pen2 : pen, linePoints[0].X - 1, linePoints[0].Y - 1, 2, 2);
                                        else if (linePoints.Count > 1)
                                            output.CheckCoordinatesAndDrawPolyline((selected) ? pen2 : pen, linePoints.ToArray());
                                        linePoints.Clear();
                                    }
                                }
                            }
                        }

                        return output.ToBitmapSource();
                    }

                    // Walls are filled with semi-transparent green, alpha 100 of 255, so the plot
                    // behind stays visible. They are outlined in dark gray; both are applied to
                    // wallPath in the default branch.
                    using (var innerBrush = new SolidBrush(System.Drawing.Color.FromArgb(100, 0, 255, 0)))
                    using (var outerPen = new Pen(Brushes.DarkGray, 2.5f) { LineJoin = LineJoin.Round })
                    {
                        // This is the output area as a float rectangle. It is the enclosing
                        // rectangle for closed shapes and gives the left, right and bottom edges
                        // that open shapes extend to.
                        var outputRect2 = new System.Drawing.RectangleF((float)outputRect.X, (float)outputRect.Y, (float)outputRect.Width, (float)outputRect.Height);

                        switch (deviceConfig.ChannelShapeConfiguration.ChannelType)
                        {
                            // The round pipe is an ellipse inside the full-area rectangle,
                            // spanning x from -d/2 to d/2 and y from 0 to d. Example: diameter 1.2
                            // gives a circle from -0.6 to 0.6 across and 0 to 1.2 high, with the
                            // fill covering everything outside it.
                            case ChannelType.RoundPipe:
                                {
                                    wallPath.AddRectangle(outputRect2);
                                    var bottomRight = DataToPixelCoordinatesWithUnitConversion(invertX, -((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeDiameter) / 2, 0, dataRect, outputRect);
                                    var topLeft = DataToPixelCoordinatesWithUnitConversion(invertX, ((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeDiameter) / 2, ((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeDiameter), dataRect, outputRect);

                                    wallPath.AddEllipse(bottomRight.X, bottomRight.Y, topLeft.X - bottomRight.X, topLeft.Y - bottomRight.Y);
                                    goto default;
                                }

                            // This is the round-pipe layout with separate sizes: x runs from
                            // -width/2 to width/2 and y from 0 to height.
                            case ChannelType.EllipsePipe:
                                {
                                    wallPath.AddRectangle(outputRect2);

                                    var bottomRight = DataToPixelCoordinatesWithUnitConversion(invertX, -((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeWidth) / 2,
                                        0, dataRect, outputRect);
                                    var topLeft = DataToPixelCoordinatesWithUnitConversion(invertX, ((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeWidth) / 2,
                                        ((double)deviceConfig.ChannelShapeConfiguration.ChannelPipeHeight), dataRect, outputRect);

                                    wallPath.AddEllipse(bottomRight.X, bottomRight.Y, topLeft.X - bottomRight.X, topLeft.Y - bottomRight.Y);
                                    goto default;
                                }

                            // The closed trapezoid is a hole in the full-area rectangle. By
                            // default it is centered on x = 0, with its bottom edge at 0 and its
                            // top edge at ChannelDepth.
                            case ChannelType.TrapezoidClosed:
                                {
                                    wallPath.AddRectangle(outputRect2);

                                    var bottomRight = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        -((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) / 2, 0, dataRect, outputRect);
                                    var bottomLeft = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                ((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) / 2, 0, dataRect, outputRect);

                                    var topRight = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        -((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth) / 2,
                                        deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                    var topLeft = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        ((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth) / 2,
                                        deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                    // For side-looking orientations the trapezoid is shifted so
                                    // its top edge starts at x = 0 instead of being centered.
                                    // Example: top 4 and bottom 2 give d1 = 1, so the bottom runs
                                    // from 1 to 3 and the top from 0 to 4, versus -1 to 1 and -2
                                    // to 2 when centered.
                                    if ((deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight) ||
                                        (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft))
                                    {
                                        double d1 = (((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth) -
                                            (double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) / 2;

                                        bottomRight = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        0 + d1, 0, dataRect, outputRect);
                                        bottomLeft = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                    (double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth + d1, 0, dataRect, outputRect);

                                        topRight = DataToPixelCoordinatesWithUnitConversion(invertX,
                                            0,
                                            deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                        topLeft = DataToPixelCoordinatesWithUnitConversion(invertX,
                                            (double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth,
                                            deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);

                                    }

                                    // The corners are joined along the bottom first and then back
                                    // along the top, so the four sides form one loop that does not
                                    // cross itself.
                                    wallPath.AddPolygon(new System.Drawing.PointF[] { bottomRight, bottomLeft, topLeft, topRight });

                                    goto default;
                                }

                            // The open trapezoid has no enclosing rectangle. Its polygon starts at
                            // the left output edge at the height of the top corners, runs to the
                            // first top corner, down the channel, up to the other top corner and
                            // on to the right edge, then closes along the bottom. The fill
                            // therefore covers the ground below and beside the channel.
                            case ChannelType.TrapezoidOpen:
                                {
                                    var bottomLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        -((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) / 2, 0, dataRect, outputRect);
                                    var bottomRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        ((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) / 2, 0, dataRect, outputRect);

                                    var topLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        -((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth) / 2,
                                        deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                    var topRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                        ((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth) / 2,
                                        deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);

                                    if ((deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight) ||
                                         (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft))
                                    {
                                        // These are the same shifted corners as the closed
                                        // trapezoid. Side-looking right never mirrors this shape,
                                        // so topLeft2 lies on the left in pixels and the outline
                                        // starts from it.
                                        if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight)
                                        {
                                            // yOffset is a horizontal shift, half the difference
                                            // of the top and bottom widths. Example: top 6 and
                                            // bottom 2 shift the bottom to run from 2 to 4.
                                            double deltaWidth = deviceConfig.ChannelShapeConfiguration.ChannelTopWidth - deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth;
                                            double yOffset = (double)(deltaWidth / 2);
                                            bottomLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                            0 + yOffset, 0, dataRect, outputRect);
                                            bottomRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                ((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) + yOffset, 0, dataRect, outputRect);

                                            topLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                0,
                                                deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                            topRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                ((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth),
                                                deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                            wallPath.AddPolygon(new System.Drawing.PointF[] { new System.Drawing.PointF(outputRect2.Left, topLeft2.Y), topLeft2, bottomLeft2, bottomRight2, topRight2, new System.Drawing.PointF(outputRect2.Right, topRight2.Y),
                                            new System.Drawing.PointF(outputRect2.Right, outputRect2.Bottom), new System.Drawing.PointF(outputRect2.Left,outputRect2.Bottom) });

                                        }
                                        else
                                        {
                                            // Side-looking left always mirrors this shape, so the
                                            // corners with larger x land on the left in pixels.
                                            // The outline therefore starts from topRight2 and
                                            // bottomRight2 and still runs from the left edge to
                                            // the right edge.
                                            double deltaWidth = deviceConfig.ChannelShapeConfiguration.ChannelTopWidth - deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth;
                                            double yOffset = (double)(deltaWidth / 2);
                                            bottomLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                0 + yOffset, 0, dataRect, outputRect);
                                            bottomRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                ((double)deviceConfig.ChannelShapeConfiguration.ChannelBottomWidth) + yOffset, 0, dataRect, outputRect);

                                            topLeft2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                0,
                                                deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                            topRight2 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                ((double)deviceConfig.ChannelShapeConfiguration.ChannelTopWidth),
                                                deviceConfig.ChannelShapeConfiguration.ChannelDepth, dataRect, outputRect);
                                            wallPath.AddPolygon(new System.Drawing.PointF[] { new System.Drawing.PointF(outputRect2.Left, topRight2.Y), topRight2, bottomRight2, bottomLeft2, topLeft2, new System.Drawing.PointF(outputRect2.Right, topLeft2.Y),
                                            new System.Drawing.PointF(outputRect2.Right, outputRect2.Bottom), new System.Drawing.PointF(outputRect2.Left,outputRect2.Bottom) });
                                        }
                                        goto default;
                                    }
                                    // Up- and down-looking orientations keep the centered corners
                                    // computed above.
                                    wallPath.AddPolygon(new System.Drawing.PointF[] { new System.Drawing.PointF(outputRect2.Left, topLeft2.Y), topLeft2, bottomLeft2, bottomRight2, topRight2, new System.Drawing.PointF(outputRect2.Right, topRight2.Y),
                                            new System.Drawing.PointF(outputRect2.Right, outputRect2.Bottom), new System.Drawing.PointF(outputRect2.Left,outputRect2.Bottom) });
                                    goto default;
                                }

                            // Custom open profile. Points with a NaN Y or Z are dropped first; if
                            // none remain, only the default branch runs, so no wall is filled.
                            case ChannelType.Irregular:
                                {

                                    var positions = deviceConfig.ChannelShapeConfiguration.ChannelCustomShape.Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.Z)).ToList();
                                    if (!positions.Any())
                                        goto default;


                                    // Because ^ binds more loosely than >, this reads invertX XOR
                                    // (first Y greater than last Y). The list is reversed so the
                                    // points run left to right in pixels. Example: unmirrored, Y
                                    // going from 10 down to 0 is reversed to start at 0; mirrored,
                                    // the same list is kept because the larger Y lands on the
                                    // left.
                                    if (invertX ^ positions.First().Y > positions.Last().Y)
                                        positions.Reverse();

                                    var first = positions.First();
                                    var last = positions.Last();

                                    var leftPoint = DataToPixelCoordinatesWithUnitConversion(invertX, first.Y, first.Z, dataRect, outputRect);
                                    var rightPoint = DataToPixelCoordinatesWithUnitConversion(invertX, last.Y, last.Z, dataRect, outputRect);

                                    // The profile is closed from the last point straight across to
                                    // the right output edge, down that edge, along the bottom and
                                    // up the left edge to the first point's height. This puts the
                                    // fill below the profile.
                                    var points = positions.Select(p => DataToPixelCoordinatesWithUnitConversion(invertX, p.Y, p.Z, dataRect, outputRect))
                                        .Concat(new System.Drawing.PointF[]
                                        {
                                            new System.Drawing.PointF(outputRect2.Right, rightPoint.Y),
                                            new System.Drawing.PointF(outputRect2.Right, outputRect2.Bottom),
                                            new System.Drawing.PointF(outputRect2.Left, outputRect2.Bottom),
                                            new System.Drawing.PointF(outputRect2.Left, leftPoint.Y),
                                        });

                                    // If AddPolygon rejects the points with ArgumentException, the
                                    // path keeps whatever was already added to it and drawing
                                    // carries on in the default branch.
                                    try
                                    {
                                        wallPath.AddPolygon(points.ToArray());
                                    }
                                    catch (ArgumentException)
                                    {
                                        goto default;
                                    }
                                    goto default;
                                }

                            // Custom closed pipe. The Z values are traced in list order, then the
                            // Z2 values of the same list in reverse, forming one loop that cuts a
                            // hole in the full-area rectangle. Unlike the open profile, the points
                            // are not reordered for mirroring.
                            case ChannelType.IrregularPipe:
                                {
                                    wallPath.AddRectangle(outputRect2);

                                    var stbdPoints = deviceConfig.ChannelShapeConfiguration.ChannelCustomShape.Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.Z))
                                        .Select(p => DataToPixelCoordinatesWithUnitConversion(invertX, p.Y, p.Z, dataRect, outputRect));
                                    // Z2 is checked separately from Z, so one entry can add a
                                    // point on one side of the loop and not on the other.
                                    var portPoints = deviceConfig.ChannelShapeConfiguration.ChannelCustomShape.Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.Z2))
                                        .Reverse()
                                        .Select(p => DataToPixelCoordinatesWithUnitConversion(invertX, p.Y, p.Z2, dataRect, outputRect));

                                    // The points are gathered into one array so the emptiness
                                    // check and AddPolygon work on the same points.
                                    var points = stbdPoints.Concat(portPoints).ToArray();

                                    // With no valid points only the rectangle remains in the path,
                                    // so the whole output area is filled.
                                    if (!points.Any())
                                        goto default;

                                    try
                                    {
                                        wallPath.AddPolygon(points.ToArray());
                                    }
                                    catch (ArgumentException)
                                    {
                                        goto default;
                                    }
                                    goto default;
                                }
                            // Shared tail for every non-equation shape. It paints the walls, then
                            // the instrument and its overlays, then the editor markers.
                            default:
                                {
                                    output.Graphics.FillPath(innerBrush, wallPath);
                                    output.Graphics.DrawPath(outerPen, wallPath);

                                    // Instrument overlays need both instrument coordinates. The
                                    // exception is a configuration whose ChannelType is None,
                                    // which is drawn at the origin instead.
                                    if ((!double.IsNaN(deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y)
                                        && !double.IsNaN(deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z)) || (deviceConfig.ChannelType == ChannelType.None))
                                    {
                                        var sensorPoint = DataToPixelCoordinatesWithUnitConversion(invertX, deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z, dataRect, outputRect);

                                        //Without a channel shape the output is not flipped
                                        if (deviceConfig.ChannelType == ChannelType.None)
                                        {
                                            // These resets carry on into the beam and marker
                                            // drawing below, so a None channel is drawn unmirrored
                                            // and without negation throughout.
                                            invertX = false;
                                            isSL3000RelatedOption = false;

                                            //Changes for V15.5, make the instruemnt position to 0, 0
                                            sensorPoint = DataToPixelCoordinatesWithUnitConversion(invertX, 0, 0, dataRect, outputRect);
                                        }

                                        // Up- and down-looking orientations draw the upright or
                                        // inverted icon, using the pipe variant when
                                        // IsPipeOptionEnabled is set. The up-looking icon's top
                                        // edge sits at the sensor point and the down-looking
                                        // icon's bottom edge does; both are centered horizontally.
                                        if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking || deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking)
                                        {
                                            if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking)
                                            {
                                                // At half size the icon is half as wide, so the x
                                                // offset becomes a quarter of the full width to keep
                                                // it centered. Example: a 40-pixel-wide icon is
                                                // drawn 20 wide, starting 10 pixels left of the
                                                // sensor point.
                                                using (var devImg = deviceConfig.IsPipeOptionEnabled ?
                                                        new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeIqPipeDeviceIcon.png")).Stream) :
                                                        new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIcon.png")).Stream))
                                                {
                                                    //Resize image to half size if the output width or height is less than 200
                                                    if (outputRect.Width < 200 || outputRect.Height < 200)
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 4f, sensorPoint.Y, devImg.Width / 2f, devImg.Height / 2f);
                                                    else
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 2f, sensorPoint.Y, devImg.Width, devImg.Height);
                                                }
                                            }
                                            else
                                            {
                                                using (var devImg = deviceConfig.IsPipeOptionEnabled ?
                                                        new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeIqPipeDeviceIconInverted.png")).Stream) :
                                                        new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIconInverted.png")).Stream))
                                                {
                                                    //Resize image to half size if the output width or height is less than 200
                                                    if (outputRect.Width < 200 || outputRect.Height < 200)
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 4f, sensorPoint.Y - devImg.Height / 2f, devImg.Width / 2f, devImg.Height / 2f);
                                                    else
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 2f, sensorPoint.Y - devImg.Height, devImg.Width, devImg.Height);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Side-looking icons: the right-looking icon serves
                                            // side-looking right and the None channel type, and
                                            // the left-looking icon covers every other case that
                                            // reaches here. Both hang below the sensor point and
                                            // use the same half-size rule.
                                            if (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight || deviceConfig.ChannelType == ChannelType.None)
                                            {
                                                using (var devImg = new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIconSL3000SideLookingRight.png")).Stream))
                                                {
                                                    //Resize image to half size if the output width or height is less than 200
                                                    if (outputRect.Width < 200 || outputRect.Height < 200)
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 4f, sensorPoint.Y, devImg.Width / 2f, devImg.Height / 2f);
                                                    else
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 2f, sensorPoint.Y, devImg.Width, devImg.Height);
                                                }
                                            }
                                            else
                                            {
                                                using (var devImg = new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIconSL3000SideLookingLeft.png")).Stream))
                                                {
                                                    //Resize image to half size if the output width or height is less than 200
                                                    if (outputRect.Width < 200 || outputRect.Height < 200)
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 4f, sensorPoint.Y, devImg.Width / 2f, devImg.Height / 2f);
                                                    else
                                                        output.Graphics.DrawImage(devImg, sensorPoint.X - devImg.Width / 2f, sensorPoint.Y, devImg.Width, devImg.Height);
                                                }
                                            }

                                            //Display the SL cGroups planes and Beam cells
                                            if ((!double.IsNaN(deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin)) && (!double.IsNaN(deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd)))
                                            {
                                              
                                                // The left-looking icon is loaded only for its pixel
                                                // height, which sets the band's half-thickness.
                                                // plusVal is 0.0015 times that height in base length
                                                // units, e.g. 0.15 for a 100-pixel icon.
                                                var tempImg = new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIconSL3000SideLookingLeft.png")).Stream);

                                                double plusVal = 0.0015 * tempImg.Height;
                                                tempImg.Dispose();

                                                // The offsets come from the first entry of BeamInfo,
                                                // so whenever both cell bounds are set, BeamInfo
                                                // must exist and hold at least one beam.
                                                double xOffset = _clonedDataForDrawing.DeviceConfiguration.BeamInfo[0].BeamOffsetY;
                                                double yOffset = _clonedDataForDrawing.DeviceConfiguration.BeamInfo[0].BeamOffsetZ;

                                                GraphicsPath sl3000CGroup = new GraphicsPath();

                                                // The band spans CellBegin to CellEnd horizontally
                                                // from the instrument position plus the beam offset,
                                                // with isSL3000RelatedOption negating both
                                                // distances. Example: instrument Y 2, offset 0,
                                                // begin 1 and end 5 give x from 3 to 7, or from 1 to
                                                // -3 when negated.
                                                PointF pt01 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                    xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin : deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin),
                                                    yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + plusVal, dataRect, outputRect);

                                                PointF pt02 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                    xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd : deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd),
                                                    yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + plusVal, dataRect, outputRect);

                                                PointF pt03 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                    xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd : deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd),
                                                    yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - plusVal, dataRect, outputRect);

                                                PointF pt04 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                    xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin : deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin),
                                                    yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - plusVal, dataRect, outputRect);

                                                // Only the instrument position is dropped here; the
                                                // beam offsets still apply. isSL3000RelatedOption is
                                                // already false at this point for None, so the
                                                // distances are never negated.
                                                if (deviceConfig.ChannelType == ChannelType.None)
                                                {
                                                    //Without a channel shape the cells are placed relative to the origin
                                                    pt01 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin : deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin),
                                                        yOffset + plusVal, dataRect, outputRect);

                                                    pt02 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd : deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd),
                                                        yOffset + plusVal, dataRect, outputRect);

                                                    pt03 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd : deviceConfig.ChannelShapeConfiguration.SideLookingCellEnd),
                                                        yOffset - plusVal, dataRect, outputRect);

                                                    pt04 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + (isSL3000RelatedOption ? -deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin : deviceConfig.ChannelShapeConfiguration.SideLookingCellBegin),
                                                        yOffset - plusVal, dataRect, outputRect);
                                                }

                                                // The four corners run along one horizontal edge and
                                                // back along the other, giving a rectangle that is
                                                // plusVal above and below the instrument height.
                                                sl3000CGroup.AddPolygon(new System.Drawing.PointF[] { pt01, pt02, pt03, pt04 });

                                                output.Graphics.FillPath(new SolidBrush(Color.Cyan), sl3000CGroup);
                                                output.Graphics.DrawPath(new Pen(Color.DarkCyan), sl3000CGroup);
                                            }

                                            //Display the sl beam cells
                                            if ((!double.IsNaN(deviceConfig.ChannelShapeConfiguration.SideLookingNumberOfCells)) &&
                                                (!double.IsNaN(deviceConfig.ChannelShapeConfiguration.SideLookingBlankingDistance)) &&
                                                (!double.IsNaN(deviceConfig.ChannelShapeConfiguration.SideLookingCellSize)))
                                            {
                                              
                                                // Cells use a smaller factor, 0.0005 times the icon
                                                // height, so each cell is thinner than the band
                                                // above. Example: 0.05 for a 100-pixel icon.
                                                var tempImg = new Bitmap(Application.GetResourceStream(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().FullName + ";component/Images/ChannelShapeDeviceIconSL3000SideLookingLeft.png")).Stream);

                                                double plusVal = 0.0005 * tempImg.Height;
                                                tempImg.Dispose();

                                                double xOffset = _clonedDataForDrawing.DeviceConfiguration.BeamInfo[0].BeamOffsetY;
                                                double yOffset = _clonedDataForDrawing.DeviceConfiguration.BeamInfo[0].BeamOffsetZ;

                                                // The count is compared as a number, so a fractional
                                                // count rounds up. Example: 2.5 draws cells 0, 1 and
                                                // 2.
                                                for (int cnt = 0; cnt < deviceConfig.ChannelShapeConfiguration.SideLookingNumberOfCells; cnt++)
                                                {
                                                    GraphicsPath sl3000Cell = new GraphicsPath();

                                                    // Cell n runs from the blanking distance plus (n +
                                                    // 1) cell sizes to one size further. Example:
                                                    // blanking 0.5 and size 1 make the first cell span
                                                    // 1.5 to 2.5 and the second 2.5 to 3.5, before the
                                                    // same instrument, offset and negation handling as
                                                    // the band.
                                                    double temp1 = deviceConfig.ChannelShapeConfiguration.SideLookingBlankingDistance + ((cnt + 1) * deviceConfig.ChannelShapeConfiguration.SideLookingCellSize);

                                                    double temp2 = temp1 + deviceConfig.ChannelShapeConfiguration.SideLookingCellSize;
                                                    PointF pt01 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -temp1 : temp1),
                                                        yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + plusVal, dataRect, outputRect);

                                                    PointF pt02 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -temp2 : temp2),
                                                        yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + plusVal, dataRect, outputRect);

                                                    PointF pt03 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -temp2 : temp2),
                                                        yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - plusVal, dataRect, outputRect);

                                                    PointF pt04 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        xOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -temp1 : temp1),
                                                        yOffset + deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - plusVal, dataRect, outputRect);

                                                    if (deviceConfig.ChannelType == ChannelType.None)
                                                    {
                                                        //Without a channel shape the cells are placed relative to the origin
                                                        pt01 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            xOffset + (isSL3000RelatedOption ? -temp1 : temp1),
                                                            yOffset + plusVal, dataRect, outputRect);

                                                        pt02 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            xOffset + (isSL3000RelatedOption ? -temp2 : temp2),
                                                            yOffset + plusVal, dataRect, outputRect);

                                                        pt03 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            xOffset + (isSL3000RelatedOption ? -temp2 : temp2),
                                                            yOffset - plusVal, dataRect, outputRect);

                                                        pt04 = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            xOffset + (isSL3000RelatedOption ? -temp1 : temp1),
                                                            yOffset - plusVal, dataRect, outputRect);
                                                    }

                                                    sl3000Cell.AddPolygon(new System.Drawing.PointF[] { pt01, pt02, pt03, pt04 });

                                                    // Cells are filled dark goldenrod with a dark green
                                                    // edge. They are drawn after the band, so they
                                                    // appear on top of it.
                                                    output.Graphics.FillPath(new SolidBrush(Color.DarkGoldenrod), sl3000Cell);
                                                    output.Graphics.DrawPath(new Pen(Color.DarkGreen), sl3000Cell);

                                                }
                                            }
                                        }

                                        // Editor only: dashed lines through the sensor point cross
                                        // the whole output area, one vertical and one horizontal.
                                        if (_isDisplayedInEditor)
                                        {
                                            using (var pen = new Pen(Brushes.DarkBlue, 2) { DashStyle = DashStyle.Dash })
                                            {
                                                output.Graphics.DrawLine(pen, sensorPoint.X, outputRect2.Bottom, sensorPoint.X, outputRect2.Top);
                                                output.Graphics.DrawLine(pen, outputRect2.Left, sensorPoint.Y, outputRect2.Right, sensorPoint.Y);
                                            }
                                        }

                                        //plot the beams
                                        var beamInfo = _clonedDataForDrawing.DeviceConfiguration.BeamInfo;
                                        // Beams are drawn only when BeamInfo is present. Both
                                        // vectors are passed out and refilled for every beam.
                                        if (beamInfo != null)
                                        {
                                            var beamStart = default(Position3D);
                                            var beamEnd = default(Position3D);

                                            // Beams are walked from last to first, so earlier
                                            // entries are painted over later ones where they
                                            // overlap.
                                            foreach (var beam in beamInfo.Reverse())
                                            {
                                                BeamCalculations.CalculateBeamVector(beam, deviceConfig.ChannelShapeConfiguration.IqOrientation, out beamStart, out beamEnd);

                                                // For the None channel type the mirror and negation
                                                // are cleared, and the vector is recomputed as
                                                // side-looking right, replacing the one just
                                                // calculated.
                                                if (deviceConfig.ChannelType == ChannelType.None)
                                                {
                                                    invertX = false;
                                                    isSL3000RelatedOption = false;
                                                    BeamCalculations.CalculateBeamVector(beam, IqOrientation.SideLookingRight, out beamStart, out beamEnd);
                                                }

                                                // Up- and down-looking orientations draw every beam,
                                                // while side-looking orientations draw only beam
                                                // number 5.
                                                bool isIqOrientation = deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking || deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking;

                                                PointF startPoint;
                                                PointF endPoint;

                                                if (isIqOrientation)
                                                {
                                                    // For vertical orientations, orientationSign flips
                                                    // the vector for down-looking, and the Y part is
                                                    // also negated unless mirrored. Example: instrument
                                                    // (2, 0) and beamStart (0.5, 1) give (1.5, 1) when
                                                    // up-looking unmirrored, and (2.5, -1) when
                                                    // down-looking.
                                                    double orientationSign = (deviceConfig.ChannelShapeConfiguration.IqOrientation == IqOrientation.UpLooking) ? 1 : -1;

                                                    startPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (invertX ? 1 : -1) * beamStart.Y * orientationSign,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + beamStart.Z * orientationSign, dataRect, outputRect);
                                                    endPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (invertX ? 1 : -1) * beamEnd.Y * orientationSign,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + beamEnd.Z * orientationSign, dataRect, outputRect);
                                                }
                                                else
                                                {
                                                    // Side-looking beams start from the instrument, with
                                                    // Y negated when isSL3000RelatedOption is set. For
                                                    // the None channel type they start from the origin
                                                    // instead.
                                                    startPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -1 : 1) * beamStart.Y,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + beamStart.Z, dataRect, outputRect);
                                                    endPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Y + (isSL3000RelatedOption ? -1 : 1) * beamEnd.Y,
                                                        deviceConfig.ChannelShapeConfiguration.ChannelInstrumentPosition.Z + beamEnd.Z, dataRect, outputRect);

                                                    if (deviceConfig.ChannelType == ChannelType.None)
                                                    {
                                                        startPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            0 + (isSL3000RelatedOption ? -1 : 1) * beamStart.Y, 0 + beamStart.Z, dataRect, outputRect);
                                                        endPoint = DataToPixelCoordinatesWithUnitConversion(invertX,
                                                            0 + (isSL3000RelatedOption ? -1 : 1) * beamEnd.Y, 0 + beamEnd.Z, dataRect, outputRect);
                                                    }
                                                }

                                                // BeamNumber is one-based, so beam 1 takes
                                                // BeamColors[0]. A three-pixel pen is created and
                                                // disposed for each beam.
                                                using (var pen = new Pen(Color.FromArgb(ColorHelper.ToArgb(PresentationConstants.BeamColors[beam.BeamNumber - 1])), 3))
                                                {
                                                    if (isIqOrientation)
                                                        output.Graphics.DrawLine(pen, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
                                                    else if (beam.BeamNumber == 5)
                                                        output.Graphics.DrawLine(pen, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
                                                }
                                            }
                                        }
                                    }


                                    // Editor only, and drawn whether or not the instrument
                                    // position is set. Black 6-pixel dots mark every valid custom
                                    // point, including Z2 points for pipes, using the same
                                    // mirroring as the walls.
                                    if (_isDisplayedInEditor)
                                    {
                                        if (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.Irregular || deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
                                        {
                                            foreach (var position in clonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape)
                                            {
                                                if (!double.IsNaN(position.Y) && !double.IsNaN(position.Z))
                                                {
                                                    var drawPoint = DataToPixelCoordinatesWithUnitConversion(invertX, position.Y, position.Z, dataRect, outputRect);
                                                    output.Graphics.FillEllipse(Brushes.Black, drawPoint.X - 3, drawPoint.Y - 3, 6, 6);
                                                }
                                                if (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
                                                {
                                                    if (!double.IsNaN(position.Y) && !double.IsNaN(position.Z2))
                                                    {
                                                        var drawPoint = DataToPixelCoordinatesWithUnitConversion(invertX, position.Y, position.Z2, dataRect, outputRect);
                                                        output.Graphics.FillEllipse(Brushes.Black, drawPoint.X - 3, drawPoint.Y - 3, 6, 6);
                                                    }
                                                }
                                            }

                                            // Selected positions get 12-pixel red rings centered
                                            // on the point, around the 6-pixel dots. For pipes
                                            // both the Z and the Z2 point of a selected position
                                            // are ringed.
                                            using (var pen = new Pen(Brushes.Red, 3))
                                            {
                                                foreach (var selectedPos in clonedDataForDrawing.SelectedPositions)
                                                {
                                                    if (!double.IsNaN(selectedPos.Y))
                                                    {
                                                        if (!double.IsNaN(selectedPos.Z))
                                                        {
                                                            var drawPoint = DataToPixelCoordinatesWithUnitConversion(invertX, selectedPos.Y, selectedPos.Z, dataRect, outputRect);
                                                            output.Graphics.DrawEllipse(pen, drawPoint.X - 6, drawPoint.Y - 6, 12, 12);
                                                        }
                                                        if (deviceConfig.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
                                                        {
                                                            if (!double.IsNaN(selectedPos.Z2))
                                                            {
                                                                var drawPoint = DataToPixelCoordinatesWithUnitConversion(invertX, selectedPos.Y, selectedPos.Z2, dataRect, outputRect);
                                                                output.Graphics.DrawEllipse(pen, drawPoint.X - 6, drawPoint.Y - 6, 12, 12);
                                                            }
                                                        }
                                                    }
                                                }
                                            } 
                                        }
                                    }

                                    // Leaving the switch returns the bitmap built up in output.
                                    break;
                                }
                        }

                        return output.ToBitmapSource();
                    }
                }
            }
            catch (OverflowException)
            {
                // An OverflowException anywhere in the drawing discards the partly drawn bitmap
                // and returns a blank frame.
                return NewBlankImage();
            }
        }

        /// <summary>
        /// Converts a point from base length units to the display length unit, negates x when
        /// invertX is set, and maps the result to pixels for the given data range and output area.
        /// Example: with invertX, x = 3 base units becomes the negated converted value, so shapes
        /// defined right of zero appear left of it.
        /// </summary>
        public static System.Drawing.PointF DataToPixelCoordinatesWithUnitConversion(bool invertX, double x, double y, DataRect dataRect, Rect outputRect)
        {
            return DataToPixelCoordinates((invertX ? -1.0 : 1.0) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(x), PresentationConstants.LengthUnit.ConvertFromBaseUnit(y), dataRect, outputRect);
        }
    }
}
