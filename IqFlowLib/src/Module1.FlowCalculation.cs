/*
 * Works out the quality flags and the cross-sectional flow figure for one flow sample by reading
 * and writing native records through byte offsets. Field tables name those offsets, and small
 * pointer helpers turn a base pointer plus a byte offset into a typed pointer. ComputeFlowFlags
 * rebuilds the sample's flag word from beam levels, battery life, tilt, depth, temperature and
 * pipe-size tests. CalculateFlowByType checks depth and settings, then picks a geometry routine by
 * ChannelType; each routine writes the result into the sample's Flow field. The UswRecalculateFlow
 * record is shared scratch space: routines store intermediates there (stage, radius, beam index,
 * running tilt means), and the tilt means carry over from one call to the next, so samples must
 * arrive in ensemble order starting at 1.
 */
using System;

internal partial class Module1
{
    // Byte offsets into the native FlowSample record.
    private static class SampleField
    {
        /// <summary>
        /// Read as a 32-bit int and treated as unsigned; ensemble 1 restarts the tilt averaging in
        /// ComputeFlowFlags.
        /// </summary>
        internal const int Ensemble = 0;
        /// <summary>
        /// Double; if it is NaN while VelocityValid is nonzero, flag 8 is set.
        /// </summary>
        internal const int ProcessedVelocity = 12;
        /// <summary>
        /// Double; every geometry routine uses it as the stage and compares it with settings scaled
        /// by 0.0001.
        /// </summary>
        internal const int Depth = 20;
        /// <summary>
        /// Double that receives the computed area or stage-equation value, or 0.
        /// </summary>
        internal const int Flow = 28;
        /// <summary>
        /// Four shorts, one per beam; any one equal to Limits.InvalidReading can raise flag 0x400.
        /// </summary>
        internal const int BeamVelocities = 80;
        /// <summary>
        /// Shorts per beam in tenths (scaled by 0.1 before use); beams 0 to 3 are read.
        /// </summary>
        internal const int BeamAmplitudes = 116;
        internal const int Temperature = 142;
        /// <summary>
        /// Float compared with the deployment MinSurfaceRange byte scaled by 0.1.
        /// </summary>
        internal const int SurfaceRange = 162;
        /// <summary>
        /// Pitch and Roll are shorts in hundredths of a degree.
        /// </summary>
        internal const int Pitch = 170;
        internal const int Roll = 172;
        /// <summary>
        /// Byte; nonzero enables the NaN-velocity test and the beam-velocity check.
        /// </summary>
        internal const int VelocityValid = 176;
        /// <summary>
        /// 16-bit flag word that ComputeFlowFlags clears and then rebuilds bit by bit.
        /// </summary>
        internal const int Flags = 177;
        /// <summary>
        /// Byte; values 2 and 3 map to flags 0x1000 and 0x2000.
        /// </summary>
        internal const int PipeVelocityMessage = 187;
    }

    // Byte offsets into the native UswRecalculateFlow record.
    private static class RecalcField
    {
        /// <summary>
        /// ChannelZ has 1600 bytes, room for 200 doubles, before ChannelY starts; the area routines
        /// fill both through the coordinate builders.
        /// </summary>
        internal const int ChannelZ = 320;
        internal const int ChannelY = 1920;
        /// <summary>
        /// LowerY and UpperY each have room for 100 doubles and hold the pipe's lower and upper Y
        /// for each Z point.
        /// </summary>
        internal const int LowerY = 3520;
        internal const int UpperY = 4320;
        /// <summary>
        /// Bounds written by the coordinate builders.
        /// </summary>
        internal const int ExtentMin = 5120;
        internal const int ExtentMax = 5128;
        internal const int CircleRadius = 5160;
        /// <summary>
        /// Ushort number of points the last coordinate builder produced; 0 forces Flow to 0.
        /// </summary>
        internal const int PointCount = 5184;
        /// <summary>
        /// Ushort that ComputeFlowFlags uses as its beam loop counter; it holds 4 after the loop.
        /// </summary>
        internal const int BeamIndex = 5264;
        /// <summary>
        /// Scratch outputs of the trapezoid, circle and ellipse routines, already scaled by 0.0001.
        /// </summary>
        internal const int TrapezoidBottom = 5368;
        internal const int TrapezoidTop = 5376;
        internal const int TrapezoidHeight = 5384;
        internal const int TrapezoidWaterWidth = 5392;
        internal const int CircleDiameter = 5400;
        internal const int CircleAngle = 5408;
        internal const int EllipseWidth = 5416;
        internal const int EllipseHeight = 5424;
        internal const int EllipseHalfHeight = 5432;
        internal const int EllipseHalfWidth = 5440;
        internal const int EllipseOffset = 5448;
        /// <summary>
        /// Copy of the sample depth that a geometry routine writes before computing.
        /// </summary>
        internal const int Stage = 5464;
        /// <summary>
        /// Area and the fields after it are scratch for CalculateSegmentedFlow; they hold the
        /// pieces of the last segment processed.
        /// </summary>
        internal const int Area = 5472;
        internal const int WetWidth = 5480;
        internal const int LowerBandWidth = 5488;
        internal const int UpperBandWidth = 5496;
        internal const int TriangleHeight = 5504;
        internal const int LeftHeight = 5512;
        internal const int RightHeight = 5520;
        internal const int UpperBandHeight = 5528;
        internal const int EdgeZ = 5536;
        internal const int WaterEdgeZ = 5544;
        internal const int LowerEdgeZ = 5552;
        internal const int UpperEdgeZ = 5560;
        internal const int LeftZ = 5568;
        internal const int RightZ = 5576;
        internal const int LeftUpperY = 5584;
        internal const int RightUpperY = 5592;
        internal const int LeftLowerY = 5600;
        internal const int RightLowerY = 5608;
        /// <summary>
        /// Four doubles, one corrected level per beam.
        /// </summary>
        internal const int CorrectedAmplitude = 14312;
        /// <summary>
        /// Scratch for the decibel correction of the beam being processed.
        /// </summary>
        internal const int CountCorrection = 14344;
        internal const int CosBeamAngle = 14352;
        /// <summary>
        /// Int set to 1 when beams 0 and 1 differ too much.
        /// </summary>
        internal const int BadBeamFlag = 14360;
        /// <summary>
        /// Running tilt means in degrees, kept between calls.
        /// </summary>
        internal const int MeanPitch = 14368;
        internal const int MeanRoll = 14376;
        /// <summary>
        /// Ensemble number last used in the running mean.
        /// </summary>
        internal const int AveragedEnsembles = 14384;
        /// <summary>
        /// For each ping engine, 128 consecutive ushort bin boundaries in millimetres.
        /// </summary>
        internal const int EngineBins = 14800;
    }

