/*
 * Recomputes a flow sample's discharge from its stage and velocity data, and checks the fitted
 * profiles it relies on. RecalculateDischarge is the entry point: after its validity checks it
 * picks an index rating, UpdateFlowRate, or a geometry integrator (IntegrateChannelFlow for
 * channels, IntegratePipeFlow for pipes), then derives Vel_Mean from Flow and Area. The methods
 * share the recalc buffer as scratch space at fixed offsets. The three quadratic profile
 * coefficients and two lateral limits copied there are read by ComputeVelocityGradient and the
 * integrators. Velocity fields use 32639 as the missing marker, and a missing velocity zeroes
 * Flow.
 */
using System;

partial class Module1
{
    /// <summary>
    /// Accepts a fitted quadratic profile (returns 1) only when its value at CenterY is within 0.01
    /// of 1.0 and its values at LeftY and RightY both lie in -2..4; the three values are stored in
    /// recalc on the way. All-zero coefficients mean no fit and return 0, as does any NaN
    /// coefficient. Example: center 1.004, left 0.8 and right -1.5 passes; a center of 1.02 or a
    /// right of 4.3 fails.
    /// </summary>
    unsafe internal static int ValidateQuadraticProfile(UswRecalculateFlow *recalc, double coefA, double coefB, double coefC, double CenterY, double LeftY, double RightY)
    {
        int result = default(int);
        double leftValue;
        // The all-zero test comes before the NaN test, so this case returns 0 without writing the
        // evaluated values into recalc.
        if ((coefA == 0.0 && coefB == 0.0 && coefC == 0.0))
        {
            return 0;
        }

        if ((_isnan(coefA) == 0 && _isnan(coefB) == 0 && _isnan(coefC) == 0))
        {
            *(double*)((byte*)recalc + 14096) = QuadraticValue(coefA, coefB, coefC, CenterY);
            *(double*)((byte*)recalc + 14104) = QuadraticValue(coefA, coefB, coefC, LeftY);
            *(double*)((byte*)recalc + 14112) = QuadraticValue(coefA, coefB, coefC, RightY);
            // The profile passes only if it is normalized to about 1 at the center; a deviation
            // above 0.01 returns 0 before the side values are looked at.
            if (!(Math.Abs(*(double*)((byte*)recalc + 14096) - 1.0) > 0.01))
            {
                leftValue = *(double*)((byte*)recalc + 14104);
                // The side bounds are tested with negated comparisons, so exactly -2.0 or 4.0
                // still passes.
                if (!(leftValue < -2.0) && !(leftValue > 4.0) && !(*(double*)((byte*)recalc + 14112) < -2.0) && !(*(double*)((byte*)recalc + 14112) > 4.0))
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }
            }
            else
            {
                result = 0;
            }
        }
        else
        {
            result = 0;
        }

