/*
 * Renders one side of the data management chart into a bitmap. Plain fields become one line per
 * element against sample time or sample number, and per-cell fields become colour-filled depth
 * cells, heading arrows or one line per cell. The constructor fixes the side, and RenderFrame
 * reads the selected field, axis mode and limits from the chart model. Samples are walked in file
 * order, and pixel points collect in one shared list that is drawn and emptied whenever a file
 * ends or a point cannot be drawn. A gray cursor then marks the selected sample, and early exits
 * give a blank image.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using BusinessLogic.Devices;
    using Framework;
    using Framework.Units;
    using Globals;
    using Globals.Localization;
    using Microsoft.Research.DynamicDataDisplay;
    using UI.Utilities.D3;

    /// <summary>
    /// Chart shows sample graph for data management screen.
    /// </summary>
    public sealed class DataGraph : CustomGraphBase
    {
        /// <summary>
        /// Holds Data management view model quick reference.
        /// </summary>
        private readonly DataChartModel _viewModel;

        /// <summary>
        /// Indicates whether to configure glgraph for left graph configuration or right graph configuration.
        /// </summary>
        private readonly bool _isLeft;

        /// <summary>
        /// Initializes a new instance of the DataGraph class.
        /// </summary>
        /// <param name="viewModel">Data management view model.</param>
        /// <param name="isLeft">Indicates whether to configure glgraph for left graph configuration or right graph
        /// configuration.</param>
        public DataGraph(DataChartModel viewModel, bool isLeft)
        {
            // The chart model is kept by reference and read again on every render, so changes to
            // its selection, field or limits show on the next frame without rebuilding the graph.
            this._viewModel = viewModel;
            // The side flag stays fixed for the life of the graph. In RenderFrame it chooses
            // between the left and right graph configuration, colour limits, axis limits,
            // single-element colour, and solid or dotted pens.
            this._isLeft = isLeft;
            // Seeds the viewport's content bounds with OLE Automation date numbers on x, the same
            // scale RenderFrame uses for sample times when the x axis is not sample numbers. The
            // arguments are UswMinDate, 0, UswMinDate plus one year, and 1.
            this.SetValue(Viewport2D.ContentBoundsProperty, new DataRect(GlobalConstants.UswMinDate.ToOADate(), 0, GlobalConstants.UswMinDate.AddYears(1).ToOADate(), 1));
        }

        /// <summary>
        /// Renders the appropriate sample graph.
        /// </summary>
        /// <param name="dataRect">The data range.</param>
        /// <param name="outputRect">The output rectangle to draw on.</param>
        /// <returns>Returns a BitmapSource (WPF object) that represents the rendered graph.</returns>
        protected override BitmapSource RenderFrame(DataRect dataRect, Rect outputRect)
        {
            // A target of one pixel or less in either dimension gives a blank image. This also
            // keeps the bitmap created further down at least two pixels each way, because its size
            // is the output size rounded up.
            if (outputRect.Width <= 1 || outputRect.Height <= 1)
            {
                return CustomGraphBase.NewBlankImage();
            }

            // The selected sample is read here for the cursor drawn after the data. When it is
            // null, no cursor is drawn.
            DisplaySample? selectedSample = this._viewModel.DataManagementViewModel.SelectedSample;
            DisplayDataSet dataSet = this._viewModel.DataManagementViewModel.DisplayDataSet;

            // Without a data set there is nothing to plot, so a blank frame is returned.
            if (dataSet == null)
            {
                return CustomGraphBase.NewBlankImage();
            }

            // Everything below that differs between the two chart sides comes from this
            // configuration: field, element visibility, and the DataChartModel that supplies
            // limits and colours.
            var graphConfiguration = this._isLeft ? this._viewModel.LeftGraphConfiguration : this._viewModel.RightGraphConfiguration;

            var displayField = graphConfiguration.DisplayField;

            // With NoneField selected, this side is left blank.
            if (displayField == DisplayFields.NoneField)
            {
                return CustomGraphBase.NewBlankImage();
            }

            // The field supplies the element count and the sample column index, and the unit
            // converts stored base-unit values for display. The axis flag decides whether x is the
            // sample number or the sample time as an OLE Automation date.
            var field = displayField.SampleField;
            var unit = displayField.Unit;
            bool useSampleNumber = this._viewModel.IsSampleNumberXAxis;
            var elementsVisibility = graphConfiguration.ElementsVisibility;

            // Visibility is indexed by element number in both drawing loops. Any mismatch in
            // length therefore returns a blank frame rather than indexing past the list or leaving
            // elements unchecked.
            if (elementsVisibility.Count != field.ElementCount)
            {
                return CustomGraphBase.NewBlankImage();
            }

            // zMin and zMax drive the colour interpolation in the cell loop and, for the arrow
            // plot, the arrow length. For some fields they are overwritten below with the y-axis
            // limits of this side.
            double zMax = 0;
            double zMin = 0;

            if (this._isLeft)
            {
                // The left side's automatic colour limits are used only when this flag is true;
                // any other value takes the manual branch.
                if (graphConfiguration.DataChartModel.UseAutomaticLeftColorScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.LeftZAutoMax;
                        zMin = graphConfiguration.DataChartModel.LeftZAutoMin;
                    }
                    else
                    {
                        // When automatic colour scaling is off, a manual limit left empty falls
                        // back to the automatic one.
                        zMax = graphConfiguration.DataChartModel.LeftZMax ?? graphConfiguration.DataChartModel.LeftZAutoMax;
                        zMin = graphConfiguration.DataChartModel.LeftZMin ?? graphConfiguration.DataChartModel.LeftZAutoMin;
                    } 
            }
            else
            {
                if (graphConfiguration.DataChartModel.UseAutomaticRightColorScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.RightZAutoMax;
                        zMin = graphConfiguration.DataChartModel.RightZAutoMin;
                    }
                    else
                    {
                        // The same fallback applies to the right side's manual colour limits.
                        zMax = graphConfiguration.DataChartModel.RightZMax ?? graphConfiguration.DataChartModel.RightZAutoMax;
                        zMin = graphConfiguration.DataChartModel.RightZMin ?? graphConfiguration.DataChartModel.RightZAutoMin;
                    }
            }

            // The beam number selects which beam's amplitude or SNR profile is read for the
            // amplitude and SNR colour maps; other fields ignore it.
            int beamNumber = this._viewModel.BeamNumber;
            // These flags classify the field. isVector routes drawing to the per-cell path,
            // yIsSpeed colours by magnitude rather than heading, and isColormap applies the 90
            // degree heading offset. is3DVector selects arrows or component lines, and dbRange
            // caps cells by the device file's cell ends. A field matching none of the names below
            // keeps these defaults and is drawn as plain lines.
            bool isVector = false;
            bool yIsSpeed = false;
            bool isColormap = false;
            bool is3DVector = false;
            bool dbRange = true;

            // Cell speed lines are drawn against the y axis, so the colour limits are replaced by
            // this side's y-axis limits. In the manual case both limits are read with .Value and,
            // unlike the colour limits above, have no automatic fallback.
            if (field.NativeName == Lang.Parameter_CellSpeed)
            {
                
                if(this._isLeft)
                {
                if (graphConfiguration.DataChartModel.UseAutomaticLeftScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYAutoMax;
                        zMin = graphConfiguration.DataChartModel.LeftYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYMax.Value;
                        zMin = graphConfiguration.DataChartModel.LeftYMin.Value;
                    } 
                }
                else
                {
                if (graphConfiguration.DataChartModel.UseAutomaticRightScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.RightYAutoMax;
                        zMin = graphConfiguration.DataChartModel.RightYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.RightYMax.Value;
                        zMin = graphConfiguration.DataChartModel.RightYMin.Value;
                    }
                }

                // Cell speed becomes a vector-path line plot of magnitude with no heading offset.
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
            }

            // The velocity colour map keeps the colour limits chosen above and colours cells by
            // speed magnitude.
            if (field.NativeName == Lang.Parameter_VelocityColormap)
            {
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
            }

            // The direction colour map colours by heading, and the cell loop subtracts 90 degrees
            // from both the value and the limits.
            if (field.NativeName == Lang.Parameter_DirectionColormap)
            {
                isVector = true;
                yIsSpeed = false;
                isColormap = true;
            }

            // Cell direction, like cell speed, swaps in the y-axis limits, then draws the heading
            // of each cell as a line.
            if (field.NativeName == Lang.Parameter_CellDirection)
            {
                if (this._isLeft)
                {
                if (graphConfiguration.DataChartModel.UseAutomaticLeftScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYAutoMax;
                        zMin = graphConfiguration.DataChartModel.LeftYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYMax.Value;
                        zMin = graphConfiguration.DataChartModel.LeftYMin.Value;
                    } 
                }
                else
                {
                if (graphConfiguration.DataChartModel.UseAutomaticRightScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.RightYAutoMax;
                        zMin = graphConfiguration.DataChartModel.RightYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.RightYMax.Value;
                        zMin = graphConfiguration.DataChartModel.RightYMin.Value;
                    }
                }

                isVector = true;
                yIsSpeed = false;
                isColormap = true;
            }

            // The three velocity components also use the y-axis limits. is3DVector is set, but
            // these fields become line plots in the cell loop, so they reach the component-line
            // branch rather than the arrow branch.
            if (field.NativeName == Lang.Parameter_CellVelocityX 
                || field.NativeName == Lang.Parameter_CellVelocityY 
                    || field.NativeName == Lang.Parameter_CellVelocityZ)
            {
                if(this._isLeft)
                {
                if (graphConfiguration.DataChartModel.UseAutomaticLeftScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYAutoMax;
                        zMin = graphConfiguration.DataChartModel.LeftYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.LeftYMax.Value;
                        zMin = graphConfiguration.DataChartModel.LeftYMin.Value;
                    } 
                }
                else
                {
                if (graphConfiguration.DataChartModel.UseAutomaticRightScaling == true)
                    {
                        zMax = graphConfiguration.DataChartModel.RightYAutoMax;
                        zMin = graphConfiguration.DataChartModel.RightYAutoMin;
                    }
                    else
                    {
                        zMax = graphConfiguration.DataChartModel.RightYMax.Value;
                        zMin = graphConfiguration.DataChartModel.RightYMin.Value;
                    }
                }
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
                is3DVector = true;
            }

            // Speed-direction arrows keep the colour limits, which also scale arrow length. A
            // speed equal to zMax draws an arrow one sample column wide.
            if (field.NativeName == Lang.Parameter_SpeedDirectionArrows)
            {
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
                is3DVector = true;
            }

            // Amplitude colours by the value of the chosen beam and clears dbRange. Its cells are
            // then capped by MaxCellEnd of the device file data instead of by the per-time cell
            // end lookup.
            if (field.NativeName == Lang.Parameter_AmpColorMap)
            {
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
                dbRange = false;
            }

            // SNR uses the same settings as amplitude and reads the beam's SNR profile instead.
            if (field.NativeName == Lang.Parameter_SnrColormap)
            {
                isVector = true;
                yIsSpeed = true;
                isColormap = false;
                dbRange = false;
            }

            try
            {
                // The bitmap size rounds the output size up; for example, 300.4 by 200 gives 301
                // by 200 pixels. The renderer is disposed when the using block ends, after
                // ToBitmapSource has produced the returned image.
                using (var bmp = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
                {
                    // Multi-element fields take one pen per entry of the chart element colour
                    // list, which need not have ElementCount entries. That is why pens are later
                    // picked with fieldIndex modulo the pen count. Right-side pens are dotted and
                    // left-side pens solid.
                    Pen[] pens = new Pen[field.ElementCount];
                    if (field.ElementCount > 1)
                    {
                        pens = PresentationConstants.ChartElementColors.Select(c =>
                        {
                            var color = System.Drawing.Color.FromArgb(ColorHelper.ToArgb(c));
                            return new Pen(color, 1.7f) { LineJoin = LineJoin.Round, DashStyle = this._isLeft ? DashStyle.Solid : DashStyle.Dot };
                        }).ToArray();
                    }
                    else
                    {
                        // For a single-channel plot (i.e. pressure) we want to 
                        // account for whether we're on the left or right side of 
                        // the chart when selecting the plot color.
                        pens[0] = new Pen(
                            this._isLeft 
                                ? graphConfiguration.DataChartModel.ColorLeftParameter
                                : graphConfiguration.DataChartModel.ColorRightParameter, 
                            1.7f);
                        // Round joins and the side's dash style match the multi-element pens built
                        // above.
                        pens[0].LineJoin = LineJoin.Round;
                        pens[0].DashStyle = this._isLeft ? DashStyle.Solid : DashStyle.Dot;
                    }

                    // Any exception while plotting is written to the console and swallowed. The
                    // bitmap is still returned with whatever was drawn before the failure, and the
                    // finally block disposes every pen in either case.
                    try
                    {
                        // entire plot
                        Collection<System.Drawing.PointF> colormapLine = new Collection<System.Drawing.PointF>();
                        // colormapLine is shared by every element and sample. Plain series add one
                        // point per sample and are flushed as one polyline when a break is hit.
                        // Cell plots put two points in it per segment and draw and clear it at
                        // once.
                        for (int fieldIndex = 0; fieldIndex < field.ElementCount; fieldIndex++)
                        {
                            if (elementsVisibility[fieldIndex].IsVisible == false)
                            {
                                // Ignore, user has turned off this element.
                                continue;
                            }

                            // An empty data set draws nothing for any element.
                            if (dataSet.SamplesOrderedByFile.Count >= 1)
                            {
                                // graph each
                                // Remember Last point for vector graph
                                double lastX = 0;
                                double prevY = 0;
                                // The running values are seeded from the first sample, but the
                                // loop reads them again at the start of every iteration.
                                int lastSampleNumber = dataSet.SamplesOrderedByFile[0].SampleNumber;
                                DateTime lastTime = dataSet.SamplesOrderedByFile[0].SampleTime;
                                var lastValue = unit.ConvertFromBaseUnitOrNoUnit(dataSet.SamplesOrderedByFile[0][field.FieldIndex, fieldIndex]);

                                // The point arrays hold one entry per cell, with the plotted value
                                // in X and the cell's vertical position in Y. The previous arrays
                                // come from sample i-1 and let line plots join consecutive
                                // samples.
                                System.Windows.Point[] points = null;
                                System.Windows.Point[] otherPoints = null;
                                System.Windows.Point[] previousOtherPoints = null;
                                System.Windows.Point[] previousPoints = null;

                                // equal holds the cells' vertical positions for the current
                                // sample. Its single-zero start value is replaced whenever a
                                // vector field loads its arrays, and plain fields never index it.
                                double[] equal = { 0 };
                                int count = dataSet.SamplesOrderedByFile.Count;
                                bool lastSampleInFile;
                                bool wantCurrentPointDrawn = false;
                                bool isLinePlot = false;
                                int coordinate = 0;

                                // Each sample is visited once in file order. Per-sample flags are
                                // reset first, so only colormapLine and the previous arrays carry
                                // over from earlier samples.
                                for (int i = 0; i < count; ++i)
                                {
                                    lastSampleInFile = false;
                                    wantCurrentPointDrawn = true;
                                    isLinePlot = false;
                                    coordinate = 0;
                                    lastSampleNumber = dataSet.SamplesOrderedByFile[i].SampleNumber;
                                    lastTime = dataSet.SamplesOrderedByFile[i].SampleTime;
                                    lastValue = unit.ConvertFromBaseUnitOrNoUnit(dataSet.SamplesOrderedByFile[i][field.FieldIndex, fieldIndex]);
                                    lastSampleInFile = dataSet.SamplesOrderedByFile[i].IsLastSampleInFile;
                                    // A plain value is drawable only if its time lies between
                                    // UswMinDate and UswMaxDate and it is not NaN. Every vector
                                    // field below overwrites this flag with its own check that the
                                    // data set has both a minimum and a maximum for its quantity.
                                    wantCurrentPointDrawn = lastTime >= GlobalConstants.UswMinDate && lastTime <= GlobalConstants.UswMaxDate && !double.IsNaN(lastValue);
                                    // Both factors start at 1 for each sample and are not changed
                                    // afterwards, so their product stays 1 in the x-velocity
                                    // formula below.
                                    double prevSpeedCoord = 1;
                                    double prevDirCoord = 1;

                                    // Speed-based fields read the sample's Speed profile. Cell
                                    // speed also keeps the previous sample's profile so that each
                                    // cell can be joined to its last value.
                                    if (field.NativeName == Lang.Parameter_VelocityColormap
                                        || field.NativeName == Lang.Parameter_CellSpeed)
                                    {
                                        if (dataSet.SpeedMax.HasValue && dataSet.SpeedMin.HasValue)
                                        {
                                            // equal takes the cells' Y positions; the X values
                                            // become the plotted speeds when points1 is built
                                            // below.
                                            points = dataSet.SamplesOrderedByFile[i].Speed;
                                            equal = points.Select(b => b.Y).ToArray();
                                            otherPoints = null;
                                            wantCurrentPointDrawn = true;
                                            isVector = true;
                                            if (field.NativeName == Lang.Parameter_CellSpeed)
                                            {
                                                isLinePlot = true;
                                                if (i > 0)
                                                {
                                                    previousPoints = dataSet.SamplesOrderedByFile[i - 1].Speed;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            wantCurrentPointDrawn = false;
                                        }
                                    }

                                    // Direction fields read the Direction profile the same way.
                                    // With otherPoints null, the heading used for colouring falls
                                    // back to these same X values.
                                    if (field.NativeName == Lang.Parameter_DirectionColormap
                                        || field.NativeName == Lang.Parameter_CellDirection)
                                    {
                                        if (dataSet.DirectionMax.HasValue && dataSet.DirectionMin.HasValue)
                                        {
                                            points = dataSet.SamplesOrderedByFile[i].Direction;
                                            equal = points.Select(b => b.Y).ToArray();
                                            otherPoints = null;
                                            wantCurrentPointDrawn = true;
                                            isVector = true;
                                            if (field.NativeName == Lang.Parameter_CellDirection)
                                            {
                                                isLinePlot = true;
                                                if (i > 0)
                                                {
                                                    previousPoints = dataSet.SamplesOrderedByFile[i - 1].Direction;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            wantCurrentPointDrawn = false;
                                        }
                                    }

                                    // Arrow and velocity-component fields need speed and direction
                                    // together: Speed gives the magnitude of each cell and
                                    // Direction its heading in degrees.
                                    if (field.NativeName == Lang.Parameter_SpeedDirectionArrows ||
                                        field.NativeName == Lang.Parameter_CellVelocityX ||
                                        field.NativeName == Lang.Parameter_CellVelocityY ||
                                        field.NativeName == Lang.Parameter_CellVelocityZ)
                                    {
                                        if (dataSet.SpeedMax.HasValue && dataSet.SpeedMin.HasValue)
                                        {
                                            points = dataSet.SamplesOrderedByFile[i].Speed;
                                            otherPoints = dataSet.SamplesOrderedByFile[i].Direction;
                                            equal = points.Select(b => b.Y).ToArray();
                                            wantCurrentPointDrawn = true;
                                            isVector = true;
                                            // Only the component fields become line plots.
                                            // Coordinate 1, 2 and 3 select x, y and z in the line
                                            // branch, while 0 is left for the plain speed or
                                            // direction lines.
                                            if (field.NativeName != Lang.Parameter_SpeedDirectionArrows)
                                            {
                                                isLinePlot = true;
                                                if (i > 0)
                                                {
                                                    previousPoints = dataSet.SamplesOrderedByFile[i - 1].Speed;
                                                    previousOtherPoints = dataSet.SamplesOrderedByFile[i - 1].Direction;
                                                }

                                                if (field.NativeName == Lang.Parameter_CellVelocityX)
                                                {
                                                    coordinate = 1;
                                                }

                                                if (field.NativeName == Lang.Parameter_CellVelocityY)
                                                {
                                                    coordinate = 2;
                                                }

                                                if (field.NativeName == Lang.Parameter_CellVelocityZ)
                                                {
                                                    coordinate = 3;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            wantCurrentPointDrawn = false;
                                        }
                                    }

                                    // amplitude
                                    if (field.NativeName == Lang.Parameter_AmpColorMap)
                                    {
                                        if (dataSet.AmpMax.HasValue && dataSet.AmpMin.HasValue)
                                        {
                                            // Amplitude is stored per beam, so the profile of the
                                            // beam chosen by BeamNumber is copied to an array.
                                            points = dataSet.SamplesOrderedByFile[i].Amp[beamNumber].ToArray();
                                            equal = points.Select(b => b.Y).ToArray();
                                            otherPoints = null;
                                            wantCurrentPointDrawn = true;
                                            isVector = true;
                                        }
                                        else
                                        {
                                            wantCurrentPointDrawn = false;
                                        }
                                    }

                                    // SNR
                                    if (field.NativeName == Lang.Parameter_SnrColormap)
                                    {
                                        if (dataSet.SnrMax.HasValue && dataSet.SnrMin.HasValue)
                                        {
                                            points = dataSet.SamplesOrderedByFile[i].Snr[beamNumber].ToArray();
                                            equal = points.Select(b => b.Y).ToArray();
                                            otherPoints = null;
                                            wantCurrentPointDrawn = true;
                                            isVector = true;
                                        }
                                        else
                                        {
                                            wantCurrentPointDrawn = false;
                                        }
                                    }

                                    // Drawing needs at least two samples, because a column's width
                                    // comes from the gap to a neighbouring sample. With a single
                                    // sample or an undrawable one, the else branch below forces a
                                    // line break instead.
                                    if (wantCurrentPointDrawn && count > 1)
                                    {
                                        if (isVector)
                                        {
                                            // plot a vector
                                            int sampleNumber = dataSet.SamplesOrderedByFile[i].SampleNumber;
                                            double sampleTime = dataSet.SamplesOrderedByFile[i].SampleTime.ToOADate();
                                            DateTime timestamp = dataSet.SamplesOrderedByFile[i].SampleTime;
                                            // points1 holds the value of each cell and
                                            // otherPoints1 its heading. Without a second array,
                                            // the heading falls back to points1 itself.
                                            double[] points1 = points.Select(b => b.X).ToArray();
                                            double[] otherPoints1;
                                            if (otherPoints != null)
                                            {
                                                otherPoints1 = otherPoints.Select(b => b.X).ToArray();
                                            }
                                            else
                                            {
                                                otherPoints1 = points1;
                                            }

                                            double[] previousPoints1;
                                            double[] previousOtherPoints1;
                                            // For the first sample, or when no previous arrays
                                            // were loaded, the previous values fall back to the
                                            // current ones, so the line branch always has arrays
                                            // to read.
                                            if (i > 0)
                                            {
                                                if (previousPoints != null)
                                                {
                                                    previousPoints1 = previousPoints.Select(b => b.X).ToArray();
                                                }
                                                else
                                                {
                                                    previousPoints1 = points1;
                                                }

                                                if (previousOtherPoints != null)
                                                {
                                                    previousOtherPoints1 = previousOtherPoints.Select(b => b.X).ToArray();
                                                }
                                                else
                                                {
                                                    previousOtherPoints1 = previousPoints1;
                                                }
                                            }
                                            else
                                            {
                                                previousPoints1 = points1;
                                                previousOtherPoints1 = otherPoints1;
                                            }

                                            // Every pixel position here uses the cell spacing
                                            // equal[1] - equal[0] as its y value. A profile with
                                            // fewer than two cells therefore throws, and the inner
                                            // catch stops all further drawing.
                                            System.Drawing.PointF point = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? sampleNumber : sampleTime, PresentationConstants.LengthUnit.ConvertFromBaseUnit(equal[1] - equal[0]), dataRect, outputRect);
                                            System.Drawing.PointF point2 = point;
                                            bool isLastSample = false;
                                            // The column normally spans from this sample to the
                                            // next. On the final sample, or on the last sample of
                                            // a file after the first, it spans from the previous
                                            // sample to this one and isLastSample is set. Example:
                                            // samples at pixels 100, 110 and 118 give widths 10, 8
                                            // and, on the last, 8 again.
                                            if (i >= count - 1 || (lastSampleInFile && i > 0))
                                            {
                                                point2 = point;
                                                point = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? dataSet.SamplesOrderedByFile[i - 1].SampleNumber : dataSet.SamplesOrderedByFile[i - 1].SampleTime.ToOADate(), PresentationConstants.LengthUnit.ConvertFromBaseUnit(equal[1] - equal[0]), dataRect, outputRect);
                                                isLastSample = true;
                                            }
                                            else
                                            {
                                                point2 = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? dataSet.SamplesOrderedByFile[i + 1].SampleNumber : dataSet.SamplesOrderedByFile[i + 1].SampleTime.ToOADate(), PresentationConstants.LengthUnit.ConvertFromBaseUnit(equal[1] - equal[0]), dataRect, outputRect);
                                            }

                                            lastX = point2.X - point.X;
                                            System.Drawing.PointF position = CustomGraphBase.DataToPixelCoordinates(
                                            useSampleNumber ? dataSet.SamplesOrderedByFile[i].SampleNumber : dataSet.SamplesOrderedByFile[i].SampleTime.ToOADate(), PresentationConstants.LengthUnit.ConvertFromBaseUnit(equal[1] - equal[0]), dataRect, outputRect);
                                            // prevY is the gap between outputRect.Height and the
                                            // pixel y of one cell spacing, and is used below as
                                            // the height of each filled cell rectangle.
                                            prevY = Math.Abs(outputRect.Height - position.Y);

                                            // colormap plot
                                            double[] updateEqual = equal;
                                            // This black brush is created once per sample. The 2D
                                            // colour map recolours it per cell, and the line
                                            // branch replaces it with a new brush per cell that it
                                            // then disposes.
                                            var pen = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 0, 0));
                                            int dataIncrement = 1;

                                            double headingRadians = 0;
                                            double zMaxCurr = zMax;
                                            double zMinCurr = zMin;
                                            // Headings in the direction maps are compared in a
                                            // degree window from -80 to 270, a 350 degree span
                                            // into which both the value and the limits are
                                            // wrapped.
                                            double zMaxNotRadians = 270;
                                            double zMinNotRadians = -80;

                                            // Change colormap so that we can do linear interpolation for coloring to the beam amplitude.
                                            byte minRed = _viewModel.ColorMapMinColor.R;
                                            byte minGreen = _viewModel.ColorMapMinColor.G;
                                            byte minBlue = _viewModel.ColorMapMinColor.B;
                                            byte maxRed = _viewModel.ColorMapMaxColor.R;
                                            byte maxGreen = _viewModel.ColorMapMaxColor.G;
                                            byte maxBlue = _viewModel.ColorMapMaxColor.B;

                                            // u is the value mapped to colour. scale and addition
                                            // turn a NaN value into white, because a zero scale
                                            // plus 255 gives 255 on every channel.
                                            double u = 0;
                                            double v;
                                            int scale = 1;
                                            int addition = 0;
                                            // With dbRange off, as for amplitude and SNR,
                                            // MaxCellEnd of the device file data caps the cells.
                                            // If it is null, the comparison in the cell loop is
                                            // never true and every cell is drawn.
                                            double? maxCellEnd = dataSet.SamplesOrderedByFile[i].DeviceFileData.MaxCellEnd;

                                            // Determine cell end from device file data.
                                            if (dbRange)
                                            {
                                                // The scan keeps the last index whose device time is
                                                // at or before the sample time. For example, device
                                                // times 10:00, 10:05 and 10:10 with a sample at
                                                // 10:07 give index 1; if no time qualifies, the
                                                // index stays 0.
                                                DateTime[] cellTimeStamp = dataSet.SamplesOrderedByFile[i].DeviceFileData.SampleTime;
                                                int cellTimeStampIndex = 0;
                                                for (int ii = 0; ii < cellTimeStamp.Length; ++ii)
                                                {
                                                    if (DateTime.Compare(cellTimeStamp[ii], timestamp) <= 0)  // find the largest cell time stamp that comes before the sample time stamp.
                                                    {
                                                        cellTimeStampIndex = ii;
                                                    }
                                                }

                                                // Clamping to the last cell end keeps the lookup in
                                                // range when the device file has more time stamps
                                                // than cell ends.
                                                if (cellTimeStampIndex >= dataSet.SamplesOrderedByFile[i].DeviceFileData.CellEnds.Length)
                                                {
                                                    cellTimeStampIndex = dataSet.SamplesOrderedByFile[i].DeviceFileData.CellEnds.Length - 1;
                                                }

                                                maxCellEnd = dataSet.SamplesOrderedByFile[i].DeviceFileData.CellEnds[cellTimeStampIndex];
                                            }

                                            // Loop through all points from our query on the center and starting cell depth.
                                            for (int j = 0; j < points1.Length; j += dataIncrement)
                                            {
                                                // If current depth is greater than the max cell depth then stop coloring.
                                                if (updateEqual[j] >= maxCellEnd)
                                                {
                                                    break;
                                                }

                                                // v and speedMag take the cell's value, which is
                                                // speed for the speed fields and heading for the
                                                // direction fields.
                                                v = points1[j];
                                                double speedMag = v;
                                                // The heading is converted from degrees to radians.
                                                // The limits are reset for each cell because the
                                                // heading branch shifts its own copies.
                                                headingRadians = otherPoints1[j] * Math.PI / 180;
                                                zMinCurr = zMin;
                                                zMaxCurr = zMax;

                                                // Trim heading to fall between -2pi and -0pi
                                                if (headingRadians > 2 * Math.PI)
                                                {
                                                    // Only one turn is added or removed. For example,
                                                    // 400 degrees (6.98 rad) becomes 40 degrees (0.70
                                                    // rad), while values between -2π and 2π pass
                                                    // unchanged.
                                                    headingRadians = headingRadians - (2 * Math.PI);
                                                }

                                                if (headingRadians < -2 * Math.PI)
                                                {
                                                    headingRadians = headingRadians + (2 * Math.PI);
                                                }

                                                if (yIsSpeed == true)
                                                {
                                                    // For speed-valued fields the colour follows the
                                                    // magnitude, and the limits are used as they are.
                                                    u = speedMag;
                                                }
                                                else // Normalize related data to fall between -80 degrees and 270 degrees so that the color mapped range has correct values.
                                                {
                                                    u = headingRadians;

                                                    // Limits outside the -80 to 270 window are moved by
                                                    // one turn; for example, -100 becomes 260 and 300
                                                    // becomes -60. The colour maps then subtract 90 from
                                                    // both to match the offset applied to u below.
                                                    if (zMinCurr < zMinNotRadians)
                                                    {
                                                        zMinCurr = zMinCurr + 360;
                                                    }

                                                    if (zMinCurr > zMaxNotRadians)
                                                    {
                                                        zMinCurr = zMinCurr - 360;
                                                    }

                                                    if (zMaxCurr < zMinNotRadians)
                                                    {
                                                        zMaxCurr = zMaxCurr + 360;
                                                    }

                                                    if (zMaxCurr > zMaxNotRadians)
                                                    {
                                                        zMaxCurr = zMaxCurr - 360;
                                                    }

                                                    if (isColormap)
                                                    {
                                                        zMinCurr = zMinCurr - 90;
                                                        zMaxCurr = zMaxCurr - 90;
                                                    }
                                                }

                                                // A NaN value is drawn white and, for arrows, with
                                                // zero length, since scale 0 also cancels the arrow
                                                // offset.
                                                if (double.IsNaN(u))
                                                {
                                                    scale = 0;
                                                    addition = 255;
                                                    u = 0;
                                                    headingRadians = 0;
                                                    speedMag = 0;
                                                }
                                                else
                                                {
                                                    scale = 1;
                                                    addition = 0;
                                                }

                                                if (isColormap)
                                                {
                                                    // For the direction maps, u is recomputed in degrees
                                                    // as heading minus 90 and wrapped once into the
                                                    // window. For example, a heading of 120 degrees
                                                    // gives 30, and 0 degrees gives -90, which becomes
                                                    // 270.
                                                    u = headingRadians - (Math.PI / 2);
                                                    u *= (180 / Math.PI);

                                                    if (u < -80)
                                                    {
                                                        u = u + 360;
                                                    }

                                                    if (u > 270)
                                                    {
                                                        u = u - 360;
                                                    }
                                                }

                                                // Scale colormap so that the min color of the beam amplitude colormap represents minZ and max color represents maxZ.
                                                double ratio = ((u - zMinCurr) / (zMaxCurr - zMinCurr));
                                                // Each channel is interpolated linearly and
                                                // truncated to a byte. For example, limits 0 and 2
                                                // with u = 0.5, min colour (0,0,255) and max
                                                // (255,0,0) give ratio 0.25 and colour (63,0,191).
                                                // Out-of-range values are overridden by the clamps
                                                // below.
                                                var myRed = (byte)(minRed + ((maxRed - minRed) * ratio));
                                                var myGreen = (byte)(minGreen + ((maxGreen - minGreen) * ratio));
                                                var myBlue = (byte)(minBlue + ((maxBlue - minBlue) * ratio));

                                                // Keep color at minimum value of colormap if data value is less than lower limit of colormap(minZ value).
                                                if (u < zMinCurr)
                                                {
                                                    myRed = minRed;
                                                    myGreen = minGreen;
                                                    myBlue = minBlue;
                                                }

                                                // Keep color at max value of colormap if data value is greater than upper limit of colormap(maxZ value).
                                                if (u > zMaxCurr)
                                                {
                                                    myRed = maxRed;
                                                    myGreen = maxGreen;
                                                    myBlue = maxBlue;
                                                }

                                                // The cell is placed at this sample's x, at its own
                                                // y position plus half the first cell's position.
                                                System.Drawing.PointF adjusted = CustomGraphBase.DataToPixelCoordinates(
                                                    useSampleNumber ? sampleNumber : sampleTime,
                                                    PresentationConstants.LengthUnit.ConvertFromBaseUnit(updateEqual[j] + (updateEqual[0] / 2)),
                                                    dataRect, outputRect);

                                                // Filled cells are drawn only for the colour-map
                                                // fields, and not on a sample flagged as last by the
                                                // column-width step above. Each rectangle is lastX
                                                // wide and prevY high and starts at the cell's pixel
                                                // position.
                                                if (!is3DVector && !isLinePlot && !isLastSample)
                                                {
                                                    // 2-dimensional vector colormaps.
                                                    pen.Color = System.Drawing.Color.FromArgb((myRed * scale) + addition, (myGreen * scale) + addition, (myBlue * scale) + addition);
                                                    bmp.Graphics.FillRectangle(pen, adjusted.X, adjusted.Y, (float)lastX, (float)prevY);
                                                }
                                                else if (is3DVector && !isLinePlot)
                                                {
                                                    // Arrows start at the cell's unshifted y position
                                                    // and run along the heading: cos for x, and negative
                                                    // sin for y because pixel y grows downward in
                                                    // System.Drawing. The length is (speed - zMin) /
                                                    // (zMax - zMin) times the column width, so speed 0.5
                                                    // with limits 0 and 1 and a 10 pixel column gives 5
                                                    // pixels.
                                                    adjusted = CustomGraphBase.DataToPixelCoordinates(
                                                    useSampleNumber ? sampleNumber : sampleTime,
                                                    PresentationConstants.LengthUnit.ConvertFromBaseUnit(updateEqual[j]), dataRect, outputRect);

                                                    colormapLine.Add(adjusted);
                                                    System.Drawing.PointF lollipop = adjusted;
                                                    // Speeds at or below zMin leave both points equal,
                                                    // so a zero-length line is drawn.
                                                    if (speedMag > zMin)
                                                    {
                                                        lollipop.X = lollipop.X + (float)((Math.Cos(headingRadians) * (((speedMag - zMin) / (zMax - zMin)) * lastX)) * scale);
                                                        lollipop.Y = lollipop.Y + (float)((-(Math.Sin(headingRadians) * (((speedMag - zMin) / (zMax - zMin)) * lastX))) * scale);
                                                    }

                                                    colormapLine.Add(lollipop);
                                                    var colormapPen = new System.Drawing.Pen(pen.Color, 1);
                                                    
                                                    // 3-dimensional vector colormap.
                                                    bmp.CheckCoordinatesAndDrawPolyline(colormapPen, colormapLine.ToArray());
                                                    colormapLine.Clear();
                                                }
                                                else if (isLinePlot && i > 0 && j < previousPoints1.Length && j < previousOtherPoints1.Length)
                                                {
                                                    double scale2 = previousPoints1[j]; // Previous speed.
                                                    double pointsj = points1[j]; // Speed.
                                                    double prevOtherPoints = previousOtherPoints1[j]; // Previous direction.
                                                    double otherPointsj = otherPoints1[j]; // Direction.

                                                    // For cell speed, the segment runs from the previous
                                                    // speed to the current one, with the earlier end
                                                    // placed lastX pixels left of this sample. That
                                                    // matches the previous sample's x only when the gaps
                                                    // on both sides are equal.
                                                    if (yIsSpeed && coordinate == 0)
                                                    {
                                                        // Vertical line radar plot.
                                                        System.Drawing.PointF adjustedCoor = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? sampleNumber : sampleTime, PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointsj), dataRect, outputRect);
                                                        System.Drawing.PointF adjustedCoor2 = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? sampleNumber : sampleTime, PresentationConstants.LengthUnit.ConvertFromBaseUnit(scale2), dataRect, outputRect);
                                                        adjustedCoor2.X = adjustedCoor2.X - (float)lastX;
                                                        colormapLine.Add(adjustedCoor2);
                                                        colormapLine.Add(adjustedCoor);
                                                    }
                                                    else
                                                    {
                                                        // For cell direction (coordinate 0), both ends are
                                                        // the raw headings in degrees; the component
                                                        // branches below replace them.
                                                        double current2DDir = otherPointsj;
                                                        double last2DDir = prevOtherPoints;

                                                        if (coordinate == 0 && prevSpeedCoord * prevDirCoord < 0)
                                                        {
                                                            // 2D direction plot.
                                                            current2DDir = otherPointsj + 180;
                                                            last2DDir = prevOtherPoints + 180;

                                                            if (current2DDir < -80)
                                                            {
                                                                current2DDir = current2DDir + 360;
                                                            }

                                                            if (current2DDir > 360)
                                                            {
                                                                current2DDir = current2DDir - 360;
                                                            }

                                                            if (current2DDir > 260)
                                                            {
                                                                current2DDir = current2DDir - 360;
                                                            }

                                                            if (last2DDir < -80)
                                                            {
                                                                last2DDir = last2DDir + 360;
                                                            }

                                                            if (last2DDir > 360)
                                                            {
                                                                last2DDir = last2DDir - 360;
                                                            }

                                                            if (last2DDir > 260)
                                                            {
                                                                last2DDir = last2DDir - 360;
                                                            }
                                                        }

                                                        // x is cos(heading) times speed in the display
                                                        // length unit, with the two factors equal to 1. For
                                                        // example, speed 2 at 60 degrees gives 1.
                                                        if (coordinate == 1)
                                                        {
                                                            // x velocity.
                                                            current2DDir = prevSpeedCoord * prevDirCoord * Math.Cos(otherPointsj * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointsj);
                                                            last2DDir = prevSpeedCoord * prevDirCoord * Math.Cos(prevOtherPoints * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(scale2);
                                                        }

                                                        // The sine component goes to y for side-looking
                                                        // devices and to z otherwise, and the other of the
                                                        // pair is drawn flat at 0. For example, speed 2 at
                                                        // 30 degrees gives 1 on whichever component applies.
                                                        if (coordinate == 2)
                                                        {
                                                            // y velocity.
                                                            if (dataSet.SamplesOrderedByFile[i].DeviceFileData.IsSideLooking)
                                                            {
                                                                current2DDir = Math.Sin(otherPointsj * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointsj);
                                                                last2DDir = Math.Sin(prevOtherPoints * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(scale2);
                                                            }
                                                            else
                                                            {
                                                                current2DDir = 0;
                                                                last2DDir = 0;
                                                            }
                                                        }

                                                        if (coordinate == 3)
                                                        {
                                                            // z velocity.
                                                            if (!dataSet.SamplesOrderedByFile[i].DeviceFileData.IsSideLooking)
                                                            {
                                                                current2DDir = Math.Sin(otherPointsj * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(pointsj);
                                                                last2DDir = Math.Sin(prevOtherPoints * Math.PI / 180) * PresentationConstants.LengthUnit.ConvertFromBaseUnit(scale2);
                                                            }
                                                            else
                                                            {
                                                                current2DDir = 0;
                                                                last2DDir = 0;
                                                            }
                                                        }

                                                        // Vector and vector arrow plots.
                                                        System.Drawing.PointF adjustedCoor = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? sampleNumber : sampleTime, current2DDir, dataRect, outputRect);
                                                        // These y values are mapped to pixels without
                                                        // further conversion: the components were converted
                                                        // to the length unit above, and headings stay in
                                                        // degrees.
                                                        System.Drawing.PointF adjustedCoor2 = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? sampleNumber : sampleTime, last2DDir, dataRect, outputRect);
                                                        adjustedCoor2.X = adjustedCoor2.X - (float)lastX;
                                                        colormapLine.Add(adjustedCoor2);
                                                        colormapLine.Add(adjustedCoor);
                                                    }

                                                    // Each cell gets the line colour for its index and
                                                    // is drawn only if its LineOnOff entry is on. The
                                                    // two-point list is cleared either way, so the next
                                                    // cell starts empty.
                                                    pen = new System.Drawing.SolidBrush(CommonColorList.GetLineColorByIndex(j));
                                                    var drawpen = new System.Drawing.Pen(pen.Color, 2);
                                                    if (graphConfiguration.DataChartModel.LineOnOff[j])
                                                    {
                                                        bmp.CheckCoordinatesAndDrawPolyline(drawpen, colormapLine.ToArray());
                                                    }

                                                    colormapLine.Clear();
                                                    pen.Dispose();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Plain fields add this sample's converted value, at
                                            // its x position, to the running polyline.
                                            System.Drawing.PointF newPoint = CustomGraphBase.DataToPixelCoordinates(useSampleNumber ? lastSampleNumber : lastTime.ToOADate(), lastValue, dataRect, outputRect);
                                            // A NaN pixel, or one beyond 50000 pixels in either
                                            // direction, is not added and ends the current
                                            // polyline, so the next valid point starts a new one.
                                            if (float.IsNaN(newPoint.X) || float.IsNaN(newPoint.Y) || Math.Abs(newPoint.X) > 50000f || Math.Abs(newPoint.Y) > 50000f)
                                            {
                                                // New point to far away, start a new vector
                                                lastSampleInFile = true;
                                            }
                                            else
                                            {
                                                colormapLine.Add(newPoint);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An undrawable sample, or a data set of a single sample,
                                        // ends the current polyline; a one-sample data set
                                        // therefore draws nothing.
                                        lastSampleInFile = true;
                                    }

                                    // On a break, a lone plain point becomes a 4 pixel dot centred
                                    // on it, and two or more points become one polyline in the
                                    // element's pen. Vector fields never draw a lone point here.
                                    if (lastSampleInFile)
                                    {
                                        if (colormapLine.Count == 1 && !isVector)
                                        {
                                            bmp.Graphics.FillEllipse(pens[fieldIndex % pens.Length].Brush, colormapLine[0].X - 2, colormapLine[0].Y - 2, 4, 4);
                                        }
                                        else if (colormapLine.Count > 1)
                                        {
                                            bmp.CheckCoordinatesAndDrawPolyline(pens[fieldIndex % pens.Length], colormapLine.ToArray());
                                        }

                                        colormapLine.Clear();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                    finally
                    {
                        // Dispose pens.
                        foreach (var pen in pens)
                        {
                            pen.Dispose();
                        }
                    }

                    // The cursor is drawn over the data, and only for a selected sample whose time
                    // lies between UswMinDate and UswMaxDate.
                    if (selectedSample != null)
                    {
                        if (selectedSample.Value.SampleTime >= GlobalConstants.UswMinDate)
                        {
                            if (selectedSample.Value.SampleTime <= GlobalConstants.UswMaxDate)
                            {
                                using (var pen = new Pen(System.Drawing.Color.Gray, 2))
                                {
                                    // x uses the same axis choice as the data, and the gray line
                                    // spans the full output height at the selected sample.
                                    var x = (float)CustomGraphBase.DataToPixelX(useSampleNumber ? selectedSample.Value.SampleNumber : selectedSample.Value.SampleTime.ToOADate(), dataRect, outputRect);
                                    bmp.Graphics.DrawLine(pen, x, (float)outputRect.Top, x, (float)outputRect.Bottom);

                                    // Each visible element gets an 8 pixel dot at the selected
                                    // sample's converted value; NaN values produce no dot.
                                    for (int fieldIndex = 0; fieldIndex < field.ElementCount; fieldIndex++)
                                    {
                                        if (elementsVisibility[fieldIndex].IsVisible == false)
                                        {
                                            // Ignore, user has turned off this element
                                            continue;
                                        }

                                        var value = unit.ConvertFromBaseUnitOrNoUnit(selectedSample.Value[field.FieldIndex, fieldIndex]);
                                        var y = (float)CustomGraphBase.DataToPixelY(value, dataRect, outputRect);
                                        if (!double.IsNaN(y))
                                        {
                                            bmp.Graphics.FillEllipse(pen.Brush, x - 4, y - 4, 8, 8);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The image is produced while the renderer is still open, before the using
                    // block disposes it.
                    return bmp.ToBitmapSource();
                }
            }
            catch (OverflowException)
            {
                // An OverflowException raised outside the inner plotting try gives a blank image;
                // this covers creating the renderer or pens, drawing the cursor and converting the
                // bitmap. Exceptions during plotting are already absorbed by the inner catch.
                return CustomGraphBase.NewBlankImage();
            }
        }
    }
}