    // Byte offsets into the native FlowSetup record.
    private static class FlowSetupField
    {
        /// <summary>
        /// Byte that selects the area routine in CalculateFlowByType (0 to 6).
        /// </summary>
        internal const int ChannelType = 0;
        /// <summary>
        /// Byte; 1 enables the pipe-dimension range check.
        /// </summary>
        internal const int DimensionCheck = 1;
        internal const int ChannelReference = 8;
        /// <summary>
        /// Trapezoid and pipe sizes are ints in units of 0.0001, compared with limits in metres
        /// after scaling.
        /// </summary>
        internal const int TrapezoidBottomWidth = 1612;
        internal const int TrapezoidTopWidth = 1616;
        internal const int TrapezoidHeight = 1620;
        internal const int CircleDiameter = 1624;
        internal const int EllipseHeight = 1628;
        internal const int EllipseWidth = 1632;
        /// <summary>
        /// Eight bytes, one equation type per stage segment.
        /// </summary>
        internal const int EquationType = 1636;
        /// <summary>
        /// SegmentLower and SegmentUpper are eight ints each, scaled by 0.0001.
        /// </summary>
        internal const int SegmentLower = 1644;
        internal const int SegmentUpper = 1676;
        /// <summary>
        /// Eight doubles per coefficient, one per segment; the 64-byte spacing gives that count.
        /// </summary>
        internal const int CoefficientA = 1708;
        internal const int CoefficientB = 1772;
        internal const int CoefficientC = 1836;
        internal const int FlowEnabled = 1940;
        /// <summary>
        /// Byte that picks the DispatchFlowMethod branch and, when 1, switches ComputeFlowFlags to
        /// its reversed tilt tests.
        /// </summary>
        internal const int ProcessingMethod = 1953;
        /// <summary>
        /// Int scaled by 0.0001; a depth above it zeroes Flow and sets flag 0x80.
        /// </summary>
        internal const int MaxDepth = 1960;
        internal const int BeamCheckEnabled = 1973;
    }

    // Byte offsets into the native IQSetup record.
    private static class IqSetupField
    {
        /// <summary>
        /// Deployment and FlowSetup are the starts of sub-blocks read with DeploymentField and
        /// FlowSetupField offsets.
        /// </summary>
        internal const int Deployment = 256;
        internal const int FlowSetup = 396;
    }

    // Byte offsets into the deployment block of IQSetup.
    private static class DeploymentField
    {
        /// <summary>
        /// All are single bytes except MinTemperature and MaxTemperature, which are shorts;
        /// MinSurfaceRange and MaxTiltDeviation are scaled by 0.1 when used.
        /// </summary>
        internal const int MinSurfaceRange = 90;
        internal const int BatteryWarningDays = 91;
        internal const int AmplitudeDifferenceLimit = 92;
        internal const int TiltLimit = 93;
        internal const int MinTemperature = 94;
        internal const int MaxTemperature = 96;
        internal const int MaxTiltDeviation = 98;
    }

    /// <summary>
    /// Per-beam blocks in a FlowSubSample lie 914 bytes apart; the ushort counts for beam b are at
    /// b times 914 plus 3431.
    /// </summary>
    private static class SubSampleField
    {
        internal const int Stride = 914;
        internal const int BeamCounts = 3431;
    }

    /// <summary>
    /// Info holds 84-byte per-beam entries; the angle float for beam b is at (b + 2) times 84.
    /// </summary>
    private static class InfoField
    {
        internal const int BeamStride = 84;
    }

    private static class Limits
    {
        /// <summary>
        /// A reading equal to this marks beam data as missing: an amplitude gives a NaN level, and
        /// a velocity can set flag 0x400.
        /// </summary>
        internal const short InvalidReading = 32639;
        /// <summary>
        /// Integer settings with an absolute value above this are rejected, and the flow routines
        /// then write 0.
        /// </summary>
        internal const int MaxValidSetting = 1990000000;
        /// <summary>
        /// Allowed pipe diameter, height and width in metres, after the 0.0001 scaling; values
        /// outside raise flag 0x800.
        /// </summary>
        internal const double MinPipeDimensionM = 0.4572;
        internal const double MaxPipeDimensionM = 1.8288;
        /// <summary>
        /// π/2 and the degree-to-radian factor π/180.
        /// </summary>
        internal const double HalfPi = 1.5707963267948966;
        internal const double DegreesToRadians = 0.017453292519943295;
    }

    /// <summary>
    /// These helpers add a byte offset to a base pointer and retype the result; callers then index
    /// elements of that type, so the offsets in the tables must match the native layout exactly.
    /// </summary>
    private static unsafe double* DoubleAt(void* structure, int offset)
    {
        return (double*)((byte*)structure + offset);
    }

    private static unsafe float* FloatAt(void* structure, int offset)
    {
        return (float*)((byte*)structure + offset);
    }

    private static unsafe int* IntAt(void* structure, int offset)
    {
        return (int*)((byte*)structure + offset);
    }

    private static unsafe short* ShortAt(void* structure, int offset)
    {
        return (short*)((byte*)structure + offset);
    }

    private static unsafe ushort* UShortAt(void* structure, int offset)
    {
        return (ushort*)((byte*)structure + offset);
    }

    private static unsafe byte* ByteAt(void* structure, int offset)
    {
        return (byte*)structure + offset;
    }

    /// <summary>
    /// Sets one bit in the 16-bit sample flag word and leaves the other bits unchanged.
    /// </summary>
    private static unsafe void SetFlag(FlowSample* flow, int flag)
    {
        // The short is widened through ushort before the OR, so bits already set stay set.
        short* flags = ShortAt(flow, SampleField.Flags);
        *flags = (short)((ushort)*flags | flag);
    }

