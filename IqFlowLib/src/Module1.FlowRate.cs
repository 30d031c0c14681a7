/*
 * Computes a flow figure for one sample from a channel cross-section and a stored stage level,
 * then derives a mean velocity and a flow value that it writes back into the sample. The recalc
 * block serves as a shared scratch area: ComputeFlowRate, UpdateFlowRate and
 * UpdateRegressionEstimate all read and write fixed offsets in it, so each one's result depends on
 * what earlier steps left there. UpdateFlowRate depends on ComputeFlowRate having clamped the
 * stage at recalc+5464 first. SelectSampleValue reduces several short readings to one. The
 * distance helpers give the nearest distance from a point to a polyline.
 */
using System;

unsafe partial class Module1
{
  /// <summary>
  /// Gives 0 when the stage is NaN, when the byte at flowSetup+1940 is zero, when the stage is
  /// above its limit, or when the int at flowSetup+8 is out of range; otherwise the first byte of
  /// flowSetup selects the shape. Several cases also leave geometry in recalc for later steps.
  /// </summary>
  internal static double ComputeFlowRate(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
  {
    // The stage is read once here; the shape cases copy it to recalc+5464 and may clamp that copy,
    // but they never change this local.
    double level = *(double*)((nint)flow + 20);
    if (_isnan(level) != 0)
      return 0.0D;
    // The limit is stored as an int in units of 0.0001, so a stored 25000 means a stage above 2.5
    // gives 0.
    if (*(byte*)((nint)flowSetup + 1940) != 0 && level > *(int*)((nint)flowSetup + 1960) * 0.0001D)
      return 0.0D;
    // This zero test on the byte at +1940 also covers the case the previous test skips, so no
    // shape is evaluated unless that byte is set.
    if (System.Math.Abs(*(int*)((nint)flowSetup + 8)) > 1990000000 || *(byte*)((nint)flowSetup + 1940) == 0)
      return 0.0D;

    double result;
    switch (*(byte*)flowSetup)
    {
      case 0:
        {
          // Fills the y values at recalc+320 and the z values at recalc+1920 and returns how many
          // points it wrote; with no points there is nothing to sum.
          ushort pointCount = ComputeChannelCoordinates(recalc, flowSetup, (double*)((nint)recalc + 320), (double*)((nint)recalc + 1920), (double*)((nint)recalc + 5120), (double*)((nint)recalc + 5128));
          *(ushort*)((nint)recalc + 5184) = pointCount;
          if (pointCount == 0)
            return 0.0D;
          *(double*)((nint)recalc + 5464) = level;
          result = 0.0D;
          double* yValues = (double*)((nint)recalc + 320);
          double* zValues = (double*)((nint)recalc + 1920);
          // Each pair of neighbouring points is one segment, so n points give n-1 terms in the
          // sum.
          int segmentCount = pointCount - 1;
          for (int i = 0; i < segmentCount; i++)
          {
            double z1 = zValues[i];
            double z2 = zValues[i + 1];
            double dy;
            double dz;
            // For a segment fully below the stage, dz is the mean depth over the segment: stage
            // 1.0 with z 0.2 and 0.6 gives dz 0.6, and a y step of 2 adds sqrt(4 + 0.36) ≈ 2.088.
            if (level >= z1 && level >= z2)
            {
              dy = yValues[i + 1] - yValues[i];
              dz = (level * 2D - z1 - z2) * 0.5D;
            }
            else if (level >= z1 && level < z2)
            {
              double wetted = level - z1;
              dy = (yValues[i + 1] - yValues[i]) * wetted / (z2 - z1);
              dz = wetted * 0.5D;
            }
            else if (level < z1 && level >= z2)
            {
              double wetted = level - z2;
              dy = (yValues[i + 1] - yValues[i]) * wetted / (z1 - z2);
              dz = wetted * 0.5D;
            }
            else
            {
              dy = 0.0D;
              dz = 0.0D;
            }
            result = System.Math.Sqrt(dz * dz + dy * dy) + result;
          }
          break;
        }
      // The three ints are scaled by 0.0001 into bottom width, top width and full depth; the stage
      // copy is capped at the full depth.
      case 1:
      case 2:
        {
          *(double*)((nint)recalc + 5368) = *(int*)((nint)flowSetup + 1612) * 0.0001D;
          *(double*)((nint)recalc + 5376) = *(int*)((nint)flowSetup + 1616) * 0.0001D;
          *(double*)((nint)recalc + 5384) = *(int*)((nint)flowSetup + 1620) * 0.0001D;
          *(double*)((nint)recalc + 5464) = level;
          double maxDepth = *(double*)((nint)recalc + 5384);
          if (level > maxDepth)
            *(double*)((nint)recalc + 5464) = maxDepth;
          double bottomWidth = *(double*)((nint)recalc + 5368);
          // Width at the stage is interpolated linearly from bottom to top width by the share of
          // full depth reached.
          double topWidth = *(double*)((nint)recalc + 5464) / maxDepth * (*(double*)((nint)recalc + 5376) - bottomWidth) + bottomWidth;
          *(double*)((nint)recalc + 5392) = topWidth;
          double widening = topWidth - bottomWidth;
          double depth = *(double*)((nint)recalc + 5464);
          // sqrt(4d² + w²) equals 2·sqrt(d² + (w/2)²), so the sum is the bottom width plus both
          // sloped sides of a symmetric trapezoid of depth d that widens by w.
          result = System.Math.Sqrt(depth * 4.0D * depth + widening * widening) + bottomWidth;
          break;
        }
      case 3:
        {
          *(double*)((nint)recalc + 5400) = *(int*)((nint)flowSetup + 1624) * 0.0001D;
          *(double*)((nint)recalc + 5464) = level;
          double diameter = *(double*)((nint)recalc + 5400);
          double radius = diameter * 0.5D;
          *(double*)((nint)recalc + 5160) = radius;
          if (*(double*)((nint)recalc + 5464) > diameter)
            *(double*)((nint)recalc + 5464) = diameter;
          // The result is the circle arc below the stage: diameter 1 and stage 0.5 give r 0.5 and
          // acos(0) = π/2, so the result is π/2 ≈ 1.571, half the circumference.
          double angle = System.Math.Acos((radius - *(double*)((nint)recalc + 5464)) / radius);
          *(double*)((nint)recalc + 5408) = angle;
          result = radius * 2.0D * angle;
          break;
        }
      case 4:
        {
          *(double*)((nint)recalc + 5416) = *(int*)((nint)flowSetup + 1632) * 0.0001D;
          *(double*)((nint)recalc + 5424) = *(int*)((nint)flowSetup + 1628) * 0.0001D;
          *(double*)((nint)recalc + 5464) = level;
          // The radius is a quarter of the sum of the two ints scaled by 0.0001, so it uses the
          // mean of the two sizes as a diameter.
          double radius = (*(double*)((nint)recalc + 5416) + *(double*)((nint)recalc + 5424)) * 0.5D * 0.5D;
          *(double*)((nint)recalc + 5160) = radius;
          // The cap read here is whatever is stored at recalc+5400, which case 3 writes; this case
          // doesn't write it.
          double limit = *(double*)((nint)recalc + 5400);
          if (*(double*)((nint)recalc + 5464) > limit)
            *(double*)((nint)recalc + 5464) = limit;
          double angle = System.Math.Acos((radius - *(double*)((nint)recalc + 5464)) / radius);
          *(double*)((nint)recalc + 5408) = angle;
          result = radius * 2.0D * angle;
          break;
        }
      case 5:
        {
          double* coordinates = (double*)((nint)recalc + 320);
          // After the coordinates are filled, the loop finds the lowest and highest values from
          // index 0 to pointCount-1 and stores them at recalc+5136 and recalc+5144.
          ushort pointCount = ComputePipeCoordinates(recalc, flowSetup, coordinates, (double*)((nint)recalc + 3520), (double*)((nint)recalc + 4320), (double*)((nint)recalc + 5120), (double*)((nint)recalc + 5128));
          *(ushort*)((nint)recalc + 5184) = pointCount;
          *(double*)((nint)recalc + 5136) = *coordinates;
          double first = *coordinates;
          *(double*)((nint)recalc + 5144) = first;
          if (1u < pointCount)
          {
            double minValue = *(double*)((nint)recalc + 5136);
            double maxValue = first;
            double* values = (double*)((nint)recalc + 328);
            // values starts one element past coordinates, so values[i] is coordinates[i+1] and
            // index 0 has already seeded the minimum and maximum.
            for (int i = 0; i < pointCount - 1; i++)
            {
              double value = values[i];
              minValue = minValue < value ? minValue : value;
              *(double*)((nint)recalc + 5136) = minValue;
              maxValue = maxValue > value ? maxValue : value;
              *(double*)((nint)recalc + 5144) = maxValue;
            }
          }
          *(double*)((nint)recalc + 5152) = *(int*)((nint)flowSetup + 1960) * 0.0001D;
          double span = System.Math.Abs(*(double*)((nint)recalc + 5144) - *(double*)((nint)recalc + 5136));
          *(double*)((nint)recalc + 5416) = span;
          double width = *(double*)((nint)recalc + 5152);
          *(double*)((nint)recalc + 5424) = width;
          // As in case 4, the radius is a quarter of the span plus the width taken from the int at
          // flowSetup+1960.
          double radius = (width + span) * 0.5D * 0.5D;
          *(double*)((nint)recalc + 5160) = radius;
          double limit = *(double*)((nint)recalc + 5400);
          // This case reads recalc+5464 without writing the stage there first, so it clamps
          // whatever value is already stored.
          if (*(double*)((nint)recalc + 5464) > limit)
            *(double*)((nint)recalc + 5464) = limit;
          double angle = System.Math.Acos((radius - *(double*)((nint)recalc + 5464)) / radius);
          *(double*)((nint)recalc + 5408) = angle;
          result = radius * 2.0D * angle;
          break;
        }
      // Shape 6 and any unknown shape give 0.
      case 6:
        result = 0.0D;
        break;
      default:
        result = 0.0D;
        break;
    }
    return result;
  }

  /// <summary>
  /// Writes one short to flowSample+46 chosen by the byte at flowSetup+1920; codes outside 0 to 15
  /// leave it unchanged.
  /// </summary>
  internal static void SelectSampleValue(UswRecalculateFlow* recalc, FlowSample* flowSample, FlowSetup* flowSetup)
  {
    bool IsValid(short value)
    {
      // A reading passes only if its magnitude is at most 29000 and it is not the value 32639.
      return System.Math.Abs((int)value) <= 29000 && value != 32639;
    }

    short* selected = (short*)((nint)flowSample + 46);
    int count = 0;
    double sumOfSquares = 0.0D;
    short value0, value1, value2;
    // Codes 0 to 4 copy one validated reading and write 0 for an invalid one; codes 1 and 2 read
    // the same field.
    switch (*(byte*)((nint)flowSetup + 1920))
    {
      case 0:
        value0 = *(short*)((nint)flowSample + 80);
        *selected = IsValid(value0) ? value0 : (short)0;
        break;
      case 1:
        value0 = *(short*)((nint)flowSample + 82);
        *selected = IsValid(value0) ? value0 : (short)0;
        break;
      case 2:
        value0 = *(short*)((nint)flowSample + 82);
        *selected = IsValid(value0) ? value0 : (short)0;
        break;
      case 3:
        value0 = *(short*)((nint)flowSample + 84);
        *selected = IsValid(value0) ? value0 : (short)0;
        break;
      case 4:
        value0 = *(short*)((nint)flowSample + 86);
        *selected = IsValid(value0) ? value0 : (short)0;
        break;
      // Averages the valid readings from +80, +84 and +86: 100, invalid, 200 gives a sum of 300
      // over 2, which is 150.
      case 5:
        *selected = 0;
        value0 = *(short*)((nint)flowSample + 80);
        if (IsValid(value0))
        {
          *selected = value0;
          count = 1;
        }
        value1 = *(short*)((nint)flowSample + 84);
        if (IsValid(value1))
        {
          *selected = (short)(*selected + value1);
          count++;
        }
        value2 = *(short*)((nint)flowSample + 86);
        if (IsValid(value2))
        {
          *selected = (short)(*selected + value2);
          count++;
        }
        if (count == 0)
          *selected = 0;
        else
          *selected = (short)(*selected / count);
        break;
      // Gives the root of the sum of squares of the valid readings: 300 and 400 give sqrt(250000)
      // = 500, rounded to a short.
      case 6:
        *selected = 0;
        value0 = *(short*)((nint)flowSample + 80);
        if (IsValid(value0))
        {
          sumOfSquares = value0 * value0;
          count = 1;
        }
        value1 = *(short*)((nint)flowSample + 82);
        if (IsValid(value1))
        {
          sumOfSquares = value1 * value1 + sumOfSquares;
          count++;
        }
        if (count == 0)
          *selected = 0;
        else
          *selected = (short)(int)round(System.Math.Sqrt(sumOfSquares));
        break;
      case 7:
        *selected = 0;
        value0 = *(short*)((nint)flowSample + 84);
        if (IsValid(value0))
        {
          sumOfSquares = value0 * value0;
          count = 1;
        }
        value1 = *(short*)((nint)flowSample + 86);
        if (IsValid(value1))
        {
          sumOfSquares = value1 * value1 + sumOfSquares;
          count++;
        }
        if (count == 0)
          *selected = 0;
        else
          *selected = (short)(int)round(System.Math.Sqrt(sumOfSquares));
        break;
      // Codes 8 and 9 keep the value already at flowSample+46.
      case 8:
        break;
      case 9:
        break;
      // Codes 10 to 15 copy a raw field with no validity check.
      case 10:
        *selected = *(short*)((nint)flowSample + 72);
        break;
      case 11:
        *selected = *(short*)((nint)flowSample + 74);
        break;
      case 12:
        *selected = *(short*)((nint)flowSample + 88);
        break;
      case 13:
        *selected = *(short*)((nint)flowSample + 90);
        break;
      case 14:
        *selected = *(short*)((nint)flowSample + 92);
        break;
      case 15:
        *selected = *(short*)((nint)flowSample + 94);
        break;
    }
  }

  /// <summary>
  /// Builds channel geometry, places the measuring cell, then sets flow+36 to flow+28 times a mean
  /// velocity taken from a point velocity.
  /// </summary>
  internal static void UpdateFlowRate(UswRecalculateFlow* recalc, FlowSubSample* flowSubSample, FlowSample* flow, FlowSetup* flowSetup, XzVelocity* xzVel)
  {
    ushort pointCount = ComputeChannelCoordinates(recalc, flowSetup, (double*)((nint)recalc + 320), (double*)((nint)recalc + 1920), (double*)((nint)recalc + 5120), (double*)((nint)recalc + 5128));
    *(ushort*)((nint)recalc + 5184) = pointCount;
    // With no channel points the flow is set to 0, and recalc+5464 and the other derived fields
    // keep their previous values.
    if (pointCount == 0)
    {
      *(double*)((nint)flow + 36) = 0.0D;
      return;
    }

    *(double*)((nint)recalc + 5464) = *(double*)((nint)flow + 20);
    double* zValues = (double*)((nint)recalc + 1920);
    double minZ = zValues[0];
    double maxZ = zValues[0];
    // Depths are measured from the lowest z, so the channel depth is the range of z and the water
    // depth is the stage above the channel bottom.
    for (int i = 1; i < pointCount; i++)
    {
      double value = zValues[i];
      minZ = minZ < value ? minZ : value;
      maxZ = maxZ > value ? maxZ : value;
    }
    double channelDepth = maxZ - minZ;
    *(double*)((nint)recalc + 5632) = channelDepth;
    double waterDepth = *(double*)((nint)recalc + 5464) - minZ;
    *(double*)((nint)recalc + 5384) = waterDepth;
    // recalc+5128 is one of the two doubles filled by ComputeChannelCoordinates; here it is taken
    // relative to the channel bottom.
    double sensorHeight = *(double*)((nint)recalc + 5128) - minZ;
    *(double*)((nint)recalc + 5640) = sensorHeight;
    // The three ushorts are scaled by 0.001; the first is added whole and the other two are added
    // at half their value, on top of the height.
    double cellCenter = *(ushort*)((nint)xzVel + 33) * 0.001D + sensorHeight + *(ushort*)((nint)xzVel + 35) * 0.001D * 0.5D + *(ushort*)((nint)xzVel + 39) * 0.001D * 0.5D;
    *(double*)((nint)recalc + 5648) = cellCenter;
    // The cell position is kept between 0 and 90% of the water depth.
    double cellLimit = waterDepth * 0.9D;
    if (cellCenter > cellLimit)
      *(double*)((nint)recalc + 5648) = cellLimit;
    if (*(double*)((nint)recalc + 5648) < 0.0D)
      *(double*)((nint)recalc + 5648) = 0.0D;

    // Source codes 3 and 4 replace the reading at xzVel+4 with the short at flow+92 or flow+94.
    double velocity = *(short*)((nint)xzVel + 4);
    byte velocitySource = *(byte*)((nint)flowSetup + 1);
    if (velocitySource == 3)
      velocity = *(short*)((nint)flow + 92);
    if (velocitySource == 4)
      velocity = *(short*)((nint)flow + 94);

    // Modes 2 and above use the power-law factor; lower modes use the ratio branch below.
    if (*(byte*)((nint)flowSetup + 1953) >= 2u)
    {
      if (sensorHeight > 1E-06)
      {
        // Only the writes to recalc are used here: this call may cap the stage copy at
        // recalc+5464, and depth is taken from that capped value.
        ComputeFlowRate(recalc, flow, flowSetup);
        double height = *(double*)((nint)recalc + 5640);
        double stage = *(double*)((nint)recalc + 5464);
        double depth = stage - minZ;
        byte channelType = *(byte*)flowSetup;
        double factor;
        double fullDepth = *(double*)((nint)recalc + 5632);
        // Shape 2 filled past 95% of its full depth combines two 1/6-power terms, measured from
        // the bottom and from the top, and scales them by 3/7.
        if (channelType == 2 && depth > fullDepth * 0.95D)
        {
          double upper = fullDepth * 0.9D;
          if (height > upper)
            height = upper;
          double lower = fullDepth * 0.1D;
          if (height < lower)
            height = lower;
          factor = ((float)System.Math.Pow(fullDepth / (fullDepth - height), 0.16666666666666666D) + (float)System.Math.Pow(fullDepth / height, 0.16666666666666666D)) * 0.42857142857142855D;
        }
        else
        {
          double upper = depth * 0.9D;
          if (height > upper)
            height = upper;
          double lower = depth * 0.1D;
          if (height < lower)
            height = lower;
          // The height is kept within 10% to 90% of the depth; depth 1.0 and height 0.5 give
          // 2^(1/6) ≈ 1.1225, times 6/7 ≈ 0.962.
          factor = System.Math.Pow(depth / height, 0.16666666666666666D) * 0.8571428571428571D;
        }
        double* meanVelocity = (double*)((nint)recalc + 5664);
        // Shape 6 uses the velocity without a profile factor; every result is scaled by 0.001.
        if (channelType == 6)
          *meanVelocity = velocity * 0.001D;
        else
          *meanVelocity = factor * 0.001D * velocity;
        *(double*)((nint)flow + 36) = *(double*)((nint)flow + 28) * *meanVelocity;
      }
      else
      {
        *(double*)((nint)recalc + 5664) = 0.0D;
        *(double*)((nint)flow + 36) = 0.0D;
      }
    }
    else
    {
      double* ratio = (double*)((nint)recalc + 5656);
      // Shape 2 above 95% full uses a quadratic in channel depth; otherwise the ratio uses r =
      // cell position / water depth.
      if (*(byte*)flowSetup == 2 && waterDepth > channelDepth * 0.95D)
      {
        *ratio = channelDepth * 0.0105D + 0.9662D - channelDepth * 0.0011D * channelDepth;
      }
      else
      {
        // r = 0.5 gives 0.5^(7/6) ≈ 0.4454, so the ratio is 0.5 / 0.5546 ≈ 0.902.
        double relativeHeight = *(double*)((nint)recalc + 5648) / waterDepth;
        *ratio = (1.0D - relativeHeight) / (1.0D - System.Math.Pow(relativeHeight, 1.1666666666666667D));
      }
      // This branch reads the short at xzVel+4 directly.
      double meanVelocity = *ratio * 0.001D * *(short*)((nint)xzVel + 4);
      *(double*)((nint)recalc + 5664) = meanVelocity;
      *(double*)((nint)flow + 36) = *(double*)((nint)flow + 28) * meanVelocity;
    }
  }

  /// <summary>
  /// Sets the flow to flow+28 times the first short of xzVel scaled by 0.001, with no profile
  /// correction.
  /// </summary>
  internal static void UpdateFlowRateLinear(UswRecalculateFlow* recalc, FlowSubSample* flowSubSample, FlowSample* flow, FlowSetup* flowSetup, XzVelocity* xzVel)
  {
    *(double*)((nint)flow + 36) = *(double*)((nint)flow + 28) * 0.001D * *(short*)xzVel;
  }

  /// <summary>
  /// Returns the distance from a point to a segment and keeps each intermediate in recalc scratch
  /// slots from 7704 to 7800.
  /// </summary>
  internal static double ComputePerpendicularDistance(UswRecalculateFlow* recalc, double Y1, double Z1, double Y2, double Z2, double CellY, double CellZ)
  {
    double segmentY = Y2 - Y1;
    *(double*)((nint)recalc + 7704) = segmentY;
    double segmentZ = Z2 - Z1;
    *(double*)((nint)recalc + 7712) = segmentZ;
    double segmentLength = System.Math.Sqrt(segmentZ * segmentZ + segmentY * segmentY);
    *(double*)((nint)recalc + 7720) = segmentLength;
    double startY = CellY - Y1;
    *(double*)((nint)recalc + 7728) = startY;
    double startZ = CellZ - Z1;
    *(double*)((nint)recalc + 7736) = startZ;
    double startDistance = System.Math.Sqrt(startZ * startZ + startY * startY);
    *(double*)((nint)recalc + 7744) = startDistance;
    double endY = CellY - Y2;
    *(double*)((nint)recalc + 7752) = endY;
    double endZ = CellZ - Z2;
    *(double*)((nint)recalc + 7760) = endZ;
    double endDistance = System.Math.Sqrt(endZ * endZ + endY * endY);
    *(double*)((nint)recalc + 7768) = endDistance;
    // The 2D cross product divided by the segment length gives the distance to the infinite line
    // through the segment.
    double cross = startZ * segmentY - startY * segmentZ;
    *(double*)((nint)recalc + 7776) = cross;
    double perpendicular = System.Math.Sqrt(cross * cross) / segmentLength;
    *(double*)((nint)recalc + 7784) = perpendicular;
    double perpendicularSquared = perpendicular * perpendicular;
    // By Pythagoras, each projection is the distance along the line from one end to the foot of
    // the perpendicular.
    double startProjection = System.Math.Sqrt(startDistance * startDistance - perpendicularSquared);
    *(double*)((nint)recalc + 7792) = startProjection;
    double endProjection = System.Math.Sqrt(endDistance * endDistance - perpendicularSquared);
    *(double*)((nint)recalc + 7800) = endProjection;
    // A projection longer than the segment puts the foot outside it, so the nearer endpoint is
    // used: segment (0,0)–(2,0) and point (3,1) give projection 3 > 2, so the result is √2 ≈
    // 1.414.
    if (startProjection > segmentLength || endProjection > segmentLength)
    {
      if (startDistance > endDistance)
        *(double*)((nint)recalc + 7784) = endDistance;
      else
        *(double*)((nint)recalc + 7784) = startDistance;
    }
    return *(double*)((nint)recalc + 7784);
  }

  /// <summary>
  /// Returns the smallest segment distance along the polyline; DatumLength must be at least 2
  /// because index 1 is read first.
  /// </summary>
  internal static double ComputeMinimumDistance(UswRecalculateFlow* recalc, double* ChannelY, double* ChannelZ, ushort DatumLength, double Y, double Z)
  {
    *(double*)((nint)recalc + 7856) = ComputePerpendicularDistance(recalc, ChannelY[0], ChannelZ[0], ChannelY[1], ChannelZ[1], Y, Z);
    // The loop starts at 1 because segment 0 seeded the minimum, so DatumLength of 2 checks one
    // segment.
    int segmentCount = DatumLength - 1;
    for (int i = 1; i < segmentCount; i++)
    {
      double distance = ComputePerpendicularDistance(recalc, ChannelY[i], ChannelZ[i], ChannelY[i + 1], ChannelZ[i + 1], Y, Z);
      *(double*)((nint)recalc + 7864) = distance;
      if (distance < *(double*)((nint)recalc + 7856))
        *(double*)((nint)recalc + 7856) = distance;
    }
    return *(double*)((nint)recalc + 7856);
  }

  /// <summary>
  /// Fits a quadratic of normalised beam velocity against stage and, when it is accepted, smooths
  /// it into the coefficients held in iqState; returns 1 only in that case.
  /// </summary>
  internal static int UpdateRegressionEstimate(UswRecalculateFlow* recalc, FlowSubSample* flowSubSample, FlowSample* flow, FlowSetup* flowSetup, XzVelocity* xzVel, IQState* iqState, IQSetup* iqSetup)
  {
    byte channelType = *(byte*)flowSetup;
    double* sign = (double*)((nint)recalc + 24);
    // The sign is +1 only for shapes other than 1 and 2 with the byte at flowSetup+2 set; recalc+0
    // becomes the signed int at +4 scaled by 0.0001.
    if (channelType != 1 && channelType != 2 && *(byte*)((nint)flowSetup + 2) != 0)
      *sign = 1D;
    else
      *sign = -1D;
    *(double*)recalc = *(int*)((nint)flowSetup + 4) * (*sign * 0.0001D);

    // Needs enough cells across both beams, a nonzero divisor and a reading at flow+80 not below
    // the threshold; a NaN on either side of that comparison still passes.
    if (*(ushort*)((nint)flowSubSample + 2658) + *(ushort*)((nint)flowSubSample + 2656) >= *(byte*)((nint)flowSetup + 1943)
        && *(float*)((nint)flowSubSample + 2672) != 0f
        && !(System.Math.Abs(*(short*)((nint)flow + 80) * 0.001D) < *(float*)((nint)flowSetup + 1948)))
    {
      *(double*)((nint)recalc + 14032) = *(float*)((nint)flowSubSample + 2668);
      *(double*)((nint)recalc + 14040) = *(float*)((nint)flowSubSample + 2672);
      ushort interval = *(ushort*)((nint)iqSetup + 202);
      int weight = 20;
      // The smoothing weight is 300 / interval, kept within 3 to 20: interval 60 gives 5, 10 gives
      // 20 and 200 gives 3; a zero interval gives 20.
      if (interval > 0u)
      {
        weight = 300 / interval;
        if (weight < 3)
          weight = 3;
        else if (weight > 20)
          weight = 20;
      }

      double* ratios = (double*)((nint)recalc + 14064);
      for (int beam = 0; beam < 2; beam++)
      {
        // The two beams lie 914 bytes apart for velocity and 1024 bytes apart for the base; a
        // positive ratio is inverted and any other value is kept as it is.
        double ratio = *(short*)((nint)xzVel + 1878 + beam * 914) * 0.001D / System.Math.Pow(*(double*)((nint)xzVel + 13928 + beam * 1024), *(double*)((nint)recalc + 14032)) / *(double*)((nint)recalc + 14040);
        ratios[beam] = ratio;
        if (ratio > 0.0D)
          ratios[beam] = 1D / ratio;
      }
      *(float*)((nint)flowSubSample + 2708) = (float)(*(double*)((nint)recalc + 14064));
      *(float*)((nint)flowSubSample + 2712) = (float)(*(double*)((nint)recalc + 14072));
      double ratio1 = *(double*)((nint)recalc + 14064);
      double ratio2 = *(double*)((nint)recalc + 14072);
      // New ratios outside 0.5 to 1.5 or NaN leave the smoothed values at +2716 and +2720
      // unchanged, and those values are still used below.
      if (!(ratio1 < 0.5D) && !(ratio1 > 1.5D) && !(ratio2 < 0.5D) && !(ratio2 > 1.5D) && _isnan(ratio1) == 0 && _isnan(ratio2) == 0)
      {
        double previous1 = *(float*)((nint)iqState + 76);
        double previous2 = *(float*)((nint)iqState + 80);
        if (previous1 < 0.5D || previous1 > 1.5D || previous2 < 0.5D || previous2 > 1.5D || _isnan(previous1) != 0 || _isnan(previous2) != 0)
        {
          *(float*)((nint)flowSubSample + 2716) = (float)(*(double*)((nint)recalc + 14064));
          *(float*)((nint)flowSubSample + 2720) = (float)(*(double*)((nint)recalc + 14072));
        }
        else
        {
          float weightFactor = weight;
          // Blending as (previous × w + new) / (w + 1): previous 1.0, new 1.3 and w 5 give 1.05.
          double scale = 1D / (weight + 1);
          *(float*)((nint)flowSubSample + 2716) = (float)((*(float*)((nint)iqState + 76) * weightFactor + *(double*)((nint)recalc + 14064)) * scale);
          *(float*)((nint)flowSubSample + 2720) = (float)((*(float*)((nint)iqState + 80) * weightFactor + *(double*)((nint)recalc + 14072)) * scale);
        }
      }
      *(double*)((nint)recalc + 9920) = *(float*)((nint)flowSubSample + 2716);
      *(double*)((nint)recalc + 9928) = *(float*)((nint)flowSubSample + 2720);

      // The stage minimum and maximum start at the offset, so the range always includes it.
      int pointCount = 0;
      double offset = *(double*)recalc;
      *(double*)((nint)recalc + 14048) = offset;
      *(double*)((nint)recalc + 14056) = offset;
      for (int beam = 0; beam < 2; beam++)
      {
        ushort cellCount = *(ushort*)((nint)flowSubSample + 2656 + beam * 2);
        *(ushort*)((nint)recalc + 14080) = cellCount;
        nint velocityBase = (nint)xzVel + 1878 + beam * 914;
        nint stageBase = (nint)xzVel + 5736 + beam * 1024;
        double beamRatio = *(double*)((nint)recalc + 9920 + beam * 8);
        for (int cell = 0; cell < *(ushort*)((nint)recalc + 14080); cell++)
        {
          // The stage array holds 256 doubles before it reaches the ratio array 2048 bytes on, so
          // both beams' cells together must fit within 256 points.
          double* point = (double*)((nint)recalc + 9936 + pointCount * 8);
          *(double*)((nint)point + 2048) = *(short*)(velocityBase + cell * 7) * 0.001D / System.Math.Pow(*(double*)(stageBase + cell * 8 + 8192), *(double*)((nint)recalc + 14032)) * beamRatio / *(double*)((nint)recalc + 14040);
          double stage = *(double*)(stageBase + cell * 8);
          *point = stage;
          if (stage < *(double*)((nint)recalc + 14048))
            *(double*)((nint)recalc + 14048) = stage;
          if (*point > *(double*)((nint)recalc + 14056))
            *(double*)((nint)recalc + 14056) = *point;
          pointCount++;
        }
      }

      // Fits a quadratic to the points gathered above, with stages at recalc+9936 and ratio values 2048
      // bytes further on at recalc+11984. Both arrays share the same pointCount index.
      QuadraticRegression((double*)((nint)recalc + 9936), (double*)((nint)recalc + 11984), pointCount, (double*)((nint)recalc + 14120), (double*)((nint)recalc + 14128), (double*)((nint)recalc + 14136));
      // One minus the fitted value at the offset is added to the third coefficient.
      double correction = 1D - QuadraticValue(*(double*)((nint)recalc + 14120), *(double*)((nint)recalc + 14128), *(double*)((nint)recalc + 14136), *(double*)recalc);
      *(double*)((nint)recalc + 14088) = correction;
      *(double*)((nint)recalc + 14136) = *(double*)((nint)recalc + 14136) + correction;
      *(float*)((nint)flowSubSample + 2676) = (float)(*(double*)((nint)recalc + 14120));
      *(float*)((nint)flowSubSample + 2680) = (float)(*(double*)((nint)recalc + 14128));
      *(float*)((nint)flowSubSample + 2684) = (float)(*(double*)((nint)recalc + 14136));

      // Takes the last cell index of each beam, or 0 for an empty beam, and stores that cell's
      // stage at recalc+8 for beam 0 and recalc+16 for beam 1.
      short* lastCell = (short*)((nint)recalc + 5266);
      ushort firstCount = *(ushort*)((nint)flowSubSample + 2656);
      if (firstCount > 0u)
        *lastCell = (short)(firstCount - 1);
      else
        *lastCell = 0;
      *(double*)((nint)recalc + 8) = *(double*)(*(ushort*)lastCell * 8 + (nint)xzVel + 5736);
      ushort secondCount = *(ushort*)((nint)flowSubSample + 2658);
      if (secondCount > 0u)
        *lastCell = (short)(secondCount - 1);
      else
        *lastCell = 0;
      double lastStage = *(double*)(*(ushort*)lastCell * 8 + (nint)xzVel + 6760);
      *(double*)((nint)recalc + 16) = lastStage;

      // A nonzero result from wi for the new coefficients commits the ratios, the stage range and
      // the blended coefficients to iqState; a zero result leaves iqState untouched and sets the
      // range to the offset.
      if (wi(recalc, *(double*)((nint)recalc + 14120), *(double*)((nint)recalc + 14128), *(double*)((nint)recalc + 14136), *(double*)recalc, *(double*)((nint)recalc + 8), lastStage) != 0)
      {
        *(float*)((nint)iqState + 76) = *(float*)((nint)flowSubSample + 2716);
        *(float*)((nint)iqState + 80) = *(float*)((nint)flowSubSample + 2720);
        *(float*)((nint)flowSubSample + 2700) = (float)(*(double*)((nint)recalc + 14048));
        *(float*)((nint)flowSubSample + 2704) = (float)(*(double*)((nint)recalc + 14056));
        double previousA = *(float*)((nint)iqState + 56);
        double previousB = *(float*)((nint)iqState + 60);
        double previousC = *(float*)((nint)iqState + 64);
        float* coefficientA = (float*)((nint)flowSubSample + 2688);
        float* coefficientB = (float*)((nint)flowSubSample + 2692);
        float* coefficientC = (float*)((nint)flowSubSample + 2696);
        // If the stored coefficients get a zero result from the same call, the new fit replaces
        // them without blending.
        if (wi(recalc, previousA, previousB, previousC, *(double*)recalc, *(double*)((nint)recalc + 8), *(double*)((nint)recalc + 16)) == 0)
        {
          *coefficientA = (float)(*(double*)((nint)recalc + 14120));
          *coefficientB = (float)(*(double*)((nint)recalc + 14128));
          *coefficientC = (float)(*(double*)((nint)recalc + 14136));
        }
        else
        {
          float weightFactor = weight;
          float scale = 1f / (weight + 1);
          *coefficientA = (float)(weightFactor * previousA + *(double*)((nint)recalc + 14120)) * scale;
          *coefficientB = (float)(previousB * weightFactor + *(double*)((nint)recalc + 14128)) * scale;
          *coefficientC = (float)(weightFactor * previousC + *(double*)((nint)recalc + 14136)) * scale;
        }
        *(float*)((nint)iqState + 56) = *coefficientA;
        *(float*)((nint)iqState + 60) = *coefficientB;
        *(float*)((nint)iqState + 64) = *coefficientC;
        return 1;
      }
      *(float*)((nint)flowSubSample + 2700) = (float)(*(double*)recalc);
      *(float*)((nint)flowSubSample + 2704) = (float)(*(double*)recalc);
    }
    else
    {
      *(float*)((nint)flowSubSample + 2708) = 0f;
      *(float*)((nint)flowSubSample + 2712) = 0f;
      *(float*)((nint)flowSubSample + 2676) = 0f;
      *(float*)((nint)flowSubSample + 2680) = 0f;
      *(float*)((nint)flowSubSample + 2684) = 0f;
      *(float*)((nint)flowSubSample + 2700) = (float)(*(double*)recalc);
      *(float*)((nint)flowSubSample + 2704) = (float)(*(double*)recalc);
    }
    return 0;
  }

  /// <summary>
  /// Accepts m from 0.1 to 0.333, written as their single-precision values widened to double; the
  /// NaN test is needed because NaN passes both comparisons.
  /// </summary>
  internal static int IsCoefficientInRange(UswRecalculateFlow* recalc, double m)
  {
    if (!(m < 0.10000000149011612D) && !(m > 0.3330000042915344D) && _isnan(m) == 0)
      return 1;
    return 0;
  }
}
