/*
 * Validates a device configuration's channel geometry and side-looking cell settings. The helpers
 * read the configuration's ChannelShapeConfiguration and answer either with a bool or with a
 * localized message string, where null means the check passed. Regular shapes are tested with
 * closed-form geometry: a circle, an ellipse, or a trapezoid whose width is interpolated linearly
 * with depth. Irregular shapes first get bounding-box checks, then a polygon built from the custom
 * shape points is passed to GlobalUtilities.CheckPointInsidePolygon. The velocity-cell and
 * multi-cell checks test the instrument range (MaxRange plus 15%) and the IsIvcEndOk/IsIvcBeginOk
 * bounds before any geometry, and the class keeps no state between calls.
 */
using Talrarel.Globals;
using System;
using System.Linq;
using System.Windows;
using Localization = Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
	/// <summary>
	/// Stateless; every member is static and works only on the DeviceConfiguration or enum values
	/// passed in, so callers may run the checks in any order. The irregular-channel methods call
	/// Min, Max, First and Last on ChannelCustomShape, and these throw on an empty array;
	/// CheckIrregularChannelSize is the method that rejects arrays that are too short.
	/// </summary>
	public static class DeviceConfigurationHelper
	{
		/// <summary>
		/// Make sure instrument is located within a circular or trapezoid shaped channel, which makes it a crucial test
		/// for side-looking instruments.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool CheckInstrumentInsideRegularShapedChannel(DeviceConfiguration deviceConfiguration)
		{
			// Used only by the trapezoid side-looking branch: the channel width at the
			// instrument's depth, interpolated between bottom and top width.
			double width;
			// Despite its name, this holds the Y of the left wall at the instrument depth,
			// measured from the left end of the top edge. It is not an area.
			double area;
			// Channel types without a case here (Irregular, IrregularPipe, Equation, None) fall
			// through to the final return true, so this method only rejects positions for round,
			// ellipse and trapezoid channels.
			switch (deviceConfiguration.ChannelShapeConfiguration.ChannelType)
			{
				case ChannelType.RoundPipe:
					// Y is measured horizontally from the pipe's vertical centre line and Z upward
					// from the pipe bottom, so the circle's centre is (0, r).
					double pipeRadius = deviceConfiguration.ChannelShapeConfiguration.ChannelPipeDiameter * .5;
					// Distance from the centre (0, r) compared with the radius; points on the wall
					// count as inside. Example: diameter 2 gives r = 1, and position (0.6, 1.8)
					// gives sqrt(0.36 + 0.64) = 1, which is not greater than 1, so it passes.
					if (Math.Sqrt(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y * deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y
						+ (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - pipeRadius) * (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - pipeRadius)) > pipeRadius)
					{
						// Outside the circle.
						return false;
					}
					break;

				// Same frame as the round pipe, but with separate half-axes: a is half the width
				// and b is half the height, and the centre is at (0, b).
				case ChannelType.EllipsePipe:
					var pipeRadiusWidth = deviceConfiguration.ChannelShapeConfiguration.ChannelPipeWidth * .5;
					var pipeRadiusHeight = deviceConfiguration.ChannelShapeConfiguration.ChannelPipeHeight * .5;
					// A zero (or negative) width or height would divide by zero below, so such a
					// pipe rejects every position instead.
					if ((pipeRadiusWidth < double.Epsilon) || (pipeRadiusHeight < double.Epsilon))
					{
						return false;
					}
					// Standard ellipse test (Y/a)^2 + ((Z-b)/b)^2 <= 1. Example: width 4 and
					// height 2 give a = 2 and b = 1, and position (1, 1.5) gives 0.25 + 0.25 =
					// 0.5, which is inside.
					if ((deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y * deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y) / (pipeRadiusWidth * pipeRadiusWidth)
						+ (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - pipeRadiusHeight) * (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z - pipeRadiusHeight) / (pipeRadiusHeight * pipeRadiusHeight) > 1)
					{
						return false;
					}
					break;

				// Open and closed trapezoids share one geometric test; Z runs from 0 at the bottom
				// to ChannelDepth at the top.
				case ChannelType.TrapezoidClosed:
				case ChannelType.TrapezoidOpen:
					// The depth range is inclusive at both ends, so an instrument at exactly Z = 0
					// or Z = depth passes this step.
					if (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z < 0 ||
						deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z > deviceConfiguration.ChannelShapeConfiguration.ChannelDepth)
					{
						return false;
					}

					// The two instrument styles use different Y frames. Side-looking measures Y
					// from the left end of the top edge, while the other style centres Y on the
					// channel axis.
					if (deviceConfiguration.IsSideLooking)
					{
						// Linear interpolation: Z = 0 yields ChannelBottomWidth and Z =
						// ChannelDepth yields ChannelTopWidth. Example: top 10, bottom 4, depth 3
						// and Z = 1.5 give (15 + 6) / 3 = 7.
						width = (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z * deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth
							+ (deviceConfiguration.ChannelShapeConfiguration.ChannelDepth - deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z) * deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) / deviceConfiguration.ChannelShapeConfiguration.ChannelDepth;
						// Half the surplus of the top width over the local width is the inset of
						// the left wall. Continuing the example: 0.5 * (10 - 7) = 1.5.
						area = 0.5 * (deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth - width);

						// Right wall at this depth; in the example 1.5 + 7 = 8.5, so Y must lie in
						// [1.5, 8.5].
						var maxY = area + width;

						// The left wall has a tolerance of 0.0001, so a Y a hair below the wall,
						// such as 1.49995 in the example, is still accepted. The right wall is
						// compared strictly.
						if ((deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y < area && Math.Abs(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y - area) > 0.0001) ||
							deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y > maxY)
						{
							// Position lies left of the left wall or right of the right wall at
							// the instrument's depth.
							return false;
						}
					}
					else
					{
						// Centred frame: |Y| must not exceed half the interpolated width. With the
						// example numbers, half of 7 is 3.5, so Y in [-3.5, 3.5] passes.
						if (Math.Abs(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y) > 0.5 * (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z * deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth
							+ (deviceConfiguration.ChannelShapeConfiguration.ChannelDepth - deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z) * deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) / deviceConfiguration.ChannelShapeConfiguration.ChannelDepth)
						{
							// Outside the sloped walls.
							return false;
						}
					}
					// Leaves the switch; the instrument was found inside.
					break;
			}

			// Reached by every position inside its shape and by every channel type the switch does
			// not handle.
			return true;
		}

		/// <summary>
		/// Check if the irregular channel dimensions are valid, and return error string if invalid.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckIrregularChannelSize(DeviceConfiguration deviceConfiguration)
		{
			// Pipe-type irregular channels store survey positions, each holding a lower Z and an
			// upper Z2. Every other channel type is checked as a list of profile points, and the
			// minimum and maximum counts differ between the two.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				// A pipe needs at least two survey positions to form a closed outline from its Z
				// and Z2 rows.
				if (deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length < 2)
				{
					// The first failing rule's message is returned and later rules are not
					// evaluated.
					return Localization.Lang.DeviceConfiguration_Minimumsurveypositions;
				}
				if (deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length > 100)
				{
					// The limit of 100 is inserted into the message with the current culture's
					// number format.
					return string.Format(Localization.Lang.DeviceConfiguration_Maximumsurveypositions, 100.ToString(System.Globalization.NumberFormatInfo.CurrentInfo));
				}
			}
			else
			{
				// An open irregular profile needs at least three points.
				if (deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length < 3)
				{
					return Localization.Lang.DeviceConfiguration_Minimumpoints;
				}
				if (deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length > 100)
				{
					return string.Format(Localization.Lang.DeviceConfiguration_Maximumpoints, 100.ToString(System.Globalization.NumberFormatInfo.CurrentInfo));
				}
			}

			// Arrays reaching here hold at least two points, so Min and Max cannot throw on an
			// empty sequence.
			var minY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Y);
			var maxY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Y);
			// Horizontal span limit: a profile running from Y = -10 to Y = 995 spans 1005 and is
			// rejected.
			if (maxY - minY > 1000)
			{
				return Localization.Lang.DeviceConfiguration_Channeltoowide;
			}

			var minZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z);
			// For pipes, both the Z and Z2 columns count toward the depth range, so the span
			// covers the whole cross section.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				minZ = Math.Min(minZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z2));
			}
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z);
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				maxZ = Math.Max(maxZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z2));
			}
			// Vertical span limit of 100, for example Z from 0 to 100.5 is too deep.
			if (maxZ - minZ > 100)
			{
				return Localization.Lang.DeviceConfiguration_Channeltoodeep;
			}

			// Null tells the caller the custom shape size is acceptable.
			return null;
		}

		/// <summary>
		/// Check if the irregular channel points have valid Y-values, the same rules applied for irregular channel points
		/// as for irregular survey positions, they need to be in a valid Y-order.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public static string CheckIrregularChannelPoints(DeviceConfiguration deviceConfiguration, out double y)
		{
			// Only Irregular points are order-checked. Every other type reports valid, with
			// y = 0.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType != ChannelType.Irregular)
			{
				// The out value is meaningful only when a message is returned; otherwise it is 0.
				y = 0;
				return null;
			}

			// yS remembers the first Y, and yOld the Y of the previous point.
			double yS = 0.0, yOld = 0.0;
			// Direction is fixed by the first two points. Only a strictly larger second Y gives
			// ascending; otherwise descending is assumed, and an equal pair is caught by the
			// identical-value check.
			bool ascending = false;
			// An empty array runs no iterations and ends as valid.
			for (int i = 0; i < deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length; i++)
			{
				// Each point's Y, in array order.
				double yNew = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape[i].Y;

				switch (i)
				{
					// First point: records the reference Y and performs no check.
					case 0:
						yS = yNew;
						break;
					// Second point: decides the direction; checks that a third point must follow
					// it start at index 2.
					case 1:
						if (yS < yNew)
						{
							ascending = true;
						}
						break;
				}

				// From the third point on, each step must keep the direction set by the first two
				// points.
				if (i > 1)
				{
					if (ascending)
					{
						// Example: Y = 0, 2, 1 sets ascending at index 1, then at index 2 the
						// value 2 > 1 fails and returns with y = 1.
						if (yOld > yNew)
						{
							y = yNew;
							return Localization.Lang.DeviceConfiguration_YAscendingOrder;
						}
					}
					else
					{
						// Example: Y = 5, 3, 4 is descending, and 3 < 4 at index 2 fails with y =
						// 4.
						if (yOld < yNew)
						{
							y = yNew;
							return Localization.Lang.DeviceConfiguration_YDescendingOrder;
						}
					}
				}
				// Runs after the order test, so a reversed step is reported as an order error
				// first. Neighbours closer than 0.001 are rejected as identical, for example 2.0
				// and 2.0005.
				if (i > 0 && Math.Abs(yOld - yNew) < 0.001)
				{
					// The out value reports the second Y of the pair that is too close.
					y = yNew;
					return Localization.Lang.DeviceConfiguration_YMustNotBeIdentical;
				}
				// Updated only after every check for this point has passed, so comparisons always
				// use the immediately preceding point.
				yOld = yNew;
			}

			// All points are strictly monotonic and distinct enough.
			y = 0;
			return null;
		}

		/// <summary>
		/// Make sure instrument is located within an irregular shaped channel, which makes it a crucial test
		/// for side-looking instruments.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool CheckInstrumentInsideIrregularShapedChannel(DeviceConfiguration deviceConfiguration)
		{
			// The bounding box of the custom shape lets the method reject positions cheaply. The
			// polygon test then uses one of two outlines. For IrregularPipe, the Z points in order
			// followed by the Z2 points in reverse form a closed ring. For an open profile, four
			// points are appended that close the region above the bed, going one unit past the Y
			// range and up to maxZ + 1. Example: bed (0,2), (5,0), (10,2) gains (11,2), (11,3),
			// (-1,3), (-1,2).
			var minY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Y);
			var maxY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Y);
			var minZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z);
			// Pipes extend the Z range with the Z2 column, so the box covers both the lower and
			// upper outlines.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				minZ = Math.Min(minZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z2));
			}
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z);
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				maxZ = Math.Max(maxZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z2));
			}
			// Fast checks
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y < minY ||
				deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y > maxY ||
				deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z < minZ ||
				deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z > maxZ)
			{
				// Outside the bounding box means outside the polygon as well, so the polygon test
				// is skipped.
				return false;
			}
			// Slow check
			return GlobalUtilities.CheckPointInsidePolygon(
				new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
				deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
					(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
					(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
					{
						new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
						new Point(maxY + 1, maxZ + 1),
						new Point(minY - 1, maxZ + 1),
						new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
					}).ToArray());
		}

		/// <summary>
		/// Make sure velocity cell is located within a circular or trapezoid shaped channel, which makes it a crucial test
		/// for side-looking instruments with velocity cell extended.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckVelocityCellInsideRegularChannel(DeviceConfiguration deviceConfiguration)
		{
			// Stays true unless a geometric test fails; a range or bound failure returns its own
			// message immediately instead.
			bool delta = true;
			// The cell end may exceed MaxRange by up to 15%; with MaxRange 10, an end of 11.5
			// passes and 11.6 is rejected.
			if (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd > deviceConfiguration.ChannelShapeConfiguration.MaxRange + (deviceConfiguration.ChannelShapeConfiguration.MaxRange * 0.15))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellPastInstrumentRange;
			}

			// The user-set cell begin and end must stay within the span of the configured
			// multi-cells. Both failures share one message.
			if (!IsIvcEndOk(deviceConfiguration) || !IsIvcBeginOk(deviceConfiguration))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellOutsideMultiCells;
			}

			// When there is no channel, we can't check anything.
			if (deviceConfiguration.ChannelType == ChannelType.None)
			{
				// No further check is possible, so a None channel passes once range and bounds are
				// fine.
				return null;
			}

			// Cell distances are compared in the same Y frame as the trapezoid below, which starts
			// at 0 at the left end of the top edge.
			var minY = 0;
			var maxY = Math.Max(deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth, deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth);
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelDepth;

			// The raw begin and end distances, before the instrument's Y is added, must lie
			// between 0 and the wider of top and bottom width.
			if ((deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin < minY || deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin > maxY) ||
			   (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd < minY || deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd > maxY))
			{
				delta = false;
			}
			else
			{
				// A trapezoid cross section is built from top width, bottom width and depth:
				// top-left, bottom-left, bottom-right, top-right. Example: top 10, bottom 4, depth
				// 3 gives (0,3), (3,0), (7,0), (10,3).
				Point[] polygon =
				{
					new Point(0, maxZ),
					new Point((deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth - deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) * .5, 0),
					new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth + (deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth - deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) * .5, 0),
					new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth, maxZ),
				};

				// The beam is taken as horizontal toward increasing Y from the instrument, so each
				// cell edge sits at instrument Y plus its distance, at the instrument's depth.
				// Both edges must fall inside.
				if (!GlobalUtilities.CheckPointInsidePolygon(new System.Windows.Point(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z), polygon) ||
						 !GlobalUtilities.CheckPointInsidePolygon(new System.Windows.Point(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z), polygon))
				{
					delta = false;
				}
			}

			// Null means the velocity cell passed every test.
			if (delta)
			{
				return null;
			}
			// Either the distances left the width range or a cell edge fell outside the trapezoid.
			return Localization.Lang.DeviceConfiguration_VelocityCellOutsideChannel;
		}

		/// <summary>
		/// Make sure a multi-cell (cell 0 to N) is located within a circular or trapezoid shaped channel, which makes it a crucial test
		/// for side-looking instruments with multi-cells enabled.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckMultiCellsInsideRegularChannel(DeviceConfiguration deviceConfiguration)
		{
			// The first multi-cell starts one cell size beyond the blanking distance. Example:
			// blanking 0.5 and cell size 0.2 give 0.7.
			var bd = deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize;
			var begin = bd;
			// N cells follow the start; with 5 cells, the end is 0.7 + 1.0 = 1.7.
			var end = bd + (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize * deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells);

			// Cleared when a geometric test fails.
			bool delta = true;
			// NaN is rejected explicitly, because NaN makes every later comparison false and would
			// otherwise pass the width and polygon tests.
			if (end > (deviceConfiguration.ChannelShapeConfiguration.MaxRange + (deviceConfiguration.ChannelShapeConfiguration.MaxRange * 0.15)) || Double.IsNaN(end) || Double.IsNaN(begin))
			{
				return Localization.Lang.DeviceConfiguration_MultiCellPastInstrumentRange;
			}

			// The same bound checks as the velocity-cell method, with the same message, so an
			// invalid cell begin or end also blocks the multi-cell check.
			if (!IsIvcEndOk(deviceConfiguration) || !IsIvcBeginOk(deviceConfiguration))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellOutsideMultiCells;
			}

			// When there is no channel, we can't check anything.
			if (deviceConfiguration.ChannelType == ChannelType.None)
			{
				// With no channel shape, only the range and bound checks apply.
				return null;
			}

			// Same width limits as the velocity-cell version, applied here to the computed begin
			// and end.
			var minY = 0;
			var maxY = Math.Max(deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth, deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth);
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelDepth;

			// Example: with top width 3, an end of 3.2 already fails here before the polygon is
			// built.
			if (begin < minY || begin > maxY || end < minY || end > maxY)
			{
				delta = false;
			}
			else
			{
				// The same trapezoid as in CheckVelocityCellInsideRegularChannel.
				Point[] polygon =
				{
					new Point(0, maxZ),
					new Point((deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth - deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) * .5, 0),
					new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth + (deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth - deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth) * .5, 0),
					new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth, maxZ),
				};

				// Both ends of the multi-cell block are offset from the instrument toward
				// increasing Y and must lie inside the trapezoid.
				if (!GlobalUtilities.CheckPointInsidePolygon(new System.Windows.Point(end + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z), polygon) ||
						 !GlobalUtilities.CheckPointInsidePolygon(new System.Windows.Point(begin + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z), polygon))
				{
					delta = false;
				}
			}
			// Null means the whole multi-cell span fits.
			if (delta)
			{
				return null;
			}
			// Either the raw span left the width range or an end fell outside the trapezoid.
			return Localization.Lang.DeviceConfiguration_MultiCellOutsideChannel;
		}

		/// <summary>
		/// Make sure velocity cell is within an irregular shaped channel, which makes it a crucial test
		/// for side-looking instruments with velocity-cell/multi-bins enabled.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckVelocityCellInsideIrregularChannel(DeviceConfiguration deviceConfiguration)
		{
			// Cleared when either cell edge falls outside the polygon.
			bool delta = true;

			// These extents are used only to close the open-profile polygon; ChannelCustomShape
			// must be non-empty or Min throws.
			var minY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Y);
			var maxY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Y);
			var minZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z);
			// Pipe outlines include the Z2 column in the vertical extent.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				minZ = Math.Min(minZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z2));
			}
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z);
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				maxZ = Math.Max(maxZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z2));
			}

			// Same 115% range allowance as for regular channels.
			if (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd > deviceConfiguration.ChannelShapeConfiguration.MaxRange + (deviceConfiguration.ChannelShapeConfiguration.MaxRange * 0.15))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellPastInstrumentRange;
			}

			// The bounds check runs before any polygon is built, so an out-of-bounds cell is
			// reported even for a malformed shape.
			if (!IsIvcEndOk(deviceConfiguration) || !IsIvcBeginOk(deviceConfiguration))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellOutsideMultiCells;
			}

			// Grouped as (right edge and looking right) or (left edge and looking left), because
			// && binds tighter than ||. In these two pairings the cell lies toward decreasing Y,
			// so distances are subtracted from the instrument Y.
			if (deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater && deviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight ||
			    deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater && deviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
			{
				// The polygon is the same as in CheckInstrumentInsideIrregularShapedChannel. It is
				// rebuilt for each of the two points, and the second test is skipped if the first
				// already fails.
				if (!GlobalUtilities.CheckPointInsidePolygon(
						 new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y - deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						 deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							 {
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray())
					||
						 !GlobalUtilities.CheckPointInsidePolygon(
						 new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y - deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						 deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							 {
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray()))
				{
					// One of the cell edges lies outside the channel outline.
					delta = false;
				}
			}
			else
			{
				// In every other origin and orientation pairing, the cell extends toward
				// increasing Y, so distances are added to the instrument Y.
				if (!GlobalUtilities.CheckPointInsidePolygon(
						 new Point(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						 deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							 {
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray())
					||
							 !GlobalUtilities.CheckPointInsidePolygon(
						 new Point(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						 deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							 (from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							 {
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray()))
				{
					// One of the cell edges lies outside the channel outline.
					delta = false;
				}
			}
			// Null means both cell edges lie within the irregular outline.
			if (delta)
			{
				return null;
			}
			// At least one cell edge left the outline.
			return Localization.Lang.DeviceConfiguration_VelocityCellOutsideChannel;
		}

		/// <summary>
		/// Make sure a multi-cell (cell 0 to N) is within an irregular shaped channel, which makes it a crucial test
		/// for side-looking instruments with multi-cells enabled.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckMultiCellInsideIrregularChannel(DeviceConfiguration deviceConfiguration)
		{
			// As in the other irregular checks, these extents close the open-profile polygon, and
			// an empty custom shape makes Min throw.
			var minY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Y);
			var maxY = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Y);
			var minZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z);
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				minZ = Math.Min(minZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Min(p => p.Z2));
			}
			var maxZ = deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z);
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
			{
				maxZ = Math.Max(maxZ, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Max(p => p.Z2));
			}

			// Cleared when either end of the multi-cell block falls outside the polygon.
			bool delta = true;

			// Begin and end are derived exactly as in CheckMultiCellsInsideRegularChannel:
			// blanking plus one cell, then N more cells.
			var bd = deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize;
			var begin = bd;
			var end = bd + (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize * deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells);

			// The 115% range limit and NaN rejection run before any polygon is built.
			if (end > (deviceConfiguration.ChannelShapeConfiguration.MaxRange + (deviceConfiguration.ChannelShapeConfiguration.MaxRange * 0.15)) || Double.IsNaN(end) || Double.IsNaN(begin))
			{
				return Localization.Lang.DeviceConfiguration_MultiCellPastInstrumentRange;
			}

			// The same bound checks as the other cell methods, sharing their message.
			if (!IsIvcEndOk(deviceConfiguration) || !IsIvcBeginOk(deviceConfiguration))
			{
				return Localization.Lang.DeviceConfiguration_VelocityCellOutsideMultiCells;
			}

			// The same direction rule as the velocity-cell version: these origin and orientation
			// pairings place the cells toward decreasing Y.
			if (deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater && deviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight ||
			    deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.LeftEdgeOfWater && deviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
			{
				// Both the far end and the near end of the block must lie inside the outline; the
				// end is tested first.
				if (!GlobalUtilities.CheckPointInsidePolygon(
					new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y - end, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							{
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray())
					||
					!GlobalUtilities.CheckPointInsidePolygon(
						new Point(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y - begin, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							{
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray()))
				{
					// One end of the multi-cell block lies outside the channel outline.
					delta = false;
				}
			}
			else
			{
				// The other pairings place the cells toward increasing Y from the instrument.
				if (!GlobalUtilities.CheckPointInsidePolygon(
					new Point(end + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							{
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray())
					||
					!GlobalUtilities.CheckPointInsidePolygon(
						new Point(begin + deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y, deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z),
						deviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe ?
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat((from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Reverse() select new Point(p.Y, p.Z2))).ToArray() :
							(from p in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape select new Point(p.Y, p.Z)).Concat(new[]
							{
							new Point(maxY + 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Last().Z),
							new Point(maxY + 1, maxZ + 1),
							new Point(minY - 1, maxZ + 1),
							new Point(minY - 1, deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.First().Z),
						}).ToArray()))
				{
					// One end of the multi-cell block lies outside the channel outline.
					delta = false;
				}
			}
			// Null means the multi-cell block lies inside the irregular outline.
			if (delta)
			{
				return null;
			}
			// At least one end of the block left the outline.
			return Localization.Lang.DeviceConfiguration_MultiCellOutsideChannel;
		}

		/// <summary>
		/// Validate that the area equations are valid for Q-ADSON.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static string CheckAreaEquations(DeviceConfiguration deviceConfiguration)
		{
			// Only equation-type channels carry area equations, so every other type passes.
			if (deviceConfiguration.ChannelShapeConfiguration.ChannelType != ChannelType.Equation)
			{
				return null;
			}

			// Between 1 and 8 equations are accepted.
			if (deviceConfiguration.ChannelShapeConfiguration.AreaEquations.Length == 0)
			{
				return Localization.Lang.DeviceConfiguration_Noequationsdefined;
			}
			if (deviceConfiguration.ChannelShapeConfiguration.AreaEquations.Length > 8)
			{
				return Localization.Lang.DeviceConfiguration_Toomanyequations;
			}

			// Holds the previous equation so each stage range can be compared with the one before
			// it.
			AreaEquation old = null;
			foreach (AreaEquation e in deviceConfiguration.ChannelShapeConfiguration.AreaEquations)
			{
				// For each equation in array order, the first failing rule is returned. The rules
				// are: MinStage below MaxStage, at least one nonzero constant, and MinStage
				// matching the previous MaxStage within 0.01. Example: [0, 1] then [1.005, 2]
				// passes, while [0, 1] then [1.5, 2] fails as not consecutive.
				if (e.MinStage >= e.MaxStage)
                {
                    return Localization.Lang.DeviceConfiguration_Mixmaxstagesnotvalid;
                }
                else if (e.ConstantA == 0 && e.ConstantB == 0 && e.ConstantC == 0)
                {
                    return Localization.Lang.DeviceConfiguration_Allconstantszero;
                }
                else if (old != null && Math.Abs(old.MaxStage - e.MinStage) > 0.01)
                {
                    return Localization.Lang.DeviceConfiguration_StageEquationsNotConsecutive;
                }
                // Advances the comparison to this equation only after it passed every rule.
                old = e;
			}

			// All equations form a valid, contiguous chain of stage ranges.
			return null;
		}

		/// <summary>
		/// Returns true if the channel type is closed/pipe, false if channel type is open/stream
		/// </summary>
		/// <param name="channelType"></param>
		/// <returns></returns>
		public static bool IsClosedChannel(ChannelType channelType)
		{
			// Exactly four types count as closed; every other value, including None, Equation and
			// Irregular, is treated as open.
			return channelType == ChannelType.RoundPipe || channelType == ChannelType.EllipsePipe || channelType == ChannelType.TrapezoidClosed || channelType == ChannelType.IrregularPipe;
		}

		/// <summary>
		/// Check if the current mode and channel type supports the current selected mean velocity equation.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool IsMeanVelocityEquationTypeSupported(DeviceConfiguration deviceConfiguration)
		{
			// Forwards to the overload with the instrument type, the top-level channel type, the
			// selected equation type and the elite flag.
			return IsMeanVelocityEquationTypeSupported(deviceConfiguration.IqType, deviceConfiguration.ChannelType,
				deviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationType, deviceConfiguration.IsEliteOptionEnabled);
		}

		/// <summary>
		/// Checks if the cell settings are ok someone by passing the logic in DeviceConfiguration.xaml.cs to
		/// prevent such values.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool AreCellSettingsOk(DeviceConfiguration deviceConfiguration)
		{
			// Check min blanking
			if (Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance * 1000) <
				Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance * 1000))
			{
				// Values are scaled by 1000 and rounded before comparison, so differences under
				// half a thousandth are ignored. Example: blanking 0.4996 against minimum 0.5
				// gives 500 against 500 and passes.
				return false;
			}

			// Check min cell size
			if (Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize * 1000) < Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingMinCellSize * 1000))
			{
				// The cell size is below the minimum at thousandth precision.
				return false;
			}

			// Check max cell size
			if (Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize * 1000) > Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingMaxCellSize * 1000))
			{
				// The cell size is above the maximum at thousandth precision.
				return false;
			}

			// The blanking distance and cell size are within their limits.
			return true;
		}

		/// <summary>
		/// Check if the blanking distance + cell size does not exceed the instrument's max range.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool IsVelocityRangeOk(DeviceConfiguration deviceConfiguration)
		{
			// Check velocity range (blanking distance + cell size) ..... In the right order.
			if (Math.Round((deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize + (deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells * deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize)) * 1000) > Math.Round(deviceConfiguration.ChannelShapeConfiguration.MaxRange * 1.15 * 1000))			
			{
				// The span used here is blanking + cell size + N * cell size, the same as the
				// multi-cell end, compared at thousandths with 1.15 * MaxRange. Example: MaxRange
				// 10 gives a limit of 11500; blanking 0.5, size 0.2 and 5 cells give 1700, which
				// passes.
				return false;
			}

			// The whole cell span fits within the allowed range.
			return true;
		}

		/// <summary>
		/// Assert that the blanking distance + cell size IS less than or equal to the min blanking distance.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool IsIvcBeginOk(DeviceConfiguration deviceConfiguration)
		{
			// This method compares at ten-thousandths, finer than the thousandths used by the
			// other cell checks.
			var roundMbd = Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin * 10000);
			// The lower bound is the start of the first multi-cell, blanking plus one cell size.
			var roundBd = Math.Round(((deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize)) * 10000);
			// True when the cell begin is at or beyond that start. Example: blanking 0.5 and size
			// 0.2 give 7000; a begin of 0.7 passes and 0.6999 (6999) fails.
			return !(roundMbd < roundBd);
		}

		/// <summary>
		/// Assert that the blanking distance + cell size IS less than or equal to the min blanking distance and greater than or equal
		/// to the blanking distance plus the total number of cells * cell size.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool IsIvcEndOk(DeviceConfiguration deviceConfiguration)
		{
			// Scaled to thousandths and rounded away from zero, so 1.7005 becomes 1701.
			var roundMbde = Math.Round(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd * 1000, MidpointRounding.AwayFromZero);
			// The upper bound is the multi-cell end, widened by 0.015% before rounding. Example:
			// end 1.7 gives 1700.255, which rounds to 1700; a cell end of 1.7004 passes and 1.7006
			// (1701) fails. For 10 m, the bound rounds to 10002.
			var roundMbd = Math.Round((deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize + deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells * deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize) * 1000 * 1.00015, MidpointRounding.AwayFromZero);
			// True when the cell end does not pass the widened multi-cell end.
			return !(roundMbde > roundMbd);
		}

		/// <summary>
		/// Assert that the IVC End is farther than the IVC Begin.
		/// </summary>
		/// <param name="deviceConfiguration"></param>
		/// <returns></returns>
		public static bool IsIvcEndFartherThanIvcBegin(DeviceConfiguration deviceConfiguration)
		{
			// Strict comparison: equal begin and end return false.
			if (deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd > deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Determine if the selected mean velocity equation is supported with the current device configuration.
		/// </summary>
		/// <param name="iqType"></param>
		/// <param name="channelType"></param>
		/// <param name="equationType"></param>
		/// <param name="isElite"></param>
		/// <returns></returns>
		public static bool IsMeanVelocityEquationTypeSupported(IqType iqType, ChannelType channelType, MeanVelocityEquationType equationType, bool isElite)
		{
			// Starts false, and each block below can only set it to true. The result is therefore
			// true when any one rule matches, and the order of the blocks does not change it.
			var isSupported = false;
			// Rule 1: an open-channel instrument supports the Theoretical equation on an open
			// trapezoid or an irregular profile.
			if (iqType == IqType.OpenChannel)
			{
				if (((channelType == ChannelType.TrapezoidOpen) || (channelType == ChannelType.Irregular)))
				{
					if (equationType == MeanVelocityEquationType.Theoretical)
					{
						isSupported = true;
					}
				}
			}

			// Rule 2, grouped as (open-channel and elite) or pipe: the Index equation is supported
			// on any channel type.
			if (iqType == IqType.OpenChannel && isElite || iqType == IqType.Pipe)
			{
				if (equationType == MeanVelocityEquationType.Index)
				{
					isSupported = true;
				}
			}

			// Rule 3: a pipe instrument supports Theoretical on the four closed shapes. Example:
			// Pipe with Irregular and Theoretical matches no rule and returns false.
			if (iqType == IqType.Pipe && IsClosedChannel(channelType) && equationType == MeanVelocityEquationType.Theoretical)
			{
				isSupported = true;
			}

			// Rule 4: the SL instruments accept any equation type on a non-closed channel other
			// than None, which includes Equation and Irregular.
			if (iqType == IqType.SL1500 || iqType == IqType.SL3000 || iqType == IqType.SL500)
			{
				if (!IsClosedChannel(channelType) && channelType != ChannelType.None)
				{
					isSupported = true;
				}
			}

			// Rule 5: an Equation channel is supported for elite open-channel or pipe instruments,
			// whatever the equation type.
			if (iqType == IqType.OpenChannel && isElite || iqType == IqType.Pipe)
			{
				if (channelType == ChannelType.Equation)
				{
					isSupported = true;
				}
			}

			// Rule 6: SL instruments with no channel shape support only the Index equation.
			if (iqType == IqType.SL1500 || iqType == IqType.SL3000 || iqType == IqType.SL500)
			{
				if (equationType == MeanVelocityEquationType.Index && channelType == ChannelType.None)
				{
					isSupported = true;
				}
			}

			// Rule 7: SL instruments accept a closed trapezoid for any equation type. Other closed
			// shapes stay unsupported; for example, SL1500 with RoundPipe matches no rule.
			if (iqType == IqType.SL1500 || iqType == IqType.SL3000 || iqType == IqType.SL500)
			{
				if (channelType == ChannelType.TrapezoidClosed)
				{
					isSupported = true;
				}
			}

			// True if at least one rule above matched.
			return isSupported;
		}
	}
}