    /// <summary>
    /// Clears and rebuilds the sample flags and the bad-beam state, and updates the running tilt
    /// means in recalc, which persist between calls. RecorderLifeDays is compared in days against
    /// the battery thresholds.
    /// </summary>
    internal static unsafe void ComputeFlowFlags(UswRecalculateFlow* recalc, FlowSubSample* flowSubSample, FlowSample* flow, IQSetup* iqSetup, Info* info, double RecorderLifeDays)
    {
        // The flag word is cleared before any test, so each call reports only the current sample's
        // conditions.
        byte* deployment = ByteAt(iqSetup, IqSetupField.Deployment);
        byte* setup = ByteAt(iqSetup, IqSetupField.FlowSetup);
        *ShortAt(flow, SampleField.Flags) = 0;
        // The MinSurfaceRange byte is in tenths; for example, 5 means a surface range below 0.5
        // sets flag 0x20.
        if (*FloatAt(flow, SampleField.SurfaceRange) < deployment[DeploymentField.MinSurfaceRange] * 0.1)
        {
            SetFlag(flow, 0x20);
        }
        *IntAt(recalc, RecalcField.BadBeamFlag) = 0;
        // The loop counter is kept in recalc's BeamIndex field, not in a local, so that field
        // holds 4 once the loop ends.
        ushort* beamIndex = UShortAt(recalc, RecalcField.BeamIndex);
        *beamIndex = 0;
        // Levels for four beams are written to CorrectedAmplitude, with NaN for a missing reading.
        double* levels = DoubleAt(recalc, RecalcField.CorrectedAmplitude);
        short* amplitudes = ShortAt(flow, SampleField.BeamAmplitudes);
        ushort next;
        do
        {
            ushort beam = *beamIndex;
            if (amplitudes[beam] == Limits.InvalidReading)
            {
                levels[beam] = double.NaN;
            }
            else
            {
                double* correction = DoubleAt(recalc, RecalcField.CountCorrection);
                // Sample counts for this beam come from its 914-byte block in the sub-sample.
                ushort counts = *UShortAt(flowSubSample, beam * SubSampleField.Stride + SubSampleField.BeamCounts);
                // Zero counts are treated as 10, giving a 10 dB correction instead of taking the
                // log of 0.
                if (counts == 0)
                {
                    *correction = Math.Log10(10.0) * 10.0;
                }
                else
                {
                    *correction = Math.Log10(counts) * 10.0;
                }
                // The angle is passed straight to Math.Cos, so it is taken as radians; the cosine
                // is rounded to float precision.
                float beamAngle = *FloatAt(info, (beam + 2) * InfoField.BeamStride);
                double cosBeamAngle = (float)Math.Cos(beamAngle);
                *DoubleAt(recalc, RecalcField.CosBeamAngle) = cosBeamAngle;
                double absCos = Math.Abs(cosBeamAngle);
                // The slant term 10·log10(1/|cos|) is added only when |cos| > 0.1, which caps it
                // below 10 dB.
                if (absCos > 0.1)
                {
                    *correction = Math.Log10(1.0 / absCos) * 10.0 + *correction;
                }
                // Worked example: amplitude 600 gives 60.0; counts 100 give 20 dB; a cosine of 0.9
                // adds about 0.46; the level is 60.0 − 20.46 = 39.54.
                levels[beam] = amplitudes[beam] * 0.1 - *correction;
            }
            next = (ushort)(*beamIndex + 1);
            *beamIndex = next;
        }
        while (next < 4);

        // Only beams 0 and 1 are compared; if either level is NaN the difference is NaN, the test
        // is false and the bad-beam flag stays 0.
        if (Math.Abs(levels[0] - levels[1]) > deployment[DeploymentField.AmplitudeDifferenceLimit])
        {
            *IntAt(recalc, RecalcField.BadBeamFlag) = 1;
        }
        if (*IntAt(recalc, RecalcField.BadBeamFlag) == 1)
        {
            SetFlag(flow, 0x10);
        }
        // Below 0.042 days sets 0x40; otherwise below the BatteryWarningDays byte sets 4. The two
        // bits are never set together.
        if (RecorderLifeDays < 0.042)
        {
            SetFlag(flow, 0x40);
        }
        else if (RecorderLifeDays < deployment[DeploymentField.BatteryWarningDays])
        {
            SetFlag(flow, 4);
        }
        // Flag 8 is set when velocity was marked valid but the processed value is NaN.
        if (_isnan(*DoubleAt(flow, SampleField.ProcessedVelocity)) != 0 && *ByteAt(flow, SampleField.VelocityValid) > 0)
        {
            SetFlag(flow, 8);
        }

        // Raw pitch and roll in hundredths of a degree; they are scaled by 0.01 wherever they are
        // compared.
        double pitch = *ShortAt(flow, SampleField.Pitch);
        double roll = *ShortAt(flow, SampleField.Roll);
        // With ProcessingMethod 1 the tilt test is reversed: angles must stay near ±180°.
        bool inverted = setup[FlowSetupField.ProcessingMethod] == 1;
        if (inverted)
        {
            // Example: TiltLimit 10 gives a limit of 170; pitch 17500 (175°) passes, but roll
            // −16900 (169°) is below 170 and sets flag 1.
            double limit = 180.0 - deployment[DeploymentField.TiltLimit];
            if (Math.Abs(pitch * 0.01) < limit || Math.Abs(roll * 0.01) < limit)
            {
                SetFlag(flow, 1);
            }
        }
        else
        {
            double limit = deployment[DeploymentField.TiltLimit];
            if (Math.Abs(pitch * 0.01) > limit || Math.Abs(roll * 0.01) > limit)
            {
                SetFlag(flow, 1);
            }
        }
        // For ProcessingMethod 1, angles are moved by 180° toward zero before averaging; for
        // example, 175 becomes −5 and −169 becomes 11.
        double pitchDegrees = pitch * 0.01;
        double rollDegrees = roll * 0.01;
        if (inverted)
        {
            if (pitchDegrees < 0.0)
            {
                pitchDegrees += 180.0;
            }
            else
            {
                pitchDegrees -= 180.0;
            }
            if (rollDegrees < 0.0)
            {
                rollDegrees += 180.0;
            }
            else
            {
                rollDegrees -= 180.0;
            }
        }

        double* meanPitch = DoubleAt(recalc, RecalcField.MeanPitch);
        double* meanRoll = DoubleAt(recalc, RecalcField.MeanRoll);
        uint ensemble = (uint)*IntAt(flow, SampleField.Ensemble);
        // Ensemble 1 seeds the means; ensembles up to 5 update a running mean; later ensembles are
        // only checked against the mean.
        if (ensemble == 1)
        {
            *meanPitch = pitchDegrees;
            *meanRoll = rollDegrees;
        }
        else if (ensemble <= 5)
        {
            // The running mean is ((n − 1)·mean + x)/n; for example, a seed of 1.0 followed by 3.0
            // at ensemble 2 gives 2.0.
            int* averaged = IntAt(recalc, RecalcField.AveragedEnsembles);
            *averaged = (int)ensemble;
            *meanPitch = ((ensemble - 1u) * *meanPitch + pitchDegrees) / ensemble;
            uint count = (uint)*averaged;
            *meanRoll = ((count - 1u) * *meanRoll + rollDegrees) / count;
        }
        else
        {
            // MaxTiltDeviation is in tenths of a degree; a gap from either mean larger than that
            // sets flag 2.
            double maxDeviation = deployment[DeploymentField.MaxTiltDeviation] * 0.1;
            if (Math.Abs(*meanPitch - pitchDegrees) > maxDeviation || Math.Abs(*meanRoll - rollDegrees) > maxDeviation)
            {
                SetFlag(flow, 2);
            }
        }

        double depth = *DoubleAt(flow, SampleField.Depth);
        // Applies only when flow is enabled and depth is a number; MaxDepth is scaled by 0.0001
        // before the comparison.
        if (_isnan(depth) == 0 && setup[FlowSetupField.FlowEnabled] != 0 && depth > *IntAt(setup, FlowSetupField.MaxDepth) * 0.0001)
        {
            SetFlag(flow, 0x80);
        }
        // Temperature is compared with the raw short limits, with no scaling.
        float temperature = *FloatAt(flow, SampleField.Temperature);
        if (temperature < *ShortAt(deployment, DeploymentField.MinTemperature) || temperature > *ShortAt(deployment, DeploymentField.MaxTemperature))
        {
            SetFlag(flow, 0x100);
        }
        // Flag 0x200 is set when beam 0 or beam 1 has an amplitude below 10.0 after the 0.1
        // scaling; the invalid marker is large enough to pass this test.
        if (amplitudes[0] * 0.1 < 10.0 || amplitudes[1] * 0.1 < 10.0)
        {
            SetFlag(flow, 0x200);
        }
        // Runs only when the beam check is enabled and velocity was marked valid; any of the four
        // beam velocities equal to the invalid marker sets 0x400.
        if (setup[FlowSetupField.BeamCheckEnabled] == 1 && *ByteAt(flow, SampleField.VelocityValid) > 0)
        {
            short* velocities = ShortAt(flow, SampleField.BeamVelocities);
            if (velocities[0] == Limits.InvalidReading || velocities[1] == Limits.InvalidReading || velocities[2] == Limits.InvalidReading || velocities[3] == Limits.InvalidReading)
            {
                SetFlag(flow, 0x400);
            }
        }

        byte channelType = setup[FlowSetupField.ChannelType];
        bool checkDimensions = setup[FlowSetupField.DimensionCheck] == 1;
        // Channel type 3 checks the diameter; type 4 checks the ellipse height and width; both use
        // the same metre range and the same flag 0x800.
        if (channelType == 3 && checkDimensions)
        {
            double diameter = *IntAt(setup, FlowSetupField.CircleDiameter) * 0.0001;
            if (diameter > Limits.MaxPipeDimensionM || diameter < Limits.MinPipeDimensionM)
            {
                SetFlag(flow, 0x800);
            }
        }
        if (channelType == 4 && checkDimensions)
        {
            double height = *IntAt(setup, FlowSetupField.EllipseHeight) * 0.0001;
            if (height > Limits.MaxPipeDimensionM || height < Limits.MinPipeDimensionM)
            {
                SetFlag(flow, 0x800);
            }
            double width = *IntAt(setup, FlowSetupField.EllipseWidth) * 0.0001;
            if (width > Limits.MaxPipeDimensionM || width < Limits.MinPipeDimensionM)
            {
                SetFlag(flow, 0x800);
            }
        }

        // Only message values 2 and 3 set flags; other values leave the flags unchanged.
        byte pipeVelMsg = *ByteAt(flow, SampleField.PipeVelocityMessage);
        if (pipeVelMsg == 2)
        {
            SetFlag(flow, 0x1000);
        }
        if (pipeVelMsg == 3)
        {
            SetFlag(flow, 0x2000);
        }
    }

