/*
 * Draws a per-cell channel-check profile for one chosen variable, SNR or Amplitude, as a bitmap.
 * The constructor reads the view model once to fix the viewport's content bounds and `_frequency`.
 * RenderFrame reads the same view model on each call and draws, for each beam that passes its
 * filter, the beam curve, dashed integrated-velocity markers and a numbered cell ruler. In
 * Amplitude mode it also draws a fitted reference curve, per-beam noise lines and a
 * channel-boundary marker. The boundary's x position comes from GetLocationOfChannelBoundary,
 * which works from the channel shape configuration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Structures;
using Talrarel.UI.Utilities.D3;

namespace Talrarel.UI.Views.ChannelCheck
{
    /// <summary>
    /// Graph bound to one view model and one profile variable, both fixed at construction, so
    /// switching between SNR and Amplitude needs a new instance.
    /// </summary>
    public sealed class ChannelCheckGraph : CustomGraphBase
    {
        #region Private Members (3)

        /// <summary>
        /// Source of the beam list, the axis ranges, the loaded-file flags and the channel shape;
        /// the constructor reads it, and so does every RenderFrame call.
        /// </summary>
        private readonly ChannelCheckViewModel _viewModel;
        /// <summary>
        /// Chooses between the SNR and Amplitude branches in both the constructor and RenderFrame.
        /// </summary>
        private ChannelCheckAxisLabelEnum _profileVariable;
        /// <summary>
        /// Only seeds the first `absorb` computation in RenderFrame; every beam that passes the
        /// filter recomputes `absorb` from its own SystemFrequency before any use.
        /// </summary>
        private float _frequency;

        #endregion Private Members

        #region Constructors (1)

        public ChannelCheckGraph(ChannelCheckViewModel viewModel, ChannelCheckAxisLabelEnum profileVariable)
        {
            _viewModel = viewModel;

            _profileVariable = profileVariable;

            // Default x extent of 6.0 base depth units, converted to display units; the branches
            // below may replace it.
            var depthMax = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6.0);

            double minX = 0;

            int yMax = _viewModel.MaxSnr;
            var yMin = _viewModel.MinSnr;

            var temperature = 3000f;
            // With a connection, `temperature` is the first beam's SystemFrequency divided by
            // 1000, and the depth extent grows as it drops. Both checks can hit, and the later one
            // wins: a result of 1000 gives 120.0 base units, and 2000 gives 20.0.
            if (_viewModel.AppContext.Connection != null)
            {
                temperature = (float)(_viewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.BeamInfo[0].SystemFrequency / 1000);
                if(temperature < 3000f)
                {
                    depthMax = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(20.0);
                }
                if (temperature < 1500f)
                {
                    depthMax = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(120.0);
                }
            }
            else
            {
                // Without a connection the extent is cell count times RangeScale of the first
                // beam; for example 50 cells × 0.6 = 30, which is above 25, so `temperature`
                // becomes 1500f. An empty or null beam list gives 1.0.
                if (_viewModel.BeamData != null && _viewModel.BeamData.Count > 0)
                {
                    depthMax = _viewModel.BeamData[0].CellAmplitudes.Length* _viewModel.BeamData[0].RangeScale;
                }
                else
                {
                    depthMax = 1.0;
                }
                if (depthMax > 25)
                {
                    temperature = 1500f;
                }
            }
            _frequency = temperature;

            // Both branches set the x range the same way, from MinRangeSnr up to MaxRangeSnr plus
            // 10% (a MaxRangeSnr of 10 gives 11). So the depthMax chosen above is always replaced,
            // and only the y range depends on the variable.
            if (profileVariable == ChannelCheckAxisLabelEnum.Amplitude)
            {
                yMax = _viewModel.MaxAmp;
                yMin = _viewModel.MinAmp;
                depthMax = _viewModel.MaxRangeSnr * 1.1;
                minX = _viewModel.MinRangeSnr;
            }
            else
            {
                yMax = _viewModel.MaxSnr;
                yMin = _viewModel.MinSnr;
                depthMax = _viewModel.MaxRangeSnr * 1.1;
                minX = _viewModel.MinRangeSnr;
            }

            // Caps the y extent at 1000. A negative value is also replaced by 1000, so a yMax of
            // -5 becomes 1000.
            if (yMax > 1000)
            {
                yMax = 1000;
            }
            if (yMax < 0)
            {
                yMax = 1000;
            }
            // The y origin is fixed at 0 and `yMin` is not part of the bounds.
            SetValue(Viewport2D.ContentBoundsProperty, new DataRect(minX, 0, depthMax, yMax));
        }

        #endregion Constructors

        #region Overrides of CustomGraphBase

        /// <summary>
        /// Renders the whole plot into a bitmap the size of `outputRect`, mapping data values
        /// through `dataRect`. It returns a blank image when there is nothing drawable.
        /// </summary>
        protected override BitmapSource RenderFrame(DataRect dataRect, System.Windows.Rect outputRect)
        {
            // An output area of one pixel or less in either direction gives a blank image, so a
            // zero-sized bitmap is never created.
            if (outputRect.Width <= 1 || outputRect.Height <= 1)
            {
                return NewBlankImage();
            }

            var viewModel = _viewModel;

            var beamDataItems = viewModel.BeamData;

            if (beamDataItems == null || beamDataItems.Count < 1)
            {
                return NewBlankImage();
            }
            // The first two beams seed these references. The fit block below replaces both with
            // the current beam before reading them.
            ChannelCheckBeamData lastValidBeam = null;
            ChannelCheckBeamData lastValidBeam2 = null;
            if (beamDataItems[0] != null)
            {
                lastValidBeam = beamDataItems[0];
            }

            if (beamDataItems.Count > 1)
            {
                if (beamDataItems[1] != null)
                {
                    lastValidBeam2 = beamDataItems[1];
                }
            }

            double topRangePixel = 0;
            double bottomRangePixel = 0;
            int cellCount = 0;
            var mgso4Weight = 0f;

            var frequency = _frequency;

            var isFirst = true;
            var itemMax = 25.0;

            topRangePixel = viewModel.CellBegin;
            bottomRangePixel = viewModel.CellEnd;
            var cellSize = viewModel.CellSize;
            cellCount = viewModel.CellCount;
            var blanking = viewModel.BlankingDistance;

            // NaN cell bounds from the view model are coerced to 0.
            if (double.IsNaN(topRangePixel)) topRangePixel = 0;
            if (double.IsNaN(bottomRangePixel)) bottomRangePixel = 0;


            // Fixed coefficients for the three-term `absorb` expression. Because `mgso4Weight` is
            // 0, the middle term always contributes zero, so `absorb` depends on the first and
            // last terms and on frequency squared.
            var absorb = 0.0;
            var snell = 1000.0;
            var temp = 1461.0;
            var h3bo3 = 0.0012;
            var boh3 = 0.0033;
            var mgso4 = 0.000020300;
            var b = 0.00012;
            var sal = 0.1;
            var ph = 100.0;
            var depth = 1.2;

            var temp3 = temp * temp * temp;
            var PH09 = ph * ph;
            var depth02 = depth * depth;
            double f2 = frequency * frequency;

            absorb = 1.71e8 * (4.0 / 3.0 * h3bo3 + boh3) * f2 / (snell * temp3) + mgso4Weight * mgso4 * ph * f2 / (f2 + PH09) * (1 - 0.00123 * sal) + b * depth * f2 / (f2 + depth02);

            // Bitmap size rounds the output rectangle up, so a 300.4 × 200.0 area gives a 301 ×
            // 200 bitmap.
            using (var renderer = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
            {
                // Cell count and cell size of the last beam drawn. A cell ruler is drawn only when
                // both differ from these, so consecutive beams with the same layout share one
                // ruler row.
                var numberOfCellsColor = 0;
                var cellSizeColor = 0.0;

                for (var i = 0; i < beamDataItems.Count; i++)
                {
                    var beamData = beamDataItems[i];
                    var fileName = viewModel.ConvertToUsableFileName(beamData.FileName);
                    // Draws only beams whose converted file name is flagged as loaded in
                    // LoadedFilesDictionary, and skips beam numbers 3 and 4.
                    if (viewModel.LoadedFilesDictionary[fileName] && (beamData.BeamNumber != 3) && (beamData.BeamNumber != 4) && (beamData != null))
                    {
                    // Recomputes `absorb` from this beam's own frequency. The fit block further
                    // down uses this value.
                    f2 = beamData.SystemFrequency * beamData.SystemFrequency;
                    absorb = 1.71e8 * (4.0 / 3.0 * h3bo3 + boh3) * f2 / (snell * temp3) + mgso4Weight * mgso4 * ph * f2 / (f2 + PH09) * (1 - 0.00123 * sal) + b * depth * f2 / (f2 + depth02);

                    var cosineOffset = beamData.RangeOffset;
                    var cosineScale = beamData.RangeScale;
                    var dbScale = beamData.CountsToDbScale;
                    var dbOffset = beamData.CountsToDbOffset;
                    var noise = beamData.Noise;
                        // Beam 2 uses colour slot 4, and every other beam uses the slot equal to
                        // its own number. The noise lines below follow the same mapping.
                        int saveBeamNumber = beamData.BeamNumber;
                        if (beamData.BeamNumber == 2)
                        {
                            saveBeamNumber = 4;
                        }
                        var color = System.Drawing.Color.FromArgb(PresentationConstants.BeamColors[saveBeamNumber].ToArgb());

                    // `isFirst` is set true and never reassigned here, so this block runs for
                    // every beam that passes the filter.
                    if (isFirst)
                    {
                        // SNR point: x = RangeOffset + RangeScale × index, and y = (amplitude −
                        // Noise) × CountsToDbScale + CountsToDbOffset. For example, offset 0.2,
                        // scale 0.5, index 3 gives x 1.7; amplitude 60, noise 20, dB scale 0.5,
                        // offset 0 gives y 20.
                        if (_profileVariable == ChannelCheckAxisLabelEnum.SNR)
                        {
                            if (beamData.BeamNumber < 2)
                            {
                                using (var pen = new Pen(color, 2) { LineJoin = LineJoin.Round })
                                {
                                    renderer.CheckCoordinatesAndDrawPolyline(pen, beamData.CellAmplitudes
                                        .Select((snr, index) => DataToPixelCoordinates(cosineOffset + cosineScale * index, (snr - noise) * dbScale + dbOffset, dataRect, outputRect)).ToArray());


                                }
                            }
                            else // for SnR V1 and SnR V2 beams
                            {
                                // Beam numbers 2 and above skip leading cells with amplitude at
                                // most 0.1. Amplitudes [0, 0, 5, …] give start 2. If no cell
                                // exceeds 0.1, start stays 0 and every cell is drawn.
                                var start = 0;
                                for (var ctr = 0; ctr < beamData.CellAmplitudes.Length; ctr++)
                                {
                                    if (beamData.CellAmplitudes[ctr] > .1)
                                    {
                                        start = ctr;
                                        break;
                                    }
                                }
                                var numberToProcess = beamData.CellAmplitudes.Length - start;
                                var pixels = new PointF[numberToProcess];
                                for (var ctr = 0; ctr < numberToProcess; ctr++)
                                {
                                    if (ctr + start <= beamData.CellAmplitudes.Length)
                                    {
                                        pixels[ctr] = DataToPixelCoordinates(cosineOffset + cosineScale * (ctr + start), (beamData.CellAmplitudes[ctr + start] - noise) * dbScale + dbOffset, dataRect, outputRect);
                                    }
                                }
                                using (var pen = new Pen(color, 2) { LineJoin = LineJoin.Round })
                                {
                                    renderer.CheckCoordinatesAndDrawPolyline(pen, pixels);
                                }

                            }
                        }

                        // Amplitude mode plots the raw cell amplitude against the same range axis,
                        // with no noise or dB conversion.
                        if (_profileVariable == ChannelCheckAxisLabelEnum.Amplitude)
                        {
                            if (beamData.BeamNumber < 2 )
                            {
                                using (var pen = new Pen(color, 2) { LineJoin = LineJoin.Round })
                                {
                                    renderer.CheckCoordinatesAndDrawPolyline(pen, beamData.CellAmplitudes
                                        .Select((amplitude, index) => DataToPixelCoordinates(cosineOffset + cosineScale * index, amplitude, dataRect, outputRect)).ToArray());
                                }
                                
                            }
                            else // for amplitude V1 and amplitude V2 beams
                            {
                                // Same leading-cell skip as in the SNR branch, so beam numbers 2
                                // and above start at their first cell above 0.1.
                                var start = 0;
                                for (var ctr = 0; ctr < beamData.CellAmplitudes.Length; ctr++)
                                {
                                    if (beamData.CellAmplitudes[ctr] > .1)
                                    {
                                        start = ctr;
                                        break;
                                    }
                                }
                                var numberToProcess = beamData.CellAmplitudes.Length - start;
                                var pixels = new PointF[numberToProcess];
                                for (var ctr = 0; ctr < numberToProcess; ctr++)
                                {
                                    if (ctr + start <= beamData.CellAmplitudes.Length)
                                    {
                                        pixels[ctr] = DataToPixelCoordinates(cosineOffset + cosineScale * (ctr + start), beamData.CellAmplitudes[ctr + start], dataRect, outputRect);
                                    }
                                }
                                using (var pen = new Pen(color, 2) { LineJoin = LineJoin.Round })
                                {
                                    renderer.CheckCoordinatesAndDrawPolyline(pen, pixels);
                                }

                            }
                        }
                     }

                    // The fitted reference curve is computed only when both integrated-velocity
                    // cell bounds are real numbers greater than 0.
                    if (isFirst && (!Double.IsNaN(beamData.IntegratedVelocityCellStart)) && (!Double.IsNaN(beamData.IntegratedVelocityCellEnd)) &&
                        beamData.IntegratedVelocityCellStart > 0 && beamData.IntegratedVelocityCellEnd > 0)
                    {
                        // Both references point at the current beam, so every two-beam average
                        // below reduces to this beam's own value; for example, cos0 becomes
                        // thetaBeam × RangeOffset.
                        lastValidBeam = (ChannelCheckBeamData)beamData;
                        lastValidBeam2 = (ChannelCheckBeamData)beamData;

                        // Beam 2 is excluded, and at least two cells are required.
                        if ((beamData.BeamNumber != 2) && (lastValidBeam != null) && (lastValidBeam2 != null) && (lastValidBeam.CellAmplitudes.Length > 1) &&
                            (lastValidBeam2.CellAmplitudes.Length > 1))
                        {
                            // The fit is sampled at a compressed spacing: x0 = offset + scale and
                            // dx = 0.28 × scale. For example, offset 0.5 and scale 1 give samples
                            // at 1.5, 1.78, 2.06, and so on.
                            const double adjustForRangeScaleUsedInPeakFind = 0.14;
                            var x0 = (float)(lastValidBeam.RangeOffset + lastValidBeam.RangeScale);
                            var dx = (float)(lastValidBeam.RangeScale * 2 * adjustForRangeScaleUsedInPeakFind);
                            var ncells = lastValidBeam.CellAmplitudes.Length;
                            var thetaBeam = (System.Math.Cos(lastValidBeam.BeamAngle) + System.Math.Cos(lastValidBeam2.BeamAngle)) / 2;
                            var cos0 = (thetaBeam * lastValidBeam.RangeOffset + thetaBeam * lastValidBeam2.RangeOffset) / 2;
                            var coseta = (thetaBeam * lastValidBeam.RangeScale + thetaBeam * lastValidBeam2.RangeScale) / 2;
                            var dbcound = (lastValidBeam.CountsToDbScale + lastValidBeam2.CountsToDbScale) / 2;
                            var counts0 = (lastValidBeam.CountsToDbOffset + lastValidBeam2.CountsToDbOffset) / 2;
                            var noisev = (lastValidBeam.Noise + lastValidBeam2.Noise) / 2;
                            var cellamp1 = lastValidBeam.CellAmplitudes;
                            var cellamp2 = lastValidBeam2.CellAmplitudes;
                            var s1 = 0;
                            var s2 = 10;
                            var sum1 = 0.0;
                            var sum2 = 0.0;
                            var maxvel = 0.0;
                            var amdirect = 0.0;
                            var jj = 0L;

                            var ampvector = new float[ncells];
                            var fitvector = new float[ncells];

                            var r = 0.0;

                            // For each cell, r = (x0 + j·dx) / thetaBeam, ampvector = −20·log10(r)
                            // − 2·absorb·r, and fitvector = ampvector / 0.14. For example, r = 10
                            // with absorb 0 gives −20 and about −142.86.
                            for (var j = 0; j < ncells; j++)
                            {
                                r = (x0 + j * dx) / thetaBeam;
                                ampvector[j] = (float)((-20 * System.Math.Log10(r)) - 2 * absorb * r);
                                fitvector[j] = (float)(1 / adjustForRangeScaleUsedInPeakFind) * ampvector[j];
                                // Only cells with index from s1 up to s2, here the first 10, feed
                                // the offset sums. A cell counts only when its scaled mean
                                // amplitude is above 5, and `jj` counts those cells.
                                if ((j >= s1) && (j < s2))
                                {
                                    var average = 0.0;
                                    var averageFit = 0.0;
                                    average += ((cellamp1[j]) * (1 / adjustForRangeScaleUsedInPeakFind));
                                    average += ((cellamp2[j]) * (1 / adjustForRangeScaleUsedInPeakFind));
                                    averageFit += (cellamp1[j]);
                                    averageFit += (cellamp2[j]);

                                    var average2 = (average / 2);
                                    var averageFit2 = (averageFit / 2);

                                    if (average2 > 5)
                                    {
                                        sum1 += (average2 - ampvector[j]);
                                        sum2 += (averageFit2 - fitvector[j]);
                                        jj++;
                                    }
                                }

                                // Over the same first 10 cells, `maxvel` keeps the largest amount
                                // by which a scaled amplitude exceeds ampvector, starting from 0.
                                // `amdirect` keeps the unscaled difference for that same cell.
                                if ((j >= s1) && (j < s2))
                                {
                                    if (((cellamp1[j]) * (1 / adjustForRangeScaleUsedInPeakFind)) - ampvector[j] > maxvel)
                                    {
                                        maxvel = ((cellamp1[j]) * (1 / adjustForRangeScaleUsedInPeakFind)) - ampvector[j];
                                        amdirect = cellamp1[j] - fitvector[j];
                                    }
                                    if (((cellamp2[j]) * (1 / adjustForRangeScaleUsedInPeakFind)) - ampvector[j] > maxvel)
                                    {
                                        maxvel = ((cellamp2[j]) * (1 / adjustForRangeScaleUsedInPeakFind)) - ampvector[j];
                                        amdirect = cellamp2[j] - fitvector[j];
                                    }
                                }
                            }
                            // Vertical shifts for the two curves. If no cell passed the above-5
                            // test, `jj` is 0, the sums are 0, and 0.0/0 makes both shifts NaN.
                            var compToMedDB = (-sum1 / jj - maxvel) / 2;
                            var compToMedCounts = (sum2 / jj + amdirect) / 2;

                            // The shifted curves are plotted at x = cos0 + coseta × j, which is
                            // the beam's own range spacing scaled by thetaBeam rather than the
                            // compressed sampling spacing.
                            var fitVectorPixels = new PointF[ncells];
                            var ampVectorPixels = new PointF[ncells];
                            for (var j = 0; j < ncells; j++)
                            {
                                ampvector[j] = ampvector[j] + (float)compToMedDB;
                                fitvector[j] = fitvector[j] + (float)compToMedCounts;
                                fitVectorPixels[j] = DataToPixelCoordinates(cos0 + coseta * j, fitvector[j], dataRect, outputRect);
                                ampVectorPixels[j] = DataToPixelCoordinates(cos0 + coseta * j, (fitvector[j] - noisev) * dbcound + counts0, dataRect, outputRect);
                            }

                            var penSinkingRate = new Pen(Color.Gray, 3f);

                            // The fitted curve is drawn for any profile variable other than SNR.
                            if (_profileVariable != ChannelCheckAxisLabelEnum.SNR)
                            {
                                renderer.CheckCoordinatesAndDrawPolyline(penSinkingRate, fitVectorPixels);
                            }
                            penSinkingRate.Dispose();
                        }
                    }

                        // Dashed vertical lines at the integrated-velocity start and end, spanning
                        // the full visible y range. These are drawn for every filtered beam,
                        // outside the checks above.
                        var dashedPen = new Pen(Color.Gray, 3f);
                        dashedPen.DashPattern = new float[] { 5.0F, 3.0F };
                        renderer.Graphics.DrawLine(dashedPen, DataToPixelCoordinates(beamData.IntegratedVelocityCellStart, dataRect.YMin, dataRect, outputRect), 
                            DataToPixelCoordinates(beamData.IntegratedVelocityCellStart, dataRect.YMax, dataRect, outputRect));
                        renderer.Graphics.DrawLine(dashedPen, DataToPixelCoordinates(beamData.IntegratedVelocityCellEnd, dataRect.YMin, dataRect, outputRect), 
                            DataToPixelCoordinates(beamData.IntegratedVelocityCellEnd, dataRect.YMax, dataRect, outputRect));


                        dashedPen.Dispose();

                        // Each beam's ruler row sits 2.5% of the y span lower per loop index. With
                        // y from 0 to 100, index 2 gives 95. Skipped beams still advance the
                        // index.
                        var altimeter = dataRect.YMax - ((dataRect.YMax - dataRect.YMin) * 0.025 * i);

                        var lightWeightPen = new Pen(Color.Cyan, 2);
                        // The ruler needs at least one cell, a cell count different from the last
                        // drawn beam, and a cell size differing by more than 0.01. The first beam
                        // is compared against 0 and 0.0.
                        if (beamData.NumberOfCells > 0 && Math.Abs(beamData.NumberOfCells - numberOfCellsColor) > 0 && Math.Abs(beamData.CellSize - cellSizeColor) > 0.01)
                        {
                            // Draws NumberOfCells + 1 tick marks at BlankingDistance + CellSize ×
                            // (k + 1), each 1/25 of the y span tall. Blanking 0.5, size 0.25 and 4
                            // cells give ticks at 0.75, 1.0, 1.25, 1.5 and 1.75.
                            for (int k = 0; k <= beamData.NumberOfCells; k++)
                            {
                                double pos1 = beamData.BlankingDistance + (beamData.CellSize * (k + 1));

                                renderer.Graphics.DrawLine(lightWeightPen, DataToPixelCoordinates(pos1, altimeter, dataRect, outputRect), DataToPixelCoordinates(pos1, altimeter - ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect));

                            }

                            // Thick bars along the top and bottom of the tick row, from the first
                            // tick to the last.
                            lightWeightPen.Width = 5;
                            renderer.Graphics.DrawLine(lightWeightPen, DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize, altimeter, dataRect, outputRect), DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize + (beamData.CellSize * beamData.NumberOfCells), altimeter, dataRect, outputRect));

                            renderer.Graphics.DrawLine(lightWeightPen, DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize, altimeter - ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect), DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize + (beamData.CellSize * beamData.NumberOfCells), altimeter - ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect));



                            lightWeightPen.Dispose();

                            var blackFont = new SolidBrush(Color.Black);

                            var dreab3 = new Font("Courier", 10);

                            // Cell numbers 1…N start inside each cell, offset by 0.3, 0.2 or 0.1
                            // cell widths for one-, two- or three-digit numbers so that wider
                            // labels start further left. Blanking 0.5, size 0.25 and q 3 give x
                            // 1.325.
                            for (int q = 1; q <= beamData.NumberOfCells; q++)
                            {
                                var dig = 0.3;
                                if (q > 9)
                                {
                                    dig = 0.2;
                                }
                                if (q > 99)
                                {
                                    dig = 0.1;
                                }
                                var qass = (beamData.BlankingDistance + dig * beamData.CellSize) + beamData.CellSize * q;
                                renderer.Graphics.DrawString(q.ToString(), dreab3, blackFont, DataToPixelCoordinates(qass, altimeter - .25 * ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect));
                            }
                            blackFont.Dispose();

                            // In Amplitude mode the ticks, the top bar and the labels are drawn a
                            // second time with new pens and brushes, and the channel-boundary
                            // marker follows.
                            if (_profileVariable == ChannelCheckAxisLabelEnum.Amplitude)
                            {
                                lightWeightPen.Dispose();

                                if (beamData.NumberOfCells > 0)
                                {
                                    lightWeightPen = new Pen(Color.Cyan, 2);
                                    for (int k = 0; k <= beamData.NumberOfCells; k++)
                                    {
                                        double pos1 = beamData.BlankingDistance + (beamData.CellSize * (k + 1));

                                        renderer.Graphics.DrawLine(lightWeightPen, DataToPixelCoordinates(pos1, altimeter, dataRect, outputRect),
                                            DataToPixelCoordinates(pos1, altimeter - ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect));

                                    }

                                    lightWeightPen.Width = 5;
                                    renderer.Graphics.DrawLine(lightWeightPen, DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize, altimeter, dataRect, outputRect),
                                        DataToPixelCoordinates(beamData.BlankingDistance + beamData.CellSize + (beamData.CellSize * beamData.NumberOfCells), altimeter, dataRect, outputRect));

                                    lightWeightPen.Dispose();

                                    blackFont = new SolidBrush(Color.Black);

                                    dreab3 = new Font("Courier", 10);
                                    for (int q = 1; q <= beamData.NumberOfCells; q++)
                                    {
                                        var dig = 0.3;
                                        if (q > 9)
                                        {
                                            dig = 0.2;
                                        }
                                        if (q > 99)
                                        {
                                            dig = 0.1;
                                        }
                                        var qass = (beamData.BlankingDistance + dig * beamData.CellSize) + beamData.CellSize * q;
                                        renderer.Graphics.DrawString(q.ToString(), dreab3, blackFont, DataToPixelCoordinates(qass, altimeter - .25 * ((dataRect.YMax - dataRect.YMin) / itemMax), dataRect, outputRect));
                                    }
                                    blackFont.Dispose();
                                }

                                // The boundary is drawn as a dotted black vertical line only when
                                // it is a real number no greater than the view model's
                                // DefaultMaxRange.
                                var locationOfChannelBoundary = GetLocationOfChannelBoundary(viewModel.ChannelShapeConfiguration);
                                if (!Double.IsNaN(locationOfChannelBoundary) && locationOfChannelBoundary <= viewModel.DefaultMaxRange)
                                {
                                    var moonWeightPen = new Pen(Color.Black, 3);
                                    moonWeightPen.DashPattern = new float[] { 1.0F, 1.0F };
                                    renderer.Graphics.DrawLine(moonWeightPen, DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMin, dataRect, outputRect),
                                        DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMax, dataRect, outputRect));
                                    moonWeightPen.Dispose();
                                }
                            }
                        }

                        // Amplitude mode adds a dashed horizontal noise line at each beam's Noise
                        // level. Beams 0, 1 and 2 use colour slots 0, 1 and 4, matching their
                        // curve colours.
                        if (_profileVariable == ChannelCheckAxisLabelEnum.Amplitude)
                        {
                            var noiseBeamColor = Color.FromArgb(PresentationConstants.BeamColors[0].ToArgb());
                            var noisePen = new Pen(noiseBeamColor, 1.5F);
                            noisePen.DashPattern = new float[] { 5.0F, 3.0F };

                            if (beamData.BeamNumber == 0)
                            {
                                renderer.Graphics.DrawLine(noisePen, DataToPixelCoordinates(dataRect.XMin, beamData.Noise, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, beamData.Noise, dataRect, outputRect));
                            }

                            if (beamData.BeamNumber == 1)
                            {
                                noisePen.Color = System.Drawing.Color.FromArgb(PresentationConstants.BeamColors[1].ToArgb());
                                renderer.Graphics.DrawLine(noisePen, DataToPixelCoordinates(dataRect.XMin, beamData.Noise, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, beamData.Noise, dataRect, outputRect));
                            }

                            if (beamData.BeamNumber == 2)
                            {
                                noisePen.Color = System.Drawing.Color.FromArgb(PresentationConstants.BeamColors[4].ToArgb());
                                renderer.Graphics.DrawLine(noisePen, DataToPixelCoordinates(dataRect.XMin, beamData.Noise, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, beamData.Noise, dataRect, outputRect));
                            }
                            noisePen.Dispose();
                        }

                        // Records this beam's layout so that the next beam's ruler check compares
                        // against it.
                        cellSizeColor = beamData.CellSize;
                        numberOfCellsColor = beamData.NumberOfCells;
                }
                }

                return renderer.ToBitmapSource();
            }
        }
        #endregion
        /// <summary>
        /// Returns the horizontal distance from the instrument to the opposite channel wall at the
        /// instrument's height, in display depth units. Irregular, None and any other channel
        /// type give NaN.
        /// </summary>
        private double GetLocationOfChannelBoundary(ChannelShapeConfiguration csc)
        {
            // Starts as NaN, which is also the result for any channel type the switch does not
            // set.
            double Rect_pos = double.NaN;

            switch (csc.ChannelType)
            {
                case ChannelType.RoundPipe:
                    {
                        // Z is used as the instrument's height and Y as its lateral position. The
                        // chord width at that height is 2·R·√(1 − (Z/R)²), with R as half the
                        // diameter. Diameter 2 and Z 0.6 give 1.6, and Y 0.3 gives 1.3. A height
                        // beyond R gives NaN, which hides the marker.
                        var inst_r = csc.ChannelInstrumentPosition.Z;
                        var inst_x = csc.ChannelInstrumentPosition.Y;
                        var d_pip = csc.ChannelPipeDiameter / 2;
                        var ykan = inst_r;
                        var bredd = 2 * d_pip * Math.Sqrt(1 - ykan / d_pip * (ykan / d_pip));
                        Rect_pos = bredd - inst_x;
                    }
                    break;
                case ChannelType.TrapezoidOpen:
                    {
                        var inst_r = csc.ChannelInstrumentPosition.Z;
                        var inst_x = csc.ChannelInstrumentPosition.Y;
                        // The side slope is depth ÷ (half top width − half bottom width), and yx
                        // is the horizontal widening at the instrument height. Bottom 2, top 4,
                        // depth 2 and Z 1 give yx 0.5 and m_wid 3; with Y 0.5 the result is 3.
                        var botwidth = csc.ChannelBottomWidth / 2;
                        var width = csc.ChannelTopWidth / 2;
                        var c1 = csc.ChannelDepth / (width - botwidth);
                        var yx = inst_r / c1;
                        var m_wid = csc.ChannelBottomWidth + (2 * yx);
                        Rect_pos = m_wid - inst_x + yx;
                    }
                    break;
                case ChannelType.TrapezoidClosed:
                    {
                        // The closed trapezoid uses the same formula as the open one.
                        var inst_r = csc.ChannelInstrumentPosition.Z;
                        var inst_x = csc.ChannelInstrumentPosition.Y;
                        var botwidth = csc.ChannelBottomWidth / 2;
                        var width = csc.ChannelTopWidth / 2;
                        var c1 = csc.ChannelDepth / (width - botwidth);
                        var yx = inst_r / c1;
                        var m_wid = csc.ChannelBottomWidth + (2 * yx);
                        Rect_pos = m_wid - inst_x + yx;
                    }
                    break;
                case ChannelType.IrregularPipe:
                    {
                        // Drops points with a NaN coordinate, then walks consecutive point pairs.
                        // A segment whose Z goes down through the instrument height sets the left
                        // wall, and one going up sets the right wall, each by linear
                        // interpolation. Later crossings overwrite earlier ones, and a wall with
                        // no crossing stays at 0.
                        var z = csc.ChannelCustomShape.Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.Z)).ToList();
                        var inst_x = csc.ChannelInstrumentPosition.Y;
                        var inst_r = csc.ChannelInstrumentPosition.Z;

                        double absoluteHeightFromWaterSurface = inst_r;
                        double leftWallPosition = 0;
                        double rightWallPosition = 0;

                        for (int i = 0; i < z.Count - 1; i++)
                        {
                            if (z[i].Z >= absoluteHeightFromWaterSurface && z[i + 1].Z <= absoluteHeightFromWaterSurface)
                            {
                                var uppermostYCommonBetweenPointAndSurfaceHeight = z[i].Y;
                                var uppermostZ = z[i].Z;
                                var lowermostYTouchingSurface = z[i + 1].Y;
                                var lowermostZ = z[i + 1].Z;

                                // Interpolation example: the segment (Y 0, Z 2) to (Y 1, Z 0) at
                                // height 1 gives slope −2, intercept 2 and a wall at Y 0.5.
                                var slope = (lowermostZ - uppermostZ) / (lowermostYTouchingSurface - uppermostYCommonBetweenPointAndSurfaceHeight);
                                var intercept = uppermostZ - slope * uppermostYCommonBetweenPointAndSurfaceHeight;
                                leftWallPosition = (absoluteHeightFromWaterSurface - intercept) / slope;
                            }

                            if (z[i].Z <= absoluteHeightFromWaterSurface && z[i + 1].Z >= absoluteHeightFromWaterSurface)
                            {
                                var uppermostYTouchingSurface = z[i].Y;
                                var lowermostYCommonBetweenPointAndSurfaceHeight = z[i + 1].Y;
                                var uppermostZ = z[i].Z;
                                var lowermostZ = z[i + 1].Z;

                                double slope = (lowermostZ - uppermostZ) / (lowermostYCommonBetweenPointAndSurfaceHeight - uppermostYTouchingSurface);
                                double intercept = uppermostZ - slope * uppermostYTouchingSurface;
                                rightWallPosition = (absoluteHeightFromWaterSurface - intercept) / slope;
                            }
                        }

                        // The channel width minus the instrument's distance to the near wall,
                        // where the near wall depends on survey origin and orientation. Walls at 0
                        // and 4 with Y 1 give 4 − 3 = 1 in the first branch and 4 − 1 = 3
                        // otherwise.
                        if ((csc.SurveyOrigin == SurveyOrigin.RightEdgeOfWater && csc.IqOrientation == IqOrientation.SideLookingRight) || (csc.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater && csc.IqOrientation == IqOrientation.SideLookingLeft))
                        {
                            Rect_pos = Math.Abs(rightWallPosition - leftWallPosition) - (rightWallPosition - inst_x);
                        }
                        else
                        {
                            Rect_pos = Math.Abs(rightWallPosition - leftWallPosition) - (inst_x - leftWallPosition);
                        }
                    }
                    break;
                case ChannelType.Irregular:
                    Rect_pos = double.NaN;
                    break;
                case ChannelType.None:
                    Rect_pos = double.NaN;
                    break;
            }
            // Results are computed in base units and converted to display depth units here, the
            // same units as the range axis.
            return PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(Rect_pos);
        }
    }
}