        return result;
    }

    /// <summary>
    /// Returns 1 when both correction factors lie in the inclusive range 0.5 to 1.5 and neither is
    /// NaN, otherwise 0. Example: (0.5, 1.5) passes, while (1.0, 1.51) and (0.49, 1.0) fail.
    /// </summary>
    unsafe internal static int ValidateCorrectionFactors(UswRecalculateFlow *recalc, double firstFactor, double secondFactor)
    {
        if ((firstFactor >= 0.5 && firstFactor <= 1.5 && secondFactor >= 0.5 && secondFactor <= 1.5 && _isnan(firstFactor) == 0 && _isnan(secondFactor) == 0))
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Derives the horizontal skew of a sample and stores it truncated into
    /// FlowSample.HorizontalSkew. The skew is the percent change of the fitted quadratic profile
    /// between the two lateral limits, per unit of distance between them. The coefficients and
    /// limits are first copied from the subsample's floats into recalc doubles.
    /// IntegrateChannelFlow fills the same three coefficient slots from the same subsample offsets.
    /// </summary>
    unsafe internal static void ComputeVelocityGradient(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup)
    {
        double gradient;
        double clamped;
        *(double*)((byte*)recalc + 14120) = *(float*)((byte*)flowSubSample + 2688);
        *(double*)((byte*)recalc + 14128) = *(float*)((byte*)flowSubSample + 2692);
        *(double*)((byte*)recalc + 14136) = *(float*)((byte*)flowSubSample + 2696);
        *(double*)((byte*)recalc + 14048) = *(float*)((byte*)flowSubSample + 2700);
        *(double*)((byte*)recalc + 14056) = *(float*)((byte*)flowSubSample + 2704);
        // Skew is computed only when the two limits are at least 0.5 apart and |Vel_Mean| (mm/s,
        // offset 44) reaches the threshold float in flowSetup; otherwise HorizontalSkew becomes 0.
        // Closer limits would divide by a small or zero distance.
        if ((!(Math.Abs(*(double*)((byte*)recalc + 14056) - *(double*)((byte*)recalc + 14048)) < 0.5) && !(Math.Abs((double)*(short*)((byte*)flow + 44)) < *(float*)((byte*)flowSetup + 1948))))
        {
            *(double*)((byte*)recalc + 14144) = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), *(double*)((byte*)recalc + 14056));
            *(double*)((byte*)recalc + 14152) = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), *(double*)((byte*)recalc + 14048));
            *(double*)((byte*)recalc + 14160) = (*(double*)((byte*)recalc + 14144) + *(double*)((byte*)recalc + 14152)) * 0.5;
            // The three values are the profile at the second limit, the profile at the first
            // limit, and their mean. A zero mean gives a zero gradient instead of a division by
            // zero. Example: 1.1 at the first limit and 0.9 at the second, limits 2 apart: (1.1 -
            // 0.9) * 100 / 1.0 / 2 = 10.
            if (*(double*)((byte*)recalc + 14160) == 0.0)
            {
                *(double*)((byte*)recalc + 14168) = 0.0;
            }
            else
            {
                *(double*)((byte*)recalc + 14168) = (*(double*)((byte*)recalc + 14152) - *(double*)((byte*)recalc + 14144)) * 100.0 / *(double*)((byte*)recalc + 14160) / Math.Abs(*(double*)((byte*)recalc + 14056) - *(double*)((byte*)recalc + 14048));
            }

            // Clamping to -100..100 keeps the value inside the sbyte range of HorizontalSkew
            // (-128..127) before the cast.
            byte *gradientPtr = (byte*)recalc + 14168;
            gradient = *(double*)gradientPtr;
            if (gradient < -100.0)
            {
                *(double*)gradientPtr = -100.0;
            }
            else if (gradient > 100.0)
            {
                *(double*)gradientPtr = 100.0;
            }

            // Offset 175 is FlowSample.HorizontalSkew. The cast through int truncates toward zero,
            // so 10.7 is stored as 10 and -3.9 as -3.
            byte *skewPtr = (byte*)flow + 175;
            clamped = *(double*)gradientPtr;
            *(sbyte*)skewPtr = (sbyte)(int)clamped;
        }
        else
        {
            *(sbyte*)((byte*)flow + 175) = 0;
        }
    }

    /// <summary>
    /// Recomputes Area, Flow and Vel_Mean of a sample and mirrors them into the subsample. Returns
    /// 1 when wf or UpdateRegressionEstimate reported nonzero, or when a velocity turned out to be
    /// missing. Returns 0 otherwise, including when the input checks fail. One of three routes is
    /// picked from setup bytes: an index-velocity rating, UpdateFlowRate, or integration by
    /// geometry; Vel_Mean is then derived from Flow / Area.
    /// </summary>
    unsafe internal static int RecalculateDischarge(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel, IQState *iqState, IQSetup *iqSetup)
    {
        // The sample is processed only when all of these hold: Stage is a number; the setup byte
        // at 1940 is nonzero, which also makes Stage subject to the limit (setup int at 1960 times
        // 0.0001); the setup int at offset 8 is within ±1990000000, the same bound
        // IntegratePipeFlow applies to dimensions; and both subsample counts are at least 1.
        if (_isnan(*(double*)((byte*)flow + 20)) == 0 &&
            !(_isnan(*(double*)((byte*)flow + 20)) == 0 && *(byte*)((byte*)flowSetup + 1940) != 0 && *(double*)((byte*)flow + 20) > (double)*(int*)((byte*)flowSetup + 1960) * 0.0001) &&
            Math.Abs(*(int*)((byte*)flowSetup + 8)) <= 1990000000 && *(byte*)((byte*)flowSetup + 1940) != 0 &&
            *(ushort*)((byte*)flowSubSample + 2652) >= 1U && *(ushort*)((byte*)flowSubSample + 2654) >= 1U)
        {
            double area;
            double level = *(double*)((byte*)flow + 20);
            double meanVelocity = 0.0;
            int result;
            double indexValue;
            // Both calls run, in this order, before any route is chosen; if either returns
            // nonzero, every later return path yields 1.
            int firstCheck = wf(recalc, flowSubSample, flow, flowSetup, xzVel, iqState, iqSetup);
            int secondCheck = UpdateRegressionEstimate(recalc, flowSubSample, flow, flowSetup, xzVel, iqState, iqSetup);
            if (firstCheck != 0 || secondCheck != 0)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            // Setup byte 1 equal to 2 selects the index route. Vel_Index (mm/s) goes through a
            // rating whose slope varies linearly with stage, and Flow is the Area already in the
            // sample times the rated velocity. Example: Vel_Index 500 gives 0.5 m/s; with slope
            // terms 0.1 (per unit of stage) and 0.9, offset 0.02 and stage 2, the result is (0.1 *
            // 2 + 0.9) * 0.5 + 0.02 = 0.57.
            if (*(byte*)((byte*)flowSetup + 1) == 2)
            {
                int indexRaw = *(short*)((byte*)flow + 46);
                // A Vel_Index beyond ±29000 is not rated. The rated velocity becomes 0, so Flow
                // becomes 0, and the index value stored earlier in recalc is left as it was.
                if (Math.Abs(indexRaw) > 29000)
                {
                    *(double*)((byte*)recalc + 5624) = 0.0;
                }
                else
                {
                    indexValue = (double)indexRaw * 0.001;
                    *(double*)((byte*)recalc + 5616) = indexValue;
                    *(double*)((byte*)recalc + 5624) = ((double)*(float*)((byte*)flowSetup + 1908) * level + (double)*(float*)((byte*)flowSetup + 1904)) * indexValue + (double)*(float*)((byte*)flowSetup + 1900);
                }

                *(double*)((byte*)flow + 36) = *(double*)((byte*)flow + 28) * *(double*)((byte*)recalc + 5624);
            }
            else if (*(byte*)((byte*)flowSetup + 1953) >= 2U && *(byte*)((byte*)flowSetup + 0) != 7)
            {
                // Setup byte 1953 of 2 or more routes the sample to UpdateFlowRate, unless the
                // geometry byte is 7. Afterwards NoiseLevel[2] and NoiseLevel[3] (offsets 128 and
                // 130) are set to 0xFFFF. Vel_Mean is written here and rewritten by the common
                // tail.
                UpdateFlowRate(recalc, flowSubSample, flow, flowSetup, xzVel);
                area = *(double*)((byte*)flow + 28);
                // A non-positive Area leaves the mean velocity at 0.
                if (area > 0.0)
                {
                    meanVelocity = *(double*)((byte*)flow + 36) / area;
                }

                *(short*)((byte*)flow + 128) = unchecked((short)65535);
                *(short*)((byte*)flow + 130) = unchecked((short)65535);
                // Offset 84 is VelXYZ[2]. If it holds the missing marker, Flow and Vel_Mean are
                // zeroed, and VelXYZ[2], VelXYZ[3] and the matching xzVel and subsample slots are
                // marked missing. The method then returns 1 at once, skipping the common tail.
                if (*(short*)((byte*)flow + 84) != 32639)
                {
                    *(short*)((byte*)flow + 44) = (short)(int)round(meanVelocity * 1000.0);
                    *(short*)((byte*)flowSubSample + 2768) = (short)(int)round(meanVelocity * 1000.0);
                }
                else
                {
                    *(double*)((byte*)flow + 36) = 0.0;
                    *(short*)((byte*)flow + 44) = 0;
                    *(short*)((byte*)flow + 84) = 32639;
                    *(short*)((byte*)flow + 86) = 32639;
                    *(short*)((byte*)xzVel + 4) = 32639;
                    *(short*)((byte*)xzVel + 6) = 32639;
                    *(double*)((byte*)flowSubSample + 2760) = 0.0;
                    *(short*)((byte*)flowSubSample + 2768) = 0;
                    *(short*)((byte*)flowSubSample + 2808) = 32639;
                    *(short*)((byte*)flowSubSample + 2810) = 32639;
                    result = 1;
                    return result;
                }
            }
            else
            {
                // Otherwise the geometry byte picks the integrator: 0 to 2 channel, 3 to 5 pipe,
                // and 6 Flow = existing Area times xzVel's first velocity (mm/s, hence the 0.001).
                // Any other value sets Flow to 0.
                switch (*(byte*)((byte*)flowSetup + 0))
                {
                case 0:
                case 1:
                case 2:
                    IntegrateChannelFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
                    break;
                case 3:
                case 4:
                case 5:
                    IntegratePipeFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
                    break;
                case 6:
                    *(double*)((byte*)flow + 36) = (*(double*)((byte*)flow + 28) * 0.001) * (double)*(short*)((byte*)xzVel + 0);
                    break;
                default:
                    *(double*)((byte*)flow + 36) = 0.0;
                    break;
                }
            }

            // Common tail of the routes that did not exit early: Vel_Mean = round(Flow / Area *
            // 1000) in mm/s. Example: Flow 3.0 over Area 2.0 gives 1.5, stored as 1500. With an
            // Area of 0 or less, the mean keeps its earlier value, which is 0 unless the
            // UpdateFlowRate route already set it.
            area = *(double*)((byte*)flow + 28);
            if (area > 0.0)
            {
                meanVelocity = *(double*)((byte*)flow + 36) / area;
            }

            // Offset 80 is VelXYZ[0]. If it holds the missing marker, Flow and Vel_Mean are
            // zeroed, and VelXYZ[0], VelXYZ[1] and the matching xzVel and subsample slots are
            // marked missing. The method then returns 1, leaving Area as computed.
            if (*(short*)((byte*)flow + 80) != 32639)
            {
                *(short*)((byte*)flow + 44) = (short)(int)round(meanVelocity * 1000.0);
                *(short*)((byte*)flowSubSample + 2768) = (short)(int)round(meanVelocity * 1000.0);
                return result;
            }
            else
            {
                *(double*)((byte*)flow + 36) = 0.0;
                *(short*)((byte*)flow + 44) = 0;
                *(short*)((byte*)flow + 80) = 32639;
                *(short*)((byte*)flow + 82) = 32639;
                *(short*)((byte*)xzVel + 0) = 32639;
                *(short*)((byte*)xzVel + 2) = 32639;
                *(double*)((byte*)flowSubSample + 2760) = 0.0;
                *(short*)((byte*)flowSubSample + 2768) = 0;
                *(short*)((byte*)flowSubSample + 2804) = 32639;
                *(short*)((byte*)flowSubSample + 2806) = 32639;
                result = 1;
                return result;
            }
        }
        else
        {
            *(double*)((byte*)flow + 36) = 0.0;
            *(short*)((byte*)flow + 44) = 0;
            *(short*)((byte*)flow + 46) = 0;
            *(double*)((byte*)flowSubSample + 2760) = 0.0;
            *(short*)((byte*)flowSubSample + 2768) = 0;
            *(short*)((byte*)flowSubSample + 2770) = 0;
            // Rejected input leaves Area and Stage as they were but zeroes Flow, Vel_Mean and
            // Vel_Index and their subsample copies.
            return 0;
        }
    }

    /// <summary>
    /// Least-squares fit of k in v = k * d^M through the origin, over the subsample's cells: k =
    /// sum(d^M * v) / sum(d^(2M)). Velocities come from xzVel's profile cells in mm/s, scaled to
    /// m/s; depths come from a double array in xzVel. Example: M = 0.5, depths 1 and 4, velocities
    /// 1.0 and 2.0 give (1*1 + 2*2) / (1 + 4) = 1. No cells or a zero denominator returns 0, and
    /// the result is narrowed to float.
    /// </summary>
    unsafe internal static float FitPowerLawCoefficient(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, XzVelocity *xzVel, double M)
    {
        uint remaining;
        double sumSquares;
        double sumProducts = 0.0;
        sumSquares = 0.0;
        double result;
        // The cell count is the subsample ushort at 2652: the same count RecalculateDischarge
        // requires to be at least 1 and IntegratePipeFlow uses.
        if (0 < (int)*(ushort*)((byte*)flowSubSample + 2652))
        {
            double doubleExponent = M * 2.0;

            byte *velocityPtr = (byte*)xzVel + 50;
            byte *depthPtr = (byte*)xzVel + 11880;
            remaining = *(ushort*)((byte*)flowSubSample + 2652);
            do
            {
                double depth = *(double*)depthPtr;
                sumProducts = Math.Pow(depth, M) * ((double)*(short*)velocityPtr * 0.001) + sumProducts;
                sumSquares = Math.Pow(depth, doubleExponent) + sumSquares;
                depthPtr = depthPtr + 8;
                // Velocity cells are 7 bytes apart while depths are consecutive doubles, so the
                // two pointers advance by different strides.
                velocityPtr = velocityPtr + 7;
                remaining = remaining - 1U;
            }
            while (remaining != 0U);
            if (sumSquares > 0.0)
            {
                result = sumProducts / sumSquares;
            }
            else
            {
                result = 0.0;
            }
        }
        else
        {
            result = 0.0;
        }

        return (float)result;
    }

    /// <summary>
    /// Integrates Area and Flow over a channel cross-section, given as station/bed point pairs from
    /// ComputeChannelCoordinates, up to the water level (Stage). Each wetted bed segment is split
    /// into vertical columns and each column into cells. A cell adds its area to Area, and to Flow
    /// its area times the horizontal profile factor, times the vertical power-law mean, times a
    /// scale factor. With no points, only Flow is zeroed and Area keeps its old value.
    /// </summary>
    unsafe internal static void IntegrateChannelFlow(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        double value;
        double maxBed;
        double minBed;

        // Stations fill recalc from offset 320 and bed levels from 1920, 1600 bytes (200 doubles)
        // apart. That is why segmentPtr - 1600 later reads the station paired with a bed level.
        ushort pointCount = ComputeChannelCoordinates(recalc, flowSetup, (double*)((byte*)recalc + 320), (double*)((byte*)recalc + 1920), (double*)((byte*)recalc + 5120), (double*)((byte*)recalc + 5128));
        if (pointCount != 0)
        {
            *(double*)((byte*)recalc + 5464) = *(double*)((byte*)flow + 20);
            // The lowest bed level found here sets the depth step below.
            double firstBed = *(double*)((byte*)recalc + 1920);
            minBed = firstBed;
            maxBed = firstBed;
            int i = pointCount;
            if (1 < i)
            {
                byte *bedPtr = (byte*)recalc + 1928;
                uint remaining = (uint)(i - 1);
                do
                {
                    value = *(double*)bedPtr;
                    if (!(minBed < value))
                    {
                        minBed = value;
                    }

                    if (!(maxBed > value))
                    {
                        maxBed = value;
                    }

                    bedPtr = bedPtr + 8;
                    remaining = remaining - 1U;
                }
                while (remaining != 0U);
            }

            i = pointCount;
            // The station step is 1/75 of the distance between the first and last station, never
            // below 0.01. Example: stations 0 to 30 give a step of 0.4.
            double stationStep = Math.Abs(*(double*)((byte*)recalc + (i * 8 + 312)) - *(double*)((byte*)recalc + 320)) * 0.013333333333333334;
            *(double*)((byte*)recalc + 14176) = stationStep;
            if (stationStep < 0.01)
            {
                *(double*)((byte*)recalc + 14176) = 0.01;
            }

            // The depth step is 1/30 of the depth from the level down to the lowest bed, never
            // below 0.01. Example: a depth of 1.5 gives 0.05.
            double depthStep = Math.Abs(*(double*)((byte*)recalc + 5464) - minBed) * 0.03333333333333333;
            *(double*)((byte*)recalc + 14184) = depthStep;
            if (depthStep < 0.01)
            {
                *(double*)((byte*)recalc + 14184) = 0.01;
            }

            *(double*)((byte*)recalc + 14272) = *(float*)((byte*)flowSubSample + 2668);
            *(double*)((byte*)recalc + 5168) = *(float*)((byte*)flowSubSample + 2672);
            *(double*)((byte*)recalc + 14120) = *(float*)((byte*)flowSubSample + 2688);
            *(double*)((byte*)recalc + 14128) = *(float*)((byte*)flowSubSample + 2692);
            *(double*)((byte*)recalc + 14136) = *(float*)((byte*)flowSubSample + 2696);
            *(double*)((byte*)recalc + 14208) = 0.0;
            *(double*)((byte*)recalc + 14216) = 0.0;
            // Each of the pointCount - 1 segments joins point i to point i + 1. A single point
            // gives no segments, so Area and Flow end up 0.
            i = pointCount;
            if (0 < i - 1)
            {
                byte *segmentPtr = (byte*)recalc + 1920;
                uint segments = (uint)(i - 1);
                while (true)
                {
                    double level = *(double*)((byte*)recalc + 5464);
                    double leftBed = *(double*)segmentPtr;
                    double span;
                    // A segment counts only when the level is above at least one of its two bed
                    // levels.
                    if ((level > leftBed) || (level > *(double*)(segmentPtr + 8)))
                    {
                        // When both ends are under water, the whole segment is wetted. When one
                        // end is dry, the wetted span ends where the level meets the bed, found by
                        // linear interpolation. Example: beds 1.0 and 3.0 at stations 10 and 14,
                        // level 2.0: (2 - 1) / (3 - 1) * (14 - 10) + 10 = 12, so the span runs
                        // from 10 to 12.
                        if ((level > leftBed) && (level > *(double*)(segmentPtr + 8)))
                        {
                            *(double*)((byte*)recalc + 14192) = *(double*)(segmentPtr - 1600);
                            *(double*)((byte*)recalc + 14200) = *(double*)(segmentPtr - 1592);
                        }
                        else
                        {
                            if (level > leftBed)
                            {
                                *(double*)((byte*)recalc + 14192) = *(double*)(segmentPtr - 1600);
                                double rightBed = *(double*)(segmentPtr + 8);
                                double leftStation = *(double*)(segmentPtr - 1600);
                                *(double*)((byte*)recalc + 14200) = (level - leftBed) / (rightBed - leftBed) * (*(double*)(segmentPtr - 1592) - leftStation) + leftStation;
                            }
                            else
                            {
                                // Only the right end is under water here, so the span starts at
                                // the crossing and runs to the right station.
                                double leftStation = *(double*)(segmentPtr - 1600);
                                *(double*)((byte*)recalc + 14192) = (level - leftBed) / (*(double*)(segmentPtr + 8) - leftBed) * (*(double*)(segmentPtr - 1592) - leftStation) + leftStation;
                                *(double*)((byte*)recalc + 14200) = *(double*)(segmentPtr - 1592);
                            }
                        }

                        // The span keeps its sign, so columns are laid out from the first span
                        // point even when stations decrease; the cell areas below use absolute
                        // values.
                        span = *(double*)((byte*)recalc + 14200) - *(double*)((byte*)recalc + 14192);
                        *(double*)((byte*)recalc + 14232) = span;
                        double spanWidth = Math.Abs(span);
                        // Columns = floor(|span| / station step) + 1, so a span shorter than one
                        // step still gets one column; width = span / columns. Example: a span of 2
                        // with a step of 0.5 gives 5 columns of 0.4.
                        ushort columnCount = (ushort)(((uint)Math.Floor(spanWidth / *(double*)((byte*)recalc + 14176)) & 65535u) + 1u);
                        *(double*)((byte*)recalc + 136) = span / columnCount;
                        if (spanWidth > 0.0)
                        {
                            int column = 0;
                            int columns = columnCount;
                            if (0 < columns)
                            {
                                while (true)
                                {
                                    // Columns are evaluated at their centers. The bed there comes
                                    // from InterpolateChannel over the full point list passed in,
                                    // not only this segment's two points.
                                    double columnStation = ((double)column + 0.5) * *(double*)((byte*)recalc + 136) + *(double*)((byte*)recalc + 14192);
                                    *(double*)((byte*)recalc + 14248) = columnStation;
                                    *(double*)((byte*)recalc + 14264) = InterpolateChannel(recalc, (double*)((byte*)recalc + 320), (double*)((byte*)recalc + 1920), columnStation, pointCount);
                                    double bedLevel = *(double*)((byte*)recalc + 14264);
                                    level = *(double*)((byte*)recalc + 5464);
                                    // A column whose interpolated bed is at or above the level
                                    // adds nothing.
                                    if (level > bedLevel)
                                    {
                                        double depth = level - bedLevel;
                                        *(double*)((byte*)recalc + 14240) = depth;
                                        // Cells = floor(depth / depth step) + 1 and height = depth
                                        // / cells; cell centers sit (cell + 0.5) heights above the
                                        // column bed.
                                        ushort cellCount = (ushort)(((uint)Math.Floor(Math.Abs(depth) / *(double*)((byte*)recalc + 14184)) & 65535u) + 1u);
                                        *(double*)((byte*)recalc + 144) = depth / cellCount;
                                        int cell = 0;
                                        int cells = cellCount;
                                        if (0 < cells)
                                        {
                                            do
                                            {
                                                double cellHeight = *(double*)((byte*)recalc + 144);
                                                *(double*)((byte*)recalc + 14256) = (cell + 0.5) * cellHeight + *(double*)((byte*)recalc + 14264);
                                                double cellArea = Math.Abs(*(double*)((byte*)recalc + 136) * cellHeight);
                                                *(double*)((byte*)recalc + 14224) = cellArea;
                                                *(double*)((byte*)recalc + 14208) = *(double*)((byte*)recalc + 14208) + cellArea;
                                                // The horizontal factor is the quadratic profile at
                                                // the column station, clamped to the two lateral
                                                // limits, so columns beyond a limit use the value at
                                                // that limit.
                                                float leftLimit = *(float*)((byte*)flowSubSample + 2700);
                                                double station = *(double*)((byte*)recalc + 14248);
                                                if (station < (double)leftLimit)
                                                {
                                                    *(double*)((byte*)recalc + 14280) = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), (double)(leftLimit));
                                                }
                                                else
                                                {
                                                    float rightLimit = *(float*)((byte*)flowSubSample + 2704);
                                                    if ((station > (double)rightLimit))
                                                    {
                                                        *(double*)((byte*)recalc + 14280) = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), (double)(rightLimit));
                                                    }
                                                    else
                                                    {
                                                        *(double*)((byte*)recalc + 14280) = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), station);
                                                    }
                                                }
                                                // When setup byte 1927 equals 1, the distance of the
                                                // cell center comes from ComputeMinimumDistance over
                                                // the station/bed points. Otherwise it is the height
                                                // of the center above this column's bed.
                                                if (*(byte*)((byte*)flowSetup + 1927) == 1)
                                                {
                                                    *(double*)((byte*)recalc + 14288) = ComputeMinimumDistance(recalc, (double*)((byte*)recalc + 320), (double*)((byte*)recalc + 1920), pointCount, *(double*)((byte*)recalc + 14248), *(double*)((byte*)recalc + 14256));
                                                }
                                                else
                                                {
                                                    *(double*)((byte*)recalc + 14288) = *(double*)((byte*)recalc + 14256) - *(double*)((byte*)recalc + 14264);
                                                }

                                                cellHeight = *(double*)((byte*)recalc + 144);
                                                double halfHeight = cellHeight * 0.5;
                                                double distance = *(double*)((byte*)recalc + 14288);
                                                double lower = distance - halfHeight;
                                                double power;
                                                // Flow adds the mean of distance^exponent across the
                                                // cell, [(z + h/2)^p - (z - h/2)^p] / (p * h) with p
                                                // = exponent + 1, times the horizontal factor, cell
                                                // area and scale factor. With exponent 0 the mean is
                                                // 1; with exponent 1 it is z. When the lower edge is
                                                // at or below zero distance, the lower term is
                                                // dropped.
                                                if (lower > 0.0)
                                                {
                                                    power = *(double*)((byte*)recalc + 14272) + 1.0;
                                                    *(double*)((byte*)recalc + 14216) = (Math.Pow(distance + halfHeight, power) - Math.Pow(lower, power)) * (((*(double*)((byte*)recalc + 14280) * *(double*)((byte*)recalc + 14224)) * *(double*)((byte*)recalc + 5168)) / (power * cellHeight)) + *(double*)((byte*)recalc + 14216);
                                                }
                                                else
                                                {
                                                    power = *(double*)((byte*)recalc + 14272) + 1.0;
                                                    *(double*)((byte*)recalc + 14216) = Math.Pow(distance + halfHeight, power) * (((*(double*)((byte*)recalc + 14280) * *(double*)((byte*)recalc + 14224)) * *(double*)((byte*)recalc + 5168)) / (power * cellHeight)) + *(double*)((byte*)recalc + 14216);
                                                }

                                                cell = cell + 1;
                                            }
                                            while (cell < cells);
                                        }
                                    }

                                    column = column + 1;
                                    if (column >= columns)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    segmentPtr = segmentPtr + 8;
                    segments = segments - 1U;
                    if (segments == 0U)
                    {
                        break;
                    }
                }
            }

            *(double*)((byte*)flow + 28) = *(double*)((byte*)recalc + 14208);
            *(double*)((byte*)flow + 36) = *(double*)((byte*)recalc + 14216);
        }
        else
        {
            *(double*)((byte*)flow + 36) = 0.0;
        }
    }

    /// <summary>
    /// Integrates a conduit in slices 0.01 thick (depths 0.005, 0.015, ...) while the depth stays
    /// within the level (Stage). Slice velocities come from a quadratic fitted over depth to the
    /// subsample's cells. Geometry 3 takes a diameter, 4 two dimensions, and 5 a traced outline;
    /// each is reduced to two half extents whose product times pi is the full area. The sliced flow
    /// is then corrected by a percentage that depends on fill.
    /// </summary>
    unsafe internal static void IntegratePipeFlow(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        int sampleCount;
        double meanVelocity;
        double maxVelocity;
        double direction;
        double deviation;
        double height;
        double sumArea;
        double sumFlow;
        double remainingLevel;
        double step;
        double fillPercent;

        double measuredArea = 0.0;
        switch (*(byte*)((byte*)flowSetup + 0))
        {
        case 3:
        {
            // Dimensions are setup ints in units of 0.0001, and a magnitude above 1990000000
            // zeroes Area and Flow. Example: 6000 gives a diameter of 0.6 and both half extents
            // 0.3.
            int diameterRaw = *(int*)((byte*)flowSetup + 1624);
            if (Math.Abs(diameterRaw) > 1990000000)
            {
                *(double*)((byte*)flow + 28) = 0.0;
                *(double*)((byte*)flow + 36) = 0.0;
                return;
            }
            double diameter = diameterRaw * 0.0001;
            *(double*)((byte*)recalc + 5400) = diameter;
            double radius = diameter * 0.5;
            *(double*)((byte*)recalc + 5160) = radius;
            *(double*)((byte*)recalc + 5432) = radius;
            *(double*)((byte*)recalc + 5440) = *(double*)((byte*)recalc + 5160);
            break;
        }
        case 4:
        {
            // Both setup ints must be in range: the one at 1628 is halved into the extent at 5432,
            // the one at 1632 into 5440. Either one out of range zeroes Area and Flow.
            int widthRaw = *(int*)((byte*)flowSetup + 1628);
            if (Math.Abs(widthRaw) <= 1990000000)
            {
                int heightRaw = *(int*)((byte*)flowSetup + 1632);
                if (Math.Abs(heightRaw) <= 1990000000)
                {
                    *(double*)((byte*)recalc + 5416) = heightRaw * 0.0001;
                    double widthMeters = widthRaw * 0.0001;
                    *(double*)((byte*)recalc + 5424) = widthMeters;
                    *(double*)((byte*)recalc + 5432) = widthMeters * 0.5;
                    *(double*)((byte*)recalc + 5440) = *(double*)((byte*)recalc + 5416) * 0.5;
                    break;
                }
            }

            *(double*)((byte*)flow + 28) = 0.0;
            *(double*)((byte*)flow + 36) = 0.0;
            return;
        }
        case 5:
        {
            // ComputePipeCoordinates fills x values at 320 and lower and upper y values at 3520
            // and 4320, 800 bytes (100 doubles) apart. A count of zero points zeroes Area and
            // Flow.
            ushort pointCount = ComputePipeCoordinates(recalc, flowSetup, (double*)((byte*)recalc + 320), (double*)((byte*)recalc + 3520), (double*)((byte*)recalc + 4320), (double*)((byte*)recalc + 5120), (double*)((byte*)recalc + 5128));
            *(ushort*)((byte*)recalc + 5184) = pointCount;
            if (pointCount == 0)
            {
                *(double*)((byte*)flow + 28) = 0.0;
                *(double*)((byte*)flow + 36) = 0.0;

                return;
            }

            *(double*)((byte*)recalc + 5136) = *(double*)((byte*)recalc + 320);
            double firstX = *(double*)((byte*)recalc + 320);
            *(double*)((byte*)recalc + 5144) = firstX;
            // Half the x range becomes the extent at 5440; half the span from the lowest lower y
            // to the highest upper y becomes the extent at 5432.
            if (1U < pointCount)
            {
                double minX = *(double*)((byte*)recalc + 5136);
                double maxX = firstX;
                byte *xPtr = (byte*)recalc + 328;
                uint remaining = (uint)(pointCount - 1);
                do
                {
                    double x = *(double*)xPtr;
                    if (!(minX < x))
                    {
                        minX = x;
                    }

                    *(double*)((byte*)recalc + 5136) = minX;
                    x = *(double*)xPtr;
                    if (!(maxX > x))
                    {
                        maxX = x;
                    }

                    *(double*)((byte*)recalc + 5144) = maxX;
                    xPtr = xPtr + 8;
                    remaining = remaining - 1U;
                }
                while (remaining != 0U);
            }

            double minY = *(double*)((byte*)recalc + 3520);
            double maxY = *(double*)((byte*)recalc + 4320);
            if (1U < pointCount)
            {
                byte *yPtr = (byte*)recalc + 4328;
                uint remainingY = (uint)(pointCount - 1);
                do
                {
                    double lower = *(double*)(yPtr - 800);
                    if (!(minY < lower))
                    {
                        minY = lower;
                    }

                    double upper = *(double*)yPtr;
                    if (!(maxY > upper))
                    {
                        maxY = upper;
                    }

                    yPtr = yPtr + 8;
                    remainingY = remainingY - 1U;
                }
                while (remainingY != 0U);
            }

            *(double*)((byte*)recalc + 5432) = (maxY - minY) * 0.5;
            *(double*)((byte*)recalc + 5440) = (*(double*)((byte*)recalc + 5144) - *(double*)((byte*)recalc + 5136)) * 0.5;
            // Only this geometry takes the Area already in the sample as measuredArea, so its Flow
            // is scaled to that area at the end.
            measuredArea = *(double*)((byte*)flow + 28);
            break;
        }
        default:
            *(double*)((byte*)flow + 36) = 0.0;
            *(double*)((byte*)flow + 28) = 0.0;
            return;
        }

        *(double*)((byte*)recalc + 5464) = *(double*)((byte*)flow + 20);
        // sampleCount starts at 1 to count the profile's first end point, and maxVelocity starts
        // from the first cell's speed.
        sampleCount = 1;
        maxVelocity = Math.Abs((double)*(short*)((byte*)xzVel + 50) * 0.001);
        ushort cellCount = *(ushort*)((byte*)flowSubSample + 2652);
        // The depth and velocity profiles in recalc hold 256 values each, including the two end points.
        if (cellCount > 254)
        {
            *(double*)((byte*)flow + 28) = 0.0;
            *(double*)((byte*)flow + 36) = 0.0;
            return;
        }

        *(ushort*)((byte*)recalc + 14080) = cellCount;
        direction = 1.0;
        meanVelocity = 0.0;
        // The cell size and the ushort at 3429 are in mm. Example: 100 and 50 give firstDepth =
        // (100 + 50) * 0.001 + 0.025 = 0.175. With two cells or fewer it is also lastDepth.
        double cellSize = (double)*(ushort*)((byte*)flowSubSample + 3435);
        double firstDepth = ((double)*(ushort*)((byte*)flowSubSample + 3429) + cellSize) * 0.001 + cellSize * 0.0005;
        double lastDepth = firstDepth;
        double lastVelocity = maxVelocity;
        // With three or more cells, a depth/speed profile is built in which indices 0 and n + 1
        // flank the n cells. Depths step by one cell size and speeds are absolute cell velocities
        // in m/s. Index 0 then gets depth 0 and the average of xzVel's first velocity, the first
        // cell and the peak. Index n + 1 gets one more cell size and the average of the last cell
        // and the peak.
        if (cellCount > 2)
        {
            *(double*)((byte*)recalc + 9936) = firstDepth;
            if (0U < *(ushort*)((byte*)recalc + 14080))
            {
                int cell = 0;
                byte *velocityPtr = (byte*)xzVel + 50;
                byte *profilePtr = (byte*)recalc + 11992;
                do
                {
                    *(double*)profilePtr = Math.Abs((double)*(short*)velocityPtr * 0.001);
                    *(double*)(profilePtr - 2048) = (double)*(ushort*)((byte*)flowSubSample + 3435) * 0.001 + *(double*)(profilePtr - 2048 - 8);
                    double speed = Math.Abs(*(double*)profilePtr);
                    if (speed > maxVelocity)
                    {
                        maxVelocity = speed;
                    }

                    // The signed velocities are summed, so opposing flow lowers the mean; the sum
                    // is divided by n below.
                    meanVelocity = (double)*(short*)velocityPtr * 0.001 + meanVelocity;
                    sampleCount = sampleCount + 1;
                    profilePtr = profilePtr + 8;
                    velocityPtr = velocityPtr + 7;
                    cell = cell + 1;
                }
                while (cell < *(ushort*)((byte*)recalc + 14080));
            }

            *(double*)((byte*)recalc + (sampleCount * 8 + 9936)) = *(double*)((byte*)recalc + (sampleCount * 8 + 9928)) + (double)*(ushort*)((byte*)flowSubSample + 3435) * 0.001;
            *(double*)((byte*)recalc + 11984) = ((Math.Abs((double)*(short*)((byte*)xzVel + 0) * 0.001) + Math.Abs(*(double*)((byte*)recalc + 11992))) + maxVelocity) * 0.3333333333333333;
            *(double*)((byte*)recalc + (sampleCount * 8 + 11984)) = (Math.Abs(*(double*)((byte*)recalc + (sampleCount * 8 + 11976))) + maxVelocity) * 0.5;
            *(double*)((byte*)recalc + 9936) = 0.0;
            // Slices deeper than lastDepth use lastVelocity instead of the quadratic. Example:
            // firstDepth 0.175, 50 mm cells and n = 3 give depths 0, 0.225, 0.275, 0.325 and
            // 0.375, so lastDepth = 0.375.
            lastDepth = *(double*)((byte*)recalc + (sampleCount * 8 + 9936));
            lastVelocity = *(double*)((byte*)recalc + (sampleCount * 8 + 11984));
            if (1 < sampleCount)
            {
                meanVelocity = meanVelocity / (sampleCount - 1);
            }
        }
        else
        {
            meanVelocity = (double)*(short*)((byte*)xzVel + 50) * 0.001;
        }

        // The sign of the mean sets the direction. The profile is fitted on speeds, and the
        // direction is applied to Flow at the end.
        if (meanVelocity < 0.0)
        {
            direction = -1.0;
            meanVelocity = meanVelocity * -1.0;
        }

        cellCount = *(ushort*)((byte*)recalc + 14080);
        // With fewer than three cells no regression runs: the first two coefficients are 0 and the
        // third is the highest cell speed.
        if (cellCount < 3)
        {
            if (0U < cellCount)
            {
                byte *velocityPtr = (byte*)xzVel + 50;
                uint remaining = cellCount;
                do
                {
                    double speed = Math.Abs((double)*(short*)velocityPtr * 0.001);
                    if (speed > maxVelocity)
                    {
                        maxVelocity = speed;
                    }

                    velocityPtr = velocityPtr + 7;
                    remaining = remaining - 1U;
                }
                while (remaining != 0U);
            }

            *(double*)((byte*)recalc + 14120) = 0.0;
            *(double*)((byte*)recalc + 14128) = 0.0;
            *(double*)((byte*)recalc + 14136) = maxVelocity;
        }
        else
        {
            // The n + 2 profile speeds are standardized before the regression: the cell mean is
            // subtracted and the result divided by the deviation. The deviation uses the divisor
            // sampleCount - 1, which equals n.
            double sumSquares = 0.0;
            if (0 <= sampleCount)
            {
                byte *profilePtr = (byte*)recalc + 11984;
                uint remaining = (uint)sampleCount + 1U;
                do
                {
                    double diff = Math.Abs(*(double*)profilePtr) - meanVelocity;
                    sumSquares = diff * diff + sumSquares;
                    profilePtr = profilePtr + 8;
                    remaining = remaining - 1U;
                }
                while (remaining != 0U);
            }

            deviation = Math.Sqrt(1.0 / (sampleCount - 1.0) * sumSquares);
            if (0 <= sampleCount)
            {
                double inverse = 1.0 / deviation;
                byte *profilePtr = (byte*)recalc + 11984;
                uint remaining = (uint)sampleCount + 1U;
                do
                {
                    *(double*)profilePtr = (Math.Abs(*(double*)profilePtr) - meanVelocity) * inverse;
                    profilePtr = profilePtr + 8;
                    remaining = remaining - 1U;
                }
                while (remaining != 0U);
            }

            // The regression gets the depth array, the standardized speeds and sampleCount. Its
            // coefficients are mapped back to m/s by multiplying by the deviation, with the mean
            // added to the third.
            QuadraticRegression((double*)((byte*)recalc + 9936), (double*)((byte*)recalc + 11984), sampleCount, (double*)((byte*)recalc + 14120), (double*)((byte*)recalc + 14128), (double*)((byte*)recalc + 14136));
            *(double*)((byte*)recalc + 14120) = *(double*)((byte*)recalc + 14120) * deviation;
            *(double*)((byte*)recalc + 14128) = deviation * *(double*)((byte*)recalc + 14128);
            *(double*)((byte*)recalc + 14136) = *(double*)((byte*)recalc + 14136) * deviation + meanVelocity;
        }

        *(double*)((byte*)recalc + 5464) = *(double*)((byte*)flow + 20);
        *(double*)((byte*)recalc + 5456) = 0.01;
        height = *(double*)((byte*)recalc + 5432);
        // fullArea is pi times the two half extents, the area of an ellipse with those semi-axes.
        // Example: a 0.3 radius gives 0.2827.
        double fullArea = height * 3.141592653589793 * *(double*)((byte*)recalc + 5440);
        sumArea = 0.0;
        sumFlow = 0.0;
        double depth = 0.005;
        remainingLevel = *(double*)((byte*)recalc + 5464);
        if (height > 0.0)
        {
            do
            {
                double halfWidth = *(double*)((byte*)recalc + 5440);
                // Both half extents shrink by one step per slice, so the values in recalc are
                // reduced after this call. Slicing stops once either extent reaches zero or the
                // depth passes the level.
                if (!(halfWidth > 0.0) || !(depth <= *(double*)((byte*)recalc + 5464)))
                {
                    break;
                }

                // CalculateSectionArea gets the current half extents, the level left above this
                // slice and the step.
                double sliceArea = CalculateSectionArea(recalc, halfWidth, *(double*)((byte*)recalc + 5432), remainingLevel, *(double*)((byte*)recalc + 5456));
                step = *(double*)((byte*)recalc + 5456);
                *(double*)((byte*)recalc + 5432) = *(double*)((byte*)recalc + 5432) - step;
                *(double*)((byte*)recalc + 5440) = *(double*)((byte*)recalc + 5440) - step;
                double sliceVelocity;
                if (depth <= lastDepth)
                {
                    sliceVelocity = QuadraticValue(*(double*)((byte*)recalc + 14120), *(double*)((byte*)recalc + 14128), *(double*)((byte*)recalc + 14136), depth);
                }
                else
                {
                    sliceVelocity = lastVelocity;
                }

                sumArea = sumArea + sliceArea;
                sumFlow = sliceVelocity * sliceArea + sumFlow;
                step = *(double*)((byte*)recalc + 5456);
                depth = depth + step;
                remainingLevel = remainingLevel - step;
            }
            while (*(double*)((byte*)recalc + 5432) > 0.0);
        }

        // The sliced flow is corrected by ((0.24 - 0.0018 f) f - 5.5) percent, where f is the fill
        // percentage. f = 50 removes 2% and f = 20 adds 1.42%. f = 100 removes 0.5% and then,
        // being above 99, another 2.5% of the remainder.
        fillPercent = sumArea * 100.0 / fullArea;
        sumFlow = sumFlow - ((0.24 - fillPercent * 0.0018) * fillPercent - 5.5) * 0.01 * sumFlow;
        if (fillPercent > 99.0)
        {
            sumFlow = sumFlow - sumFlow * 0.025;
        }

        // With a recorded area, Flow is the sliced mean velocity times that area with the
        // direction sign, and Area keeps the recorded value. Example: sliced flow 0.4 over 0.2, a
        // recorded 0.25 and reverse direction give -0.5. Otherwise Area and Flow are the sliced
        // sums.
        if (measuredArea > 0.0)
        {
            // A level below the first slice integrates nothing, so no flow passes the measured area.
            *(double*)((byte*)flow + 36) = sumArea > 0.0 ? sumFlow / sumArea * measuredArea * direction : 0.0;
            *(double*)((byte*)flow + 28) = measuredArea;
            return;
        }

        *(double*)((byte*)flow + 28) = sumArea;
        *(double*)((byte*)flow + 36) = sumFlow * direction;
    }

    /// <summary>
    /// Forwards unchanged to IntegrateChannelFlow.
    /// </summary>
    unsafe internal static void ComputeChannelFlow(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        IntegrateChannelFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
    }

    /// <summary>
    /// Forwards to IntegrateChannelFlow just as ComputeChannelFlow does, so both give identical
    /// results.
    /// </summary>
    unsafe internal static void ComputeChannelFlowAlternate(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        IntegrateChannelFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
    }

    /// <summary>
    /// Forwards unchanged to IntegratePipeFlow.
    /// </summary>
    unsafe internal static void ComputePipeFlow(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        IntegratePipeFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
    }

    /// <summary>
    /// Forwards to IntegratePipeFlow just as ComputePipeFlow does, so both give identical results.
    /// </summary>
    unsafe internal static void ComputePipeFlowAlternate(UswRecalculateFlow *recalc, FlowSubSample *flowSubSample, FlowSample *flow, FlowSetup *flowSetup, XzVelocity *xzVel)
    {
        IntegratePipeFlow(recalc, flowSubSample, flow, flowSetup, xzVel);
    }
}