    /// <summary>
    /// Returns the Z on the polyline (ChannelY, ChannelZ) at CellY, using the first segment whose Y
    /// range contains CellY in either direction, or NaN if no segment does. Example: Y = 0, 2 and Z
    /// = 1, 3 with CellY 0.5 gives 0.25·2 + 1 = 1.5.
    /// </summary>
    internal static unsafe double InterpolateChannel(UswRecalculateFlow* recalc, double* ChannelY, double* ChannelZ, double CellY, ushort DatumLength)
    {
        int last = DatumLength - 1;
        for (int index = 0; index < last; index++)
        {
            double y0 = ChannelY[index];
            double y1 = ChannelY[index + 1];
            if ((CellY >= y0 && CellY <= y1) || (CellY <= y0 && CellY >= y1))
            {
                // A flat segment cannot be interpolated, so the smaller of its two Z values is
                // returned.
                if (y0 == y1)
                {
                    double z0 = ChannelZ[index];
                    double z1 = ChannelZ[index + 1];
                    return (z0 < z1) ? z0 : z1;
                }
                double zStart = ChannelZ[index];
                return (CellY - y0) / (y1 - y0) * (ChannelZ[index + 1] - zStart) + zStart;
            }
        }
        // Also reached when DatumLength is 0 or 1, because the loop then has no segments.
        return double.NaN;
    }

    /// <summary>
    /// Calls vk, vl or vm depending on the ProcessingMethod byte: 0, 1, or any other value.
    /// </summary>
    internal static unsafe void DispatchFlowMethod(UswRecalculateFlow* recalc, FlowSetup* flowSetup, Info* info, Setup* setup)
    {
        switch (*ByteAt(flowSetup, FlowSetupField.ProcessingMethod))
        {
            case 0:
                vk(recalc, flowSetup, info, setup);
                break;

            case 1:
                vl(recalc, flowSetup, info, setup);
                break;

            default:
                vm(recalc, flowSetup, info, setup);
                break;
        }
    }

    /// <summary>
    /// Returns a 1-based count of the leading bin boundaries of this ping engine that the depth
    /// reaches, capped at 128. Example: boundaries 100, 200, 300 mm and depth 0.25 m (250 mm) give
    /// 2.
    /// </summary>
    internal static unsafe ushort FindDepthCell(UswRecalculateFlow* recalc, int pingEngine, double depthM)
    {
        // A NaN depth returns cell 0.
        if (_isnan(depthM) != 0)
        {
            return 0;
        }
        // Depth is rounded to whole millimetres to match the bin units; the cast to ushort keeps
        // only the low 16 bits.
        ushort depthMm = (ushort)((uint)round(depthM * 1000.0));
        ushort cell = 0;
        // Each engine owns 128 consecutive ushort boundaries.
        int first = pingEngine * 128;
        ushort* bins = UShortAt(recalc, RecalcField.EngineBins);
        if (depthMm >= bins[first])
        {
            do
            {
                cell++;
            }
            while (depthMm >= bins[cell + first]);
            if (cell != 0)
            {
                return (cell <= 128) ? cell : (ushort)128;
            }
        }
        // When the depth is above the first boundary: return 0 if that boundary is 0xffff or the
        // engine number modulo 4 is 2, otherwise 1.
        if (bins[first] == 0xffff || (ushort)(pingEngine % 4) == 2)
        {
            return cell;
        }
        return 1;
    }

