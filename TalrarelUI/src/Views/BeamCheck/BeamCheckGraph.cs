/*
 * Draws the beam check profile graph as a bitmap, with one polyline per beam against range in
 * either SNR or raw amplitude mode. The constructor works out a working frequency from the
 * connected device, or from the loaded beam data, and sets the initial content bounds from
 * view-model limits. RenderFrame reads the view model's beam data each time it is called and draws
 * several layers. These are the beam curves, a theoretical decay curve fitted to the first two
 * beams, dashed cell-range lines, numbered cell markers and a channel-boundary line.
 * GetLocationOfChannelBoundary turns the channel shape configuration into the range at which that
 * boundary line is placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrarel.UI.Utilities.D3;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Drawing;
using Talrarel.BusinessLogic;
using Microsoft.Research.DynamicDataDisplay;
using Talrarel.Globals;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals.Structures;
using System.Drawing.Drawing2D;

namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// Plot layer whose content bounds come from the view model at construction and whose image is
    /// rebuilt from the view model's current BeamData on every RenderFrame call.
    /// </summary>
    public sealed class BeamCheckGraph : CustomGraphBase
	{
		#region Members
		/// <summary>
		/// Read on every frame, so the curves follow whatever BeamData and cell settings the view
		/// model holds at render time.
		/// </summary>
		private readonly BeamCheckViewModel _viewModel;
		/// <summary>
		/// Chooses between SNR and amplitude drawing in RenderFrame, and which extra layers are
		/// drawn after the beam loop.
		/// </summary>
		private BeamCheckXAxis _profileVariable;
		/// <summary>
		/// Fixed once in the constructor and only read afterwards, in the attenuation term of the
		/// theoretical curve.
		/// </summary>
		private float _frequency; 
		#endregion //Members

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="viewModel">Beam Check ViewModel</param>
		/// <param name="profileVariable">Beam Check X axis enumeration</param>
		public BeamCheckGraph(BeamCheckViewModel viewModel, BeamCheckXAxis profileVariable)
		{
			_viewModel = viewModel;
			_profileVariable = profileVariable;
            double amplitudeMaximumDefault = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6.0);
			double minimumRange = 0d;
            int amplitudeMaxSnr = _viewModel.MaxSnr;
            int amplitudeMinSnr = _viewModel.MinSnr;
            float frequency = (float)(3000.0);

            if (_viewModel.AppContext.Connection != null)
            {
                // SystemFrequency is divided by 1000, so a device reporting 1000000 gives 1000,
                // which is below both 3000 and 1500 and lands in the 120 branch.
                frequency = (float)(_viewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.BeamInfo[0].SystemFrequency / 1000.0);

                // The two checks are not exclusive. A frequency below 1500 first takes the 20
                // value and then has it replaced by 120.
                if (frequency < 3000.0f)
                {
                    amplitudeMaximumDefault = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(20.0);
                }
                if (frequency < 1500.0f)
                {
                    amplitudeMaximumDefault = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(120.0);
                }
            }
            else
            {
                // With no connection, the range extent is the cell count times the cell size of
                // beam 0. For example, 30 cells of 1.0 give 30, which exceeds 25 and drops the
                // assumed frequency from 3000 to 1500.
                amplitudeMaximumDefault = _viewModel.BeamData[0].CellAmplitudes.Length * _viewModel.BeamData[0].RangeScale;

                if (amplitudeMaximumDefault > 25.0)
                {
                    frequency = (float)(1500.0);
                }
            }
            _frequency = frequency;	

			// Both branches take the range limits from the SNR range properties. Only the vertical
			// limits differ between amplitude and SNR mode.
			if (profileVariable == BeamCheckXAxis.Amplitude)
			{
				amplitudeMaxSnr = _viewModel.MaxAmp;
				amplitudeMinSnr = _viewModel.MinAmp;
                amplitudeMaximumDefault = _viewModel.MaxRangeSnr;
                minimumRange = _viewModel.MinRangeSnr;
			}
			else
			{
				amplitudeMaxSnr = _viewModel.MaxSnr;
				amplitudeMinSnr = _viewModel.MinSnr;
                amplitudeMaximumDefault = _viewModel.MaxRangeSnr;
                minimumRange = _viewModel.MinRangeSnr;
			}

            // An upper limit above 1000 is clamped to 1000. A negative one is also replaced by
            // 1000 rather than by 0.
            if (amplitudeMaxSnr > 1000)
                amplitudeMaxSnr = 1000;

           if (amplitudeMaxSnr < 0)
                amplitudeMaxSnr = 1000; 

			// DataRect is built as (xMin, yMin, width, height). In range mode, range runs along X
			// and the value along Y. Otherwise the two are swapped, so the value span becomes the
			// width and the range becomes the height.
			if(_viewModel.BeamCheckXAxis == BeamCheckXAxis.Range)
			{
                SetValue(Viewport2D.ContentBoundsProperty, new DataRect(minimumRange, (double)(amplitudeMinSnr), amplitudeMaximumDefault, (double)(amplitudeMaxSnr - amplitudeMinSnr)));
			}
			else
			{
				SetValue(Viewport2D.ContentBoundsProperty, new DataRect((double)(amplitudeMinSnr), 0d, (double)(amplitudeMaxSnr - amplitudeMinSnr), amplitudeMaximumDefault));
			}
		}

		/// <summary>
		/// This method does the actual rendering for the current dataRect and outputRect
		/// </summary>
		/// <param name="dataRect">The current dataRect - this specifies the range of the graph</param>
		/// <param name="outputRect">The current outputRect - specifies coordinates where the image is placed</param>
		/// <returns>The rendered image as a WPF BitmapSource</returns>
		protected override BitmapSource RenderFrame(DataRect dataRect, Rect outputRect)
		{
            // A zero-size or one-pixel target yields a blank image without touching the beam data.
            if (outputRect.Width <= 1 || outputRect.Height <= 1)
			{
				return NewBlankImage();
			}

            BeamCheckViewModel vm = _viewModel;
            BeamData[] currentBeams = vm.BeamData;
            if (currentBeams == null)
			{
				return NewBlankImage();
			}

            // Beams 0 and 1 are read before the loop and used as the reference pair for the
            // theoretical curve. BeamData therefore needs at least two entries.
            BeamData beam1 = currentBeams[0];
            BeamData beam2 = currentBeams[1];

			double cellBegin = 0d;
			double cellEnd = 0d;
			double cellSize = 0d;
			int cellCount = 0;
			double blankingdistance = 0d;

			float amp_scale = 0;

			// While this stays true, beams at index 2 and 3 are skipped and the theoretical curve
			// is considered on every pass.
			bool useDefaultAttenuationAndAmpScale = true;
			// Cell marker ticks are one twenty-fifth of the visible Y span. For example, a span
			// from 0 to 100 gives ticks 4 units tall.
			double cellMarkerHeightDivisor = 25d;

            cellBegin = vm.CellBegin;
            cellEnd = vm.CellEnd;

			cellSize = vm.CellSize;
			cellCount = vm.CellCount;
			blankingdistance = vm.BlankingDistance;

			// sanity check: the above probably wont ever be NaN, but it can't hurt
			if (double.IsNaN(cellBegin))
				cellBegin = 0;
			if (double.IsNaN(cellEnd))
				cellEnd = 0;

			double alpha;
			double density = 1000d;
			double soundSpeed = 1461d;
			double shearViscosity = 0.0012;
			double bulkViscosity = 0.0033;
			double magnesiumCoefficient = 2.03e-05;
			double boricCoefficient = 0.00012;
			double depth = 0.1;
			double relaxationFrequencyMg = 100d;
			double relaxationFrequencyB = 1.2;
			double sqrFrequency = _frequency * _frequency;
			double cubeSoundSpeed = soundSpeed * soundSpeed * soundSpeed;
			double sqrRelaxationFrequencyMg = relaxationFrequencyMg * relaxationFrequencyMg;
			double sqrRelaxationFrequencyB = relaxationFrequencyB * relaxationFrequencyB;
			// Attenuation coefficient built from a viscous term that grows with frequency squared
			// plus two relaxation terms. Because amp_scale is 0, the magnesium relaxation term is
			// multiplied out and only the viscous and boric terms contribute.
			alpha = 1.71e+08 * (4.0 / 3.0 * shearViscosity + bulkViscosity) * sqrFrequency / (density * cubeSoundSpeed)
				+ amp_scale * magnesiumCoefficient * relaxationFrequencyMg * sqrFrequency / (sqrFrequency + sqrRelaxationFrequencyMg) * (1d - 0.00123 * depth)
				+ boricCoefficient * relaxationFrequencyB * sqrFrequency / (sqrFrequency + sqrRelaxationFrequencyB);

			// The renderer's size is rounded up to whole pixels. The using block disposes it after
			// the bitmap source has been taken from it.
			using (BitmapRenderer bitmapRenderer = new BitmapRenderer((int)Math.Ceiling(outputRect.Width), (int)Math.Ceiling(outputRect.Height)))
			{
				for (int i = 0; i < currentBeams.Length; i++)
				{
					if (!useDefaultAttenuationAndAmpScale || (i != 2 && i != 3))
					{
						BeamData beam = currentBeams[i];
						if (beam != null)
						{
							double rangeOffset = beam.RangeOffset;
							double rangeScale = beam.RangeScale;
							double countsToDbScale = beam.CountsToDbScale;
							double countsToDbOffset = beam.CountsToDbOffset;
							double noise = beam.Noise;

							// Each beam's colour comes from PresentationConstants.BeamColors at
							// the beam's own index, so that table must have an entry for every
							// drawn beam.
							Color nativeColor = Color.FromArgb(ColorHelper.ToArgb(PresentationConstants.BeamColors[i]));

							float[] array = beam.CellAmplitudes;
							if (useDefaultAttenuationAndAmpScale)
							{
								if (_profileVariable == BeamCheckXAxis.SNR)
								{
                                    if (i < 4)
                                    {
                                        using (Pen greenPen = new Pen(nativeColor, 2))
                                        {
                                            greenPen.LineJoin = LineJoin.Round;
                                            // SNR is (counts − noise) × CountsToDbScale +
                                            // CountsToDbOffset. For example, 60 counts with noise
                                            // 20, scale 0.43 and offset 0 plot at 17.2. The X
                                            // position is the range offset plus range scale times
                                            // cell index.
                                            bitmapRenderer.CheckCoordinatesAndDrawPolyline(greenPen, array.Select((snr, index) => DataToPixelCoordinates(rangeOffset + rangeScale * index, (snr - noise) * countsToDbScale + countsToDbOffset, dataRect, outputRect)).ToArray());
                                        }
                                    }
                                    else                    //for DMWF cellwise profiles
                                    {
                                        // For beams from index 4 on, leading cells at or below 0.1
                                        // are left off the curve. If no cell exceeds 0.1,
                                        // start_cell stays 0 and the whole profile is drawn.
                                        int start_cell = 0;

                                        for (int index = 0; index < beam.CellAmplitudes.Length; index++)
                                        {
                                            if (beam.CellAmplitudes[index] > 0.1)
                                            {
                                                start_cell = index;
                                                break;
                                            }
                                        }
                                        // For example, amplitudes [0, 0, 3, 5] give start_cell 2,
                                        // so two points are drawn at cell indices 2 and 3.
                                        int array_size = beam.CellAmplitudes.Length - start_cell;

                                        PointF[] pOut = new PointF[array_size];

                                        for (int index = 0; index < array_size; index++)
                                        {
                                            if (index + start_cell <= beam.CellAmplitudes.Length)
                                            {
                                                pOut[index] = DataToPixelCoordinates(rangeOffset + rangeScale * (index + start_cell), (beam.CellAmplitudes[index + start_cell] - noise) * countsToDbScale + countsToDbOffset, dataRect, outputRect);
                                            }
                                        }

                                        using (Pen greenPen = new Pen(nativeColor, 2))
                                        {
                                            greenPen.LineJoin = LineJoin.Round;
                                            bitmapRenderer.CheckCoordinatesAndDrawPolyline(greenPen, pOut);
                                        }
                                    }
								}
								if (_profileVariable == BeamCheckXAxis.Amplitude)
								{

                                    if (i < 4)
                                    {
                                        using (Pen greenPen = new Pen(nativeColor, 2))
                                        {
                                            greenPen.LineJoin = LineJoin.Round;
                                            // In amplitude mode the raw counts are plotted
                                            // directly, with no noise subtraction or dB
                                            // conversion.
                                            bitmapRenderer.CheckCoordinatesAndDrawPolyline(greenPen, array.Select((amplitude, index) => DataToPixelCoordinates(rangeOffset + rangeScale * index, amplitude, dataRect, outputRect)).ToArray());
                                        }
                                    }
                                    else                    // for DMWF cellwise profiles
                                    {
                                        // Same leading-cell trimming as in SNR mode, but the
                                        // plotted values are raw counts.
                                        int start_cell = 0;

                                        for (int index = 0; index < beam.CellAmplitudes.Length; index++)
                                        {
                                            if (beam.CellAmplitudes[index] > 0.1)
                                            {
                                                start_cell = index;
                                                break;
                                            }
                                        }

                                        int array_size = beam.CellAmplitudes.Length - start_cell;

                                        PointF[] pOut = new PointF[array_size];

                                        for (int index = 0; index < array_size; index++)
                                        {
                                            if (index + start_cell <= beam.CellAmplitudes.Length)
                                            {
                                                pOut[index] = DataToPixelCoordinates(rangeOffset + rangeScale * (index + start_cell), beam.CellAmplitudes[index + start_cell], dataRect, outputRect);
                                            }
                                        }

                                        using (Pen greenPen = new Pen(nativeColor, 2))
                                        {
                                            greenPen.LineJoin = LineJoin.Round;
                                            bitmapRenderer.CheckCoordinatesAndDrawPolyline(greenPen, pOut);
                                        }
                                    }

								}
							}

							// theoretical decay curve fitted to the first cells of beams 1 and 2
							if (useDefaultAttenuationAndAmpScale && !double.IsNaN(cellBegin) && !double.IsNaN(cellEnd) && cellBegin > 0d && cellEnd > 0d && beam1 != null && beam2 != null)
							{
								double scaleFactor = 0.14;
								float firstRange = (float)(beam1.RangeOffset + beam1.RangeScale);
								// Points are spaced at 0.28 of beam 1's cell size. The curve has
								// beam 1's cell count, and X positions are later computed from the
								// averaged geometry of both beams.
								float rangeStep = (float)(beam1.RangeScale * 2d * scaleFactor);
								int count = beam1.CellAmplitudes.Length;
								// Averaging the cosines of both beam angles projects slant range
								// onto the axis plotted. Dividing by this cosine later converts
								// plotted distance back into slant range.
								double cosine = (Math.Cos(beam1.BeamAngle) + Math.Cos(beam2.BeamAngle)) / 2d;
								double averageRangeOffset = (cosine * beam1.RangeOffset + cosine * beam2.RangeOffset) / 2d;
								double averageRangeScale = (cosine * beam1.RangeScale + cosine * beam2.RangeScale) / 2d;
								double averageDbScale = (beam1.CountsToDbScale + beam2.CountsToDbScale) / 2d;
								double averageDbOffset = (beam1.CountsToDbOffset + beam2.CountsToDbOffset) / 2d;
								double averageNoise = (beam1.Noise + beam2.Noise) / 2d;
								float[] amplitudes1 = beam1.CellAmplitudes;
								float[] amplitudes2 = beam2.CellAmplitudes;
								double sumDifferenceDb = 0d;
								double sumDifferenceCounts = 0d;
								double maxDifferenceDb = 0d;
								double maxDifferenceCounts = 0d;
								long fitCount = 0L;
								float[] theoreticalDb = new float[count];
								float[] theoreticalCounts = new float[count];
								double range = 0d;
								for (int cell = 0; cell < count; cell++)
								{
									range = (firstRange + cell * rangeStep) / cosine;
									// The model is spreading loss of 20·log10(range) plus two-way
									// absorption of 2·alpha·range. For example, a range of 10
									// gives −20 − 20·alpha.
									theoreticalDb[cell] = (float)(-20d * Math.Log10(range) - 2d * alpha * range);
									theoreticalCounts[cell] = (float)(1d / scaleFactor) * theoreticalDb[cell];
									// Only the first ten cells take part in the fit. Both beams'
									// amplitude arrays are indexed by the same cell, so each needs
									// at least as many of those first cells as beam 1.
									if (cell >= 0 && cell < 10)
									{
										double sumDb = 0d;
										double sumCounts = 0d;
										// Counts are scaled by 1/0.14 to compare with the dB
										// model. A cell enters the average offset only when the
										// two beams' scaled mean exceeds 5.
										sumDb += amplitudes1[cell] * (1d / scaleFactor);
										sumDb += amplitudes2[cell] * (1d / scaleFactor);
										sumCounts += amplitudes1[cell];
										sumCounts += amplitudes2[cell];
										double meanDb = sumDb / 2d;
										double meanCounts = sumCounts / 2d;
										if (meanDb > 5d)
										{
											sumDifferenceDb += meanDb - theoreticalDb[cell];
											sumDifferenceCounts += meanCounts - theoreticalCounts[cell];
											fitCount++;
										}
									}
									if (cell >= 0 && cell < 10)
									{
										// Tracks the largest excess of either beam over the model
										// within the first ten cells, together with that cell's
										// excess in counts.
										if (amplitudes1[cell] * (1d / scaleFactor) - theoreticalDb[cell] > maxDifferenceDb)
										{
											maxDifferenceDb = amplitudes1[cell] * (1d / scaleFactor) - theoreticalDb[cell];
											maxDifferenceCounts = amplitudes1[cell] - theoreticalCounts[cell];
										}
										if (amplitudes2[cell] * (1d / scaleFactor) - theoreticalDb[cell] > maxDifferenceDb)
										{
											maxDifferenceDb = amplitudes2[cell] * (1d / scaleFactor) - theoreticalDb[cell];
											maxDifferenceCounts = amplitudes2[cell] - theoreticalCounts[cell];
										}
									}
								}
								// The curve is shifted by half of a combination of the mean offset
								// and the peak excess. The dB and counts shifts use opposite signs
								// for the mean term, and only the counts values are plotted below.
								double dbShift = (-sumDifferenceDb / fitCount - maxDifferenceDb) / 2d;
								double countsShift = (sumDifferenceCounts / fitCount + maxDifferenceCounts) / 2d;
								PointF[] amplitudePoints = new PointF[count];
								PointF[] snrPoints = new PointF[count];
								for (int cell = 0; cell < count; cell++)
								{
									theoreticalDb[cell] += (float)dbShift;
									theoreticalCounts[cell] += (float)countsShift;
									amplitudePoints[cell] = DataToPixelCoordinates(averageRangeOffset + averageRangeScale * cell, theoreticalCounts[cell], dataRect, outputRect);
									// SNR points pass the fitted counts through the same noise and
									// dB conversion as the beam curves, using values averaged over
									// beams 1 and 2.
									snrPoints[cell] = DataToPixelCoordinates(averageRangeOffset + averageRangeScale * cell, (theoreticalCounts[cell] - averageNoise) * averageDbScale + averageDbOffset, dataRect, outputRect);
								}
								Pen theoreticalPen = new Pen(Color.Gray, 3);
								if (_profileVariable == BeamCheckXAxis.SNR)
								{
									bitmapRenderer.CheckCoordinatesAndDrawPolyline(theoreticalPen, snrPoints);
								}
								else
								{
									bitmapRenderer.CheckCoordinatesAndDrawPolyline(theoreticalPen, amplitudePoints);
								}
								theoreticalPen.Dispose();
							}

							// Dashed vertical lines mark cellBegin and cellEnd across the full
							// visible Y span. These are drawn once per rendered beam.
							Pen cellRangePen = new Pen(Color.Gray, 3);
							cellRangePen.DashPattern = new float[]
							{
								5f,
								3f
							};
							bitmapRenderer.Graphics.DrawLine(cellRangePen, DataToPixelCoordinates(cellBegin, dataRect.YMin, dataRect, outputRect), DataToPixelCoordinates(cellBegin, dataRect.YMax, dataRect, outputRect));
							bitmapRenderer.Graphics.DrawLine(cellRangePen, DataToPixelCoordinates(cellEnd, dataRect.YMin, dataRect, outputRect), DataToPixelCoordinates(cellEnd, dataRect.YMax, dataRect, outputRect));
							cellRangePen.Dispose();

							if (cellCount > 0)
							{
								Pen cellDelimPen = new Pen(Color.Cyan, 2);
								// Draws cellCount + 1 ticks at blanking + cellSize·(n + 1). For
								// example, blanking 0.2, cellSize 0.5 and 3 cells give ticks at
								// 0.7, 1.2, 1.7 and 2.2, so the marked cells span from the first
								// tick to the last.
								for (int cellNum = 0; cellNum <= cellCount; cellNum++)
								{
									double loc = blankingdistance + cellSize * (cellNum + 1);
									bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(loc, dataRect.YMax, dataRect, outputRect), DataToPixelCoordinates(loc, dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect));
								}
								// The same pen is widened to draw thick bars along the top and
								// bottom of the tick band, covering every cell.
								cellDelimPen.Width = 5;
								bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(blankingdistance + cellSize, dataRect.YMax, dataRect, outputRect), DataToPixelCoordinates(blankingdistance + cellSize + (cellSize * cellCount), dataRect.YMax, dataRect, outputRect));
								bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(blankingdistance + cellSize, dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect), DataToPixelCoordinates(blankingdistance + cellSize + (cellSize * cellCount), dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect));
								cellDelimPen.Dispose();

								SolidBrush numberBrush = new SolidBrush(Color.Black);
								Font numberFont = new Font("Courier", 10);
								for (int cellNum = 1; cellNum <= cellCount; cellNum++)
								{
									// Label n sits inside cell n, 0.3 of a cell past its left
									// tick. Two- and three-digit numbers start further left so
									// that wider text still fits in the cell.
									double textPlacementX = 0.3;
									if (cellNum > 9)
										textPlacementX = 0.2;
									if (cellNum > 99)
										textPlacementX = 0.1;
									double loc = blankingdistance + textPlacementX * cellSize + cellSize * cellNum;
									// Text is anchored at one quarter of the tick height below the
									// top edge of the plot.
									bitmapRenderer.Graphics.DrawString(cellNum.ToString(), numberFont, numberBrush, DataToPixelCoordinates(loc, dataRect.YMax - (.25 * ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor)), dataRect, outputRect));
								}
								numberBrush.Dispose();
							}

							double locationOfChannelBoundary = GetLocationOfChannelBoundary(vm.ChannelShapeConfiguration);
							// A NaN from GetLocationOfChannelBoundary, or a boundary beyond the
							// view model's default maximum range, suppresses the line.
							if (!double.IsNaN(locationOfChannelBoundary) && locationOfChannelBoundary <= vm.DefaultMaxRange)
							{
								Pen channelBoundaryPen = new Pen(Color.Black, 3);
								channelBoundaryPen.DashPattern = new float[]
								{
									1f,
									1f
								};
								bitmapRenderer.Graphics.DrawLine(channelBoundaryPen, DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMin, dataRect, outputRect), DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMax, dataRect, outputRect));
								channelBoundaryPen.Dispose();
							}
						}
					}
				}
				// Amplitude mode adds layers once after the beam loop. Dashed horizontal noise
				// levels are drawn for beams 1 and 2 in their colours, and the vb level in the
				// colour at BeamColors index 4.
				if (_profileVariable == BeamCheckXAxis.Amplitude)
				{
					Color beam1Color = Color.FromArgb(ColorHelper.ToArgb(PresentationConstants.BeamColors[0]));
					Color beam2Color = Color.FromArgb(ColorHelper.ToArgb(PresentationConstants.BeamColors[1]));
					Color vbColor = Color.FromArgb(ColorHelper.ToArgb(PresentationConstants.BeamColors[4]));
					using (Pen dashedPen = new Pen(beam1Color, 1.5f))
					{
						dashedPen.DashPattern = new float[]
						{
							5f,
							3f
						};
						bitmapRenderer.Graphics.DrawLine(dashedPen, DataToPixelCoordinates(dataRect.XMin, vm.NoiseBeam1, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, vm.NoiseBeam1, dataRect, outputRect));
						dashedPen.Color = beam2Color;
						bitmapRenderer.Graphics.DrawLine(dashedPen, DataToPixelCoordinates(dataRect.XMin, vm.NoiseBeam2, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, vm.NoiseBeam2, dataRect, outputRect));
						dashedPen.Color = vbColor;
						bitmapRenderer.Graphics.DrawLine(dashedPen, DataToPixelCoordinates(dataRect.XMin, vm.NoiseVb, dataRect, outputRect), DataToPixelCoordinates(dataRect.XMax, vm.NoiseVb, dataRect, outputRect));
						dashedPen.Dispose();
					}
					// Repeats the cell markers and channel boundary over the noise lines, so in
					// amplitude mode they end up on top of everything.
					if (cellCount > 0)
					{
						using (Pen cellDelimPen = new Pen(Color.Cyan, 2))
						{
							for (int cellNum = 0; cellNum <= cellCount; cellNum++)
							{
								double loc = blankingdistance + cellSize * (cellNum + 1);
								bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(loc, dataRect.YMax, dataRect, outputRect), DataToPixelCoordinates(loc, dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect));
							}
							cellDelimPen.Width = 5;
							bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(blankingdistance + cellSize, dataRect.YMax, dataRect, outputRect), DataToPixelCoordinates(blankingdistance + cellSize + (cellSize * cellCount), dataRect.YMax, dataRect, outputRect));
							bitmapRenderer.Graphics.DrawLine(cellDelimPen, DataToPixelCoordinates(blankingdistance + cellSize, dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect), DataToPixelCoordinates(blankingdistance + cellSize + (cellSize * cellCount), dataRect.YMax - ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor), dataRect, outputRect));
							cellDelimPen.Dispose();

							SolidBrush numberBrush = new SolidBrush(Color.Black);
							Font numberFont = new Font("Courier", 10);
							for (int cellNum = 1; cellNum <= cellCount; cellNum++)
							{
								double textPlacementX = 0.3;
								if (cellNum > 9)
									textPlacementX = 0.2;
								if (cellNum > 99)
									textPlacementX = 0.1;
								double loc = blankingdistance + textPlacementX * cellSize + cellSize * cellNum;
								bitmapRenderer.Graphics.DrawString(cellNum.ToString(), numberFont, numberBrush, DataToPixelCoordinates(loc, dataRect.YMax - (.25 * ((dataRect.YMax - dataRect.YMin) / cellMarkerHeightDivisor)), dataRect, outputRect));
							}
							numberBrush.Dispose();
						}
					}

					double locationOfChannelBoundary = GetLocationOfChannelBoundary(vm.ChannelShapeConfiguration);
					if (!double.IsNaN(locationOfChannelBoundary) && locationOfChannelBoundary <= vm.DefaultMaxRange)
					{
						using (Pen channelBoundaryPen = new Pen(Color.Black, 3))
						{
							channelBoundaryPen.DashPattern = new float[]
							{
								1f,
								1f
							};
							bitmapRenderer.Graphics.DrawLine(channelBoundaryPen, DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMin, dataRect, outputRect), DataToPixelCoordinates(locationOfChannelBoundary, dataRect.YMax, dataRect, outputRect));
							channelBoundaryPen.Dispose();
						}
					}
				}
				// Converts the drawn GDI bitmap into the WPF BitmapSource returned to the base
				// class, before the renderer is disposed.
				return bitmapRenderer.ToBitmapSource();
			}
		}

		private double GetLocationOfChannelBoundary(ChannelShapeConfiguration csc)
		{
			// This Method returns the recorded X-axis coordinate of the channel boundary OR the boat shadow edge based on configuration.  
			// It takes the beam angle into consideration.  The channel boundary position is plotted with respect to the beam's transmit edge.
			double result = double.NaN;
			// The position's Y component is used as the horizontal distance across the channel,
			// and Z as the instrument depth.
			double instrumentDepth = csc.ChannelInstrumentPosition.Z;
			double instrumentX = csc.ChannelInstrumentPosition.Y;
			switch (csc.ChannelType)
			{
				case ChannelType.RoundPipe:
					{
						//Pipe Channel is round
						double radius = csc.ChannelPipeDiameter / 2;
						double z = instrumentDepth; //height along z axis- depth
						// Chord width of a circle at height z from its centre. For example, a
						// diameter of 2 with z = 0 gives x = 2. When |z| exceeds the radius, the
						// square root of a negative value is NaN, so no boundary is drawn.
						double x = (2 * radius * Math.Sqrt(((1 - ((z / radius) * (z / radius)))))); // x= 2*r*sqr(1-y^2/r^2) where y is the distance along the diameter (r is radius) 
						result = x - instrumentX;
						break;
					}

				case ChannelType.TrapezoidOpen:
					{
						//Channel is assumed to be symmetrical
						double MidX = csc.ChannelBottomWidth + ((csc.ChannelTopWidth - csc.ChannelBottomWidth) / 2);
						double TopX = csc.ChannelTopWidth;
						double Depth = csc.ChannelDepth;
						double m = (0 - Depth) / (MidX - TopX);													// (y2-y1)/(x2-x1)- y2=0 Because we Know that Here the Depth is Zero
						double z = instrumentDepth;																//calculating the z intercept (it is assumed to use the two lines starting at xMax at Depth=0, and a point at (x, depth)
						// When top and bottom widths are equal, MidX equals TopX and a nonzero
						// depth divided by zero gives an infinite slope. The wall is then vertical
						// at TopX.
						if (double.IsInfinity(m))
						{
							result = TopX - instrumentX; //m is infinite, that means this is a line going straight up and down
						}
						else
						{
							result = Math.Abs((z - Depth + (m * TopX)) / m) - instrumentX;							// use the y=mx+b equation to find the x intercept
						}
						break;
					}

				case ChannelType.TrapezoidClosed:
					{
						// Computed exactly as for the open trapezoid. Whether the channel is
						// closed does not change the boundary.
						double MidX = csc.ChannelBottomWidth + ((csc.ChannelTopWidth - csc.ChannelBottomWidth) / 2);
						double TopX = csc.ChannelTopWidth;
						double Depth = csc.ChannelDepth;
						double m = (0 - Depth) / (MidX - TopX);													// (y2-y1)/(x2-x1)- y2=0 Because we Know that Here the Depth is Zero
						double z = instrumentDepth;																//calculating the z intercept (it is assumed to use the two lines starting at xMax at Depth=0, and a point at (x, depth)
						if (double.IsInfinity(m))
						{
							result = TopX - instrumentX; //m is infinite, that means this is a line going straight up and down
						}
						else
						{
							result = Math.Abs((z - Depth + (m * TopX)) / m) - instrumentX;							// use the y=mx+b equation to find the x intercept
						}
						break;
					}

				case ChannelType.Irregular:
					{
						// Points with NaN Y or Z are removed before the segments are scanned.
						List<PositionYzz2> CustomPoints = csc.ChannelCustomShape.Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.Z)).ToList();

						double chanWidthXEdge = 0;
						double chanWidthXShadow = 0;

						// Each segment that crosses the instrument depth downward sets the edge
						// intercept, and each one that crosses it upward sets the shadow
						// intercept. A later matching segment overwrites an earlier one, and both
						// stay 0 if nothing crosses.
						for (int i = 1; i < CustomPoints.Count; i++)
						{
							if (CustomPoints[i - 1].Z >= instrumentDepth && CustomPoints[i].Z <= instrumentDepth)
							{
								double x1 = CustomPoints[i - 1].Y;
								double z1 = CustomPoints[i - 1].Z;
								double x2 = CustomPoints[i].Y;
								double z2 = CustomPoints[i].Z;
								double slope = (z2 - z1) / (x2 - x1); //(y2-y1)/(x2-x1)
								double zIntercept = z1 - (slope * x1); // y=mx + b, so we need to find b
								// A vertical segment would divide by zero, so its own X is used as
								// the intercept.
								chanWidthXEdge = (x2 == x1) ? x1 : (instrumentDepth - zIntercept) / slope; //x-intercept
							}

							if (CustomPoints[i - 1].Z <= instrumentDepth && CustomPoints[i].Z >= instrumentDepth)
							{
								double x1 = CustomPoints[i - 1].Y;
								double z1 = CustomPoints[i - 1].Z;
								double x2 = CustomPoints[i].Y;
								double z2 = CustomPoints[i].Z;
								double slope = (z2 - z1) / (x2 - x1); //(y2-y1)/(x2-x1)
								double zIntercept = z1 - (slope * x1); // y=mx + b, so we need to find b
								chanWidthXShadow = (x2 == x1) ? x1 : (instrumentDepth - zIntercept) / slope; //x-intercept
							}
						}

						// The result is the wetted width minus the instrument's distance from the
						// shadow side (survey origin and looking direction on the same bank) or
						// from the edge side otherwise. For example, edge 1, shadow 9 and
						// instrumentX 3 give 8 - 2 = 6 in the second case.
						if ((csc.SurveyOrigin == SurveyOrigin.RightEdgeOfWater && csc.IqOrientation == IqOrientation.SideLookingRight) || (csc.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater && csc.IqOrientation == IqOrientation.SideLookingLeft))
						{
							result = Math.Abs(chanWidthXShadow - chanWidthXEdge) - (chanWidthXShadow - instrumentX);
						}
						else
						{
							result = Math.Abs(chanWidthXShadow - chanWidthXEdge) - (instrumentX - chanWidthXEdge);
						}
						break;
					}

				case ChannelType.Equation:
					{
						result = double.NaN;             // No support for Sloping
						break;
					}

				case ChannelType.None:
					{
						result = double.NaN;                 // Do nothing
						break;
					}
			}
			// Every branch's result, NaN included, goes through the depth-unit conversion, so the
			// caller compares it in display units against DefaultMaxRange.
			return PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(result);
		}
	}
}