    /// <summary>
    /// Writes Flow as 0 unless depth is a number, does not exceed MaxDepth when flow is enabled,
    /// ChannelReference is within the valid setting range, and flow is enabled; otherwise it hands
    /// off to the routine for ChannelType.
    /// </summary>
    internal static unsafe void CalculateFlowByType(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        double depth = *DoubleAt(flow, SampleField.Depth);
        if (_isnan(depth) == 0)
        {
            // When FlowEnabled is 0 this first test passes, but the next one fails, so Flow still
            // ends up 0.
            if (*ByteAt(flowSetup, FlowSetupField.FlowEnabled) == 0 || !(depth > *IntAt(flowSetup, FlowSetupField.MaxDepth) * 0.0001))
            {
                if (Math.Abs(*IntAt(flowSetup, FlowSetupField.ChannelReference)) <= Limits.MaxValidSetting && *ByteAt(flowSetup, FlowSetupField.FlowEnabled) != 0)
                {
                    switch (*ByteAt(flowSetup, FlowSetupField.ChannelType))
                    {
                        case 0:
                            CalculateAreaFlow(recalc, flow, flowSetup);
                            return;

                        case 1:
                        case 2:
                            CalculateLinearFlow(recalc, flow, flowSetup);
                            return;

                        case 3:
                            CalculateCircularFlow(recalc, flow, flowSetup);
                            return;

                        case 4:
                            CalculateSegmentFlow(recalc, flow, flowSetup);
                            return;

                        case 5:
                            CalculateSegmentedFlow(recalc, flow, flowSetup);
                            return;

                        case 6:
                            CalculatePowerFlow(recalc, flow, flowSetup);
                            return;

                        // Channel types above 6 give 0.
                        default:
                            *DoubleAt(flow, SampleField.Flow) = 0.0;
                            return;
                    }
                }
            }
        }
        *DoubleAt(flow, SampleField.Flow) = 0.0;
    }

    /// <summary>
    /// Sums the wetted area under the depth line over a polyline cross-section built by
    /// ComputeChannelCoordinates, where Y is the vertical coordinate and Z the horizontal one. Flow
    /// is written only when the total is positive; otherwise it keeps its previous value.
    /// </summary>
    internal static unsafe void CalculateAreaFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        double* channelZ = DoubleAt(recalc, RecalcField.ChannelZ);
        double* channelY = DoubleAt(recalc, RecalcField.ChannelY);
        // The count returned is also stored in recalc as PointCount, and a count of 0 ends the
        // routine with Flow set to 0.
        ushort count = ComputeChannelCoordinates(recalc, flowSetup, channelZ, channelY, DoubleAt(recalc, RecalcField.ExtentMin), DoubleAt(recalc, RecalcField.ExtentMax));
        *UShortAt(recalc, RecalcField.PointCount) = count;
        if (count == 0)
        {
            *DoubleAt(flow, SampleField.Flow) = 0.0;
            return;
        }
        double depth = *DoubleAt(flow, SampleField.Depth);
        double area = 0.0;
        int segments = count - 1;
        if (0 < segments)
        {
            for (int index = 0; index < segments; index++)
            {
                double y0 = channelY[index];
                double y1 = channelY[index + 1];
                double dz = channelZ[index + 1] - channelZ[index];
                double width = 0.0;
                double height = 0.0;
                // If both ends are under water the segment is a trapezoid: width dz times the mean
                // water height above the two ends.
                if (depth >= y0 && depth >= y1)
                {
                    width = dz;
                    height = (depth * 2.0 - y0 - y1) * 0.5;
                }
                else if (depth >= y0 && depth < y1)
                {
                    // If only the left end is wet, the segment is a triangle: its wet width is dz
                    // scaled by the fraction of the rise that is under water, and its area is half
                    // that width times the wet height.
                    double wet = depth - y0;
                    width = dz * wet / (y1 - y0);
                    height = wet * 0.5;
                }
                else if (depth < y0 && depth >= y1)
                {
                    // This is the mirror case with only the right end wet; a segment with both
                    // ends above the depth adds nothing.
                    double wet = depth - y1;
                    width = dz * wet / (y0 - y1);
                    height = wet * 0.5;
                }
                // Example: y0 = 0, y1 = 1, dz = 2 and depth 0.5 give a width of 1, a height of
                // 0.25 and an area of 0.25.
                area = Math.Abs(height * width) + area;
            }
            if (area > 0.0)
            {
                *DoubleAt(flow, SampleField.Flow) = area;
            }
        }
    }

    /// <summary>
    /// Trapezoidal channel. The wetted top width grows linearly from the bottom width to the top
    /// width over the full height, and the area is the mean of the bottom and wet widths times the
    /// stage.
    /// </summary>
    internal static unsafe void CalculateLinearFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        int bottomWidth = *IntAt(flowSetup, FlowSetupField.TrapezoidBottomWidth);
        // Any of the three settings out of range gives a Flow of 0.
        if (Math.Abs(bottomWidth) <= Limits.MaxValidSetting && Math.Abs(*IntAt(flowSetup, FlowSetupField.TrapezoidTopWidth)) <= Limits.MaxValidSetting && Math.Abs(*IntAt(flowSetup, FlowSetupField.TrapezoidHeight)) <= Limits.MaxValidSetting)
        {
            *DoubleAt(recalc, RecalcField.TrapezoidBottom) = bottomWidth * 0.0001;
            *DoubleAt(recalc, RecalcField.TrapezoidTop) = *IntAt(flowSetup, FlowSetupField.TrapezoidTopWidth) * 0.0001;
            *DoubleAt(recalc, RecalcField.TrapezoidHeight) = *IntAt(flowSetup, FlowSetupField.TrapezoidHeight) * 0.0001;
            double depth = *DoubleAt(flow, SampleField.Depth);
            *DoubleAt(recalc, RecalcField.Stage) = depth;
            double bottom = *DoubleAt(recalc, RecalcField.TrapezoidBottom);
            // Example: bottom 1.0, top 3.0, height 2.0 and stage 1.0 give a wet width of 2.0 and
            // an area of (2 + 1)·1·0.5 = 1.5.
            double waterWidth = depth / *DoubleAt(recalc, RecalcField.TrapezoidHeight) * (*DoubleAt(recalc, RecalcField.TrapezoidTop) - bottom) + bottom;
            *DoubleAt(recalc, RecalcField.TrapezoidWaterWidth) = waterWidth;
            *DoubleAt(flow, SampleField.Flow) = (waterWidth + bottom) * *DoubleAt(recalc, RecalcField.Stage) * 0.5;
        }
        else
        {
            *DoubleAt(flow, SampleField.Flow) = 0.0;
        }
    }

    /// <summary>
    /// Circular pipe. The filled segment area is r²(θ − sinθ·cosθ), where θ = acos((r − stage)/r).
    /// Example: diameter 10000 gives 1.0 m; at stage 0.5, θ = π/2 and the area is π/8 ≈ 0.393, half
    /// the circle.
    /// </summary>
    internal static unsafe void CalculateCircularFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        int diameter = *IntAt(flowSetup, FlowSetupField.CircleDiameter);
        if (Math.Abs(diameter) > Limits.MaxValidSetting)
        {
            *DoubleAt(flow, SampleField.Flow) = 0.0;
        }
        else
        {
            *DoubleAt(recalc, RecalcField.CircleDiameter) = diameter * 0.0001;
            *DoubleAt(recalc, RecalcField.Stage) = *DoubleAt(flow, SampleField.Depth);
            double radius = *DoubleAt(recalc, RecalcField.CircleDiameter) * 0.5;
            *DoubleAt(recalc, RecalcField.CircleRadius) = radius;
            // A stage outside 0 to 2r puts the acos argument outside −1 to 1, and the result is
            // NaN.
            double angle = Math.Acos((radius - *DoubleAt(recalc, RecalcField.Stage)) / radius);
            *DoubleAt(recalc, RecalcField.CircleAngle) = angle;
            *DoubleAt(flow, SampleField.Flow) = (angle - Math.Sin(angle) * Math.Cos(angle)) * (radius * radius);
        }
    }

    /// <summary>
    /// Elliptical pipe. It computes the area below the stage inside an ellipse with semi-axes
    /// halfWidth and halfHeight, and writes 0 if either setting is out of range.
    /// </summary>
    internal static unsafe void CalculateSegmentFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        if (Math.Abs(*IntAt(flowSetup, FlowSetupField.EllipseHeight)) <= Limits.MaxValidSetting)
        {
            int width = *IntAt(flowSetup, FlowSetupField.EllipseWidth);
            if (Math.Abs(width) <= Limits.MaxValidSetting)
            {
                *DoubleAt(recalc, RecalcField.EllipseWidth) = width * 0.0001;
                *DoubleAt(recalc, RecalcField.EllipseHeight) = *IntAt(flowSetup, FlowSetupField.EllipseHeight) * 0.0001;
                *DoubleAt(recalc, RecalcField.Stage) = *DoubleAt(flow, SampleField.Depth);
                double halfHeight = *DoubleAt(recalc, RecalcField.EllipseHeight) * 0.5;
                *DoubleAt(recalc, RecalcField.EllipseHalfHeight) = halfHeight;
                double halfWidth = *DoubleAt(recalc, RecalcField.EllipseWidth) * 0.5;
                *DoubleAt(recalc, RecalcField.EllipseHalfWidth) = halfWidth;
                // The offset is the stage measured from the ellipse centre, so it is negative
                // below mid-height.
                double offset = *DoubleAt(recalc, RecalcField.Stage) - halfHeight;
                *DoubleAt(recalc, RecalcField.EllipseOffset) = offset;
                double inverse = 1.0 / halfHeight;
                *DoubleAt(flow, SampleField.Flow) = Math.Sqrt(halfHeight * halfHeight - offset * offset) * (offset * halfWidth) * inverse + (Math.Asin(inverse * offset) + Limits.HalfPi) * (halfWidth * halfHeight);
                return;
            }
        }
        *DoubleAt(flow, SampleField.Flow) = 0.0;
    }

    /// <summary>
    /// Returns half the area between an ellipse with semi-axes A, B and an inner ellipse shrunk by
    /// dh, adjusted by twice a strip sum taken over 1° steps with Y clipped at the stage level.
    /// Example: with the stage at B, the result is the half-ring alone; A = B = 1 and dh = 0.1 give
    /// (π − 0.81π)/2 ≈ 0.298.
    /// </summary>
    internal static unsafe double CalculateSectionArea(UswRecalculateFlow* recalc, double A, double B, double Stage, double dh)
    {
        double result = 0.0;
        double outerArea = A * Math.PI * B;
        // The step direction is negative when the stage is at or below B and positive above it;
        // rise is Stage − B, and its sign later decides whether the strip sum is added or
        // subtracted.
        double direction = (Stage <= B) ? -1.0 : 1.0;
        double rise = -(B - Stage);
        double innerA = A - dh;
        double innerB = B - dh;
        double innerArea = innerA * Math.PI * innerB;
        double band = 0.0;
        double angle = 0.0;
        // The strip sum is skipped when the stage equals B or when dh leaves A's magnitude
        // unchanged.
        if (rise != 0.0 && Math.Abs(Math.Abs(A) - Math.Abs(innerA)) > 0.0)
        {
            // The loop ends before the angle reaches π/2 minus one degree scaled by A/B.
            double limit = Limits.HalfPi - A * Limits.DegreesToRadians / B;
            while (Math.Abs(angle) < limit)
            {
                double cos = Math.Cos(angle);
                double innerZ0 = cos * innerA;
                double sin = Math.Sin(angle);
                double innerY0 = sin * innerB;
                double outerZ0 = cos * A;
                double outerY0 = sin * B;
                // Each pass takes matching points on both ellipses at the current angle and at one
                // degree further.
                angle = direction * Limits.DegreesToRadians + angle;
                cos = Math.Cos(angle);
                double innerZ1 = cos * innerA;
                sin = Math.Sin(angle);
                double innerY1 = sin * innerB;
                double outerZ1 = cos * A;
                double outerY1 = sin * B;
                // Any Y whose size exceeds |rise| is replaced by rise, flattening both curves at
                // the stage level.
                double cap = Math.Abs(rise);
                if (Math.Abs(outerY0) > cap)
                {
                    outerY0 = rise;
                }
                if (Math.Abs(outerY1) > cap)
                {
                    outerY1 = rise;
                }
                if (Math.Abs(innerY0) > cap)
                {
                    innerY0 = rise;
                }
                if (Math.Abs(innerY1) > cap)
                {
                    innerY1 = rise;
                }
                double dz = innerZ1 - innerZ0;
                double dy = innerY1 - innerY0;
                double innerEdge = Math.Sqrt(dy * dy + dz * dz);
                dz = outerZ1 - outerZ0;
                dy = outerY1 - outerY0;
                double outerEdge = Math.Sqrt(dy * dy + dz * dz);
                dy = innerY0 - outerY0;
                dz = innerZ0 - outerZ0;
                double side0 = Math.Sqrt(dz * dz + dy * dy);
                dz = innerZ1 - outerZ1;
                dy = innerY1 - outerY1;
                double side1 = Math.Sqrt(dy * dy + dz * dz);
                // Each strip is a trapezoid with the two arc chords as its parallel sides; its
                // thickness is the shorter of the two radial sides, capped at dh.
                double shorter = (side0 < side1) ? side0 : side1;
                double thickness = (shorter < dh) ? shorter : dh;
                band = (outerEdge + innerEdge) * (thickness * 0.5) + band;
                // Stops once the clipped outer and inner Y at the far point have equal size, which
                // happens once both are clipped.
                if (!(Math.Abs(Math.Abs(outerY1) - Math.Abs(innerY1)) > 0.0))
                {
                    break;
                }
            }
        }
        double difference = outerArea - innerArea;
        if (rise > 0.0)
        {
            result = difference * 0.5 + band * 2.0;
        }
        if (rise < 0.0)
        {
            result = difference * 0.5 - band * 2.0;
        }
        if (rise == 0.0)
        {
            result = difference * 0.5;
        }
        return result;
    }

    /// <summary>
    /// Area of water inside a pipe described by a lower and an upper Y for each Z point from
    /// ComputePipeCoordinates. Each segment between neighbouring points adds a trapezoid, a
    /// triangle, or a trapezoid with a band above it, depending on where the stage lies. Flow is
    /// written only for a positive total.
    /// </summary>
    internal static unsafe void CalculateSegmentedFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        double* channelZ = DoubleAt(recalc, RecalcField.ChannelZ);
        double* lowerY = DoubleAt(recalc, RecalcField.LowerY);
        double* upperY = DoubleAt(recalc, RecalcField.UpperY);
        // A count of 0 writes Flow 0 and stops; the count is also stored in recalc as PointCount.
        ushort count = ComputePipeCoordinates(recalc, flowSetup, channelZ, lowerY, upperY, DoubleAt(recalc, RecalcField.ExtentMin), DoubleAt(recalc, RecalcField.ExtentMax));
        *UShortAt(recalc, RecalcField.PointCount) = count;
        if (count == 0)
        {
            *DoubleAt(flow, SampleField.Flow) = 0.0;
            return;
        }
        *DoubleAt(recalc, RecalcField.Stage) = *DoubleAt(flow, SampleField.Depth);
        double* area = DoubleAt(recalc, RecalcField.Area);
        *area = 0.0;
        int segments = count - 1;
        if (0 < segments)
        {
            double stage = *DoubleAt(recalc, RecalcField.Stage);
            double* wetWidth = DoubleAt(recalc, RecalcField.WetWidth);
            double* lowerBandWidth = DoubleAt(recalc, RecalcField.LowerBandWidth);
            double* upperBandWidth = DoubleAt(recalc, RecalcField.UpperBandWidth);
            double* triangleHeight = DoubleAt(recalc, RecalcField.TriangleHeight);
            double* leftHeight = DoubleAt(recalc, RecalcField.LeftHeight);
            double* rightHeight = DoubleAt(recalc, RecalcField.RightHeight);
            double* upperBandHeight = DoubleAt(recalc, RecalcField.UpperBandHeight);
            double* edgeZ = DoubleAt(recalc, RecalcField.EdgeZ);
            double* waterEdgeZ = DoubleAt(recalc, RecalcField.WaterEdgeZ);
            double* lowerEdgeZ = DoubleAt(recalc, RecalcField.LowerEdgeZ);
            double* upperEdgeZ = DoubleAt(recalc, RecalcField.UpperEdgeZ);
            // The scratch fields are overwritten on every segment, so after the loop they describe
            // the last segment.
            for (int index = 0; index < segments; index++)
            {
                double leftZ = channelZ[index];
                *DoubleAt(recalc, RecalcField.LeftZ) = leftZ;
                double rightZ = channelZ[index + 1];
                *DoubleAt(recalc, RecalcField.RightZ) = rightZ;
                double leftTop = upperY[index];
                *DoubleAt(recalc, RecalcField.LeftUpperY) = leftTop;
                double rightTop = upperY[index + 1];
                *DoubleAt(recalc, RecalcField.RightUpperY) = rightTop;
                double leftBottom = lowerY[index];
                *DoubleAt(recalc, RecalcField.LeftLowerY) = leftBottom;
                double rightBottom = lowerY[index + 1];
                *DoubleAt(recalc, RecalcField.RightLowerY) = rightBottom;

                // Stage above both tops: the segment's full height between lower and upper Y is
                // counted as a trapezoid.
                if (stage >= leftTop && stage >= rightTop)
                {
                    double width = Math.Abs(rightZ - leftZ);
                    *wetWidth = width;
                    double left = leftTop - leftBottom;
                    *leftHeight = left;
                    double right = rightTop - rightBottom;
                    *rightHeight = right;
                    *area += (right + left) * (width * 0.5);
                }
                else if (!(stage <= leftBottom) || !(stage <= rightBottom))
                {
                    if (stage >= leftBottom)
                    {
                        if (stage >= rightBottom)
                        {
                            // Stage between the bottom and the top at both ends: the water depth
                            // above each bottom forms a trapezoid.
                            if (stage <= leftTop && stage <= rightTop)
                            {
                                double width = Math.Abs(rightZ - leftZ);
                                *wetWidth = width;
                                double left = stage - leftBottom;
                                *leftHeight = left;
                                double right = stage - rightBottom;
                                *rightHeight = right;
                                *area += (right + left) * (width * 0.5);
                            }
                            else if (stage >= leftTop)
                            {
                                // Stage above the left top only: a trapezoid up to the left top
                                // plus a band of height (stage − leftTop), whose upper width ends
                                // where the stage line meets the sloping top.
                                double span = rightZ - leftZ;
                                double above = stage - leftTop;
                                double edge = above * span / (rightTop - leftTop) + leftZ;
                                *upperEdgeZ = edge;
                                double width = Math.Abs(span);
                                *lowerBandWidth = width;
                                double upperWidth = Math.Abs(rightZ - edge);
                                *upperBandWidth = upperWidth;
                                double left = leftTop - leftBottom;
                                *leftHeight = left;
                                *rightHeight = leftTop - rightBottom;
                                *upperBandHeight = above;
                                *area += (upperWidth + width) * (above * 0.5) + (left + *rightHeight) * (width * 0.5);
                            }
                            else
                            {
                                // This is the mirror case of the one above, with the stage above
                                // the right top only.
                                double above = stage - rightTop;
                                double edge = (leftZ - rightZ) * above / (leftTop - rightTop) + rightZ;
                                *upperEdgeZ = edge;
                                double width = Math.Abs(rightZ - leftZ);
                                *lowerBandWidth = width;
                                double upperWidth = Math.Abs(leftZ - edge);
                                *upperBandWidth = upperWidth;
                                double left = rightTop - leftBottom;
                                *leftHeight = left;
                                *rightHeight = rightTop - rightBottom;
                                *upperBandHeight = above;
                                *area += (left + *rightHeight) * (width * 0.5) + (upperWidth + width) * (above * 0.5);
                            }
                        }
                        else if (stage <= rightBottom)
                        {
                            // Stage above the left bottom but below the right bottom: the wet part
                            // is a triangle whose far corner is where the stage meets the sloping
                            // bottom.
                            double depth = stage - leftBottom;
                            double edge = depth / (rightBottom - leftBottom) * (rightZ - leftZ) + leftZ;
                            *edgeZ = edge;
                            *wetWidth = Math.Abs(leftZ - edge);
                            *triangleHeight = depth;
                            *area += *wetWidth * 0.5 * depth;
                        }
                        else
                        {
                            double span = rightZ - leftZ;
                            *waterEdgeZ = (stage - leftBottom) / (rightBottom - leftBottom) * span + leftZ;
                            double left = leftTop - leftBottom;
                            double lowerEdge = left / (rightBottom - leftBottom) * span + leftZ;
                            *lowerEdgeZ = lowerEdge;
                            double above = stage - leftTop;
                            double upperEdge = above / (rightTop - leftTop) * span + leftZ;
                            *upperEdgeZ = upperEdge;
                            double lowerWidth = Math.Abs(leftZ - lowerEdge);
                            *lowerBandWidth = lowerWidth;
                            double upperWidth = Math.Abs(upperEdge - *waterEdgeZ);
                            *upperBandWidth = upperWidth;
                            *leftHeight = left;
                            *rightHeight = above;
                            *area += (upperWidth + lowerWidth) * (above * 0.5) + lowerWidth * 0.5 * left;
                        }
                    }
                    else if (stage <= rightTop)
                    {
                        // Mirror triangle: stage below the left bottom but above the right bottom,
                        // with its edge found by interpolating from the right end.
                        double edge = (stage - rightBottom) / (leftBottom - rightBottom) * (leftZ - rightZ) + rightZ;
                        *edgeZ = edge;
                        *wetWidth = Math.Abs(rightZ - edge);
                        double depth = stage - rightBottom;
                        *triangleHeight = depth;
                        *area += *wetWidth * 0.5 * depth;
                    }
                    else
                    {
                        // Stage above the right bottom and above the right top but below the left
                        // bottom: a lower triangle up to the right top plus a band above it.
                        double span = leftZ - rightZ;
                        *waterEdgeZ = (stage - rightBottom) / (leftBottom - rightBottom) * span + rightZ;
                        double right = rightTop - rightBottom;
                        double scale = 1.0 / (leftBottom - rightBottom);
                        double lowerEdge = scale * right * span + rightZ;
                        *lowerEdgeZ = lowerEdge;
                        double above = stage - rightTop;
                        double upperEdge = scale * above * span + rightZ;
                        *upperEdgeZ = upperEdge;
                        double lowerWidth = Math.Abs(rightZ - lowerEdge);
                        *lowerBandWidth = lowerWidth;
                        double upperWidth = Math.Abs(upperEdge - *waterEdgeZ);
                        *upperBandWidth = upperWidth;
                        *leftHeight = right;
                        *rightHeight = above;
                        *area += (upperWidth + lowerWidth) * (above * 0.5) + lowerWidth * 0.5 * right;
                    }
                }
            }
        }
        // A non-positive total leaves Flow at its previous value.
        double total = *area;
        if (total > 0.0)
        {
            *DoubleAt(flow, SampleField.Flow) = total;
        }
    }

    /// <summary>
    /// Counts the leading stage-equation segments that are usable, scanning at most 8. A segment
    /// stops the scan if its type is not 0 or 1, if its three coefficients are all 0, or if its
    /// bounds are out of range or not strictly increasing.
    /// </summary>
    internal static unsafe ushort FindValidSetupCount(UswRecalculateFlow* recalc, FlowSetup* flowSetup)
    {
        ushort count = 0;
        bool done = false;
        while (!done)
        {
            // The equation types are one byte apart, the coefficients 8 bytes apart and the bounds
            // 4 bytes apart, matching their element sizes.
            byte equation = *ByteAt(flowSetup, FlowSetupField.EquationType + count);
            if (equation == 0 || equation == 1)
            {
                int coefficient = count * 8;
                if (*DoubleAt(flowSetup, FlowSetupField.CoefficientA + coefficient) == 0.0 && *DoubleAt(flowSetup, FlowSetupField.CoefficientB + coefficient) == 0.0 && *DoubleAt(flowSetup, FlowSetupField.CoefficientC + coefficient) == 0.0)
                {
                    done = true;
                }
                else
                {
                    int lower = *IntAt(flowSetup, FlowSetupField.SegmentLower + count * 4);
                    int upper = *IntAt(flowSetup, FlowSetupField.SegmentUpper + count * 4);
                    if (Math.Abs(lower) <= Limits.MaxValidSetting && Math.Abs(upper) <= Limits.MaxValidSetting && lower < upper)
                    {
                        count++;
                    }
                    else
                    {
                        done = true;
                    }
                }
            }
            else
            {
                done = true;
            }
            // The cap of 8 matches the eight entries in each setup array.
            if (count >= 8)
            {
                break;
            }
        }
        return count;
    }

    /// <summary>
    /// Evaluates the stage equation of the segment that contains the stage and writes the result to
    /// Flow; with no usable segment it writes 0.
    /// </summary>
    internal static unsafe void CalculatePowerFlow(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        *DoubleAt(recalc, RecalcField.Stage) = *DoubleAt(flow, SampleField.Depth);
        ushort segments = FindValidSetupCount(recalc, flowSetup);
        if (segments == 0)
        {
            *DoubleAt(flow, SampleField.Flow) = 0.0;
            return;
        }
        ushort index = 0;
        double stage = *DoubleAt(recalc, RecalcField.Stage);
        int* upperLimits = IntAt(flowSetup, FlowSetupField.SegmentUpper);
        // Picks the first segment whose upper bound (scaled by 0.0001) is not below the stage.
        // Example: bounds 5000 and 10000 with stage 0.7 pick segment 1.
        while (index < segments && upperLimits[index] * 0.0001 < stage)
        {
            index++;
        }
        // A stage above every bound uses the last valid segment; for example, stage 1.2 above
        // would clamp index 2 down to 1.
        if (index >= segments)
        {
            index = (ushort)(segments - 1);
        }
        int coefficient = index * 8;
        double coefficientA = *DoubleAt(flowSetup, FlowSetupField.CoefficientA + coefficient);
        double coefficientB = *DoubleAt(flowSetup, FlowSetupField.CoefficientB + coefficient);
        double coefficientC = *DoubleAt(flowSetup, FlowSetupField.CoefficientC + coefficient);
        switch (*ByteAt(flowSetup, FlowSetupField.EquationType + index))
        {
            // Type 0 is the quadratic A·s² + B·s + C written in Horner form.
            case 0:
                *DoubleAt(flow, SampleField.Flow) = (stage * coefficientA + coefficientB) * stage + coefficientC;
                break;

            // Type 1 is (A·(s − B))^C; for example, A = 2, B = 0.1, C = 1.5 at stage 1.1 gives
            // 2^1.5 ≈ 2.83. A negative base with a fractional power gives NaN.
            case 1:
                *DoubleAt(flow, SampleField.Flow) = Math.Pow((stage - coefficientB) * coefficientA, coefficientC);
                break;

            default:
                *DoubleAt(flow, SampleField.Flow) = 0.0;
                break;
        }
    }
}
