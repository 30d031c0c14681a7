/*
 * Converts the flow survey channel setup between the IQ's YtsFixedValue structure and a
 * PropertyBag. The firmware-aware constructor reads the setup from the device, SaveToStructure
 * writes it back, and Serialize and the PropertyBag constructor persist it using the same key
 * names. The firmware version decides which side-looking and heading keys are touched; older
 * firmware gets fixed defaults instead. Survey points and up to eight AreaEquation entries live in
 * indexed device slots: reading stops at a count or at the first empty equation, while writing
 * fills every slot. Lengths go through InvalidMetersToNaN when read and NaNToInvalidMeters when
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Components3;
using Talrarel.Framework.Units;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Persistence;
using Talrarel.Globals.Structures;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Configuration of the flow survey channel.
    /// </summary>
    public class ChannelShapeConfiguration : IPropertyBagSerializable
    {
        /// <summary>
        /// Configures the channel from the IQ's structure.
        /// </summary>
        public ChannelShapeConfiguration(YtsFixedValue iqSetup, ushort firmwareVersion)
        {
            // The device stores the channel type as a byte, cast through int to the enum; the cast
            // does no range check, so an unknown byte becomes an enum value with no named member
            // and Translate falls back to its number text.
            ChannelType =
                (ChannelType) (int) iqSetup.Get("flowSetup.channelType", "", (byte) YtsFixedValue_Type.BYTE);

            SurveyOrigin =
                (SurveyOrigin) (int) iqSetup.Get("flowSetup.surveyOrigin", "", (byte) YtsFixedValue_Type.BYTE);

            // Only Y and Z are read for the instrument, so the two-argument PositionYzz2
            // constructor is used. Each coordinate passes through InvalidMetersToNaN, the inverse
            // of the NaNToInvalidMeters used in SaveToStructure.
            ChannelInstrumentPosition =
                new PositionYzz2(
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.instrument_Y",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte) YtsFixedValue_Type.DOUBLE)),
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.instrument_Z",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)YtsFixedValue_Type.DOUBLE)));

            // The point count reported by the device is capped at the limit for the channel type:
            // the irregular pipe limit for IrregularPipe, the irregular limit otherwise. A larger
            // device count therefore never makes the loop read past that limit.
            int pointsToSurvey = Math.Min(ChannelType == ChannelType.IrregularPipe ? DeviceConfiguration.MaxNumberOfIrregularPipePoints : DeviceConfiguration.MaxNumberOfIrregularPoints,
                                          (int)iqSetup.Get("flowSetup.surveyPointCount", "", (byte)YtsFixedValue_Type.BYTE));

            // Built as a list and frozen into an array, so the array length equals the capped
            // count and SaveToStructure can write it back as surveyPointCount.
            List<PositionYzz2> customShape = new List<PositionYzz2>();
            for (int iPoint = 0; iPoint < pointsToSurvey; ++iPoint)
            {
                // Slot iPoint holds Y and Z. For IrregularPipe only, the third coordinate comes
                // from channel_Z[iPoint + 100], the upper half that SaveToStructure fills. Every
                // other type gets 0.0 there. For example, point 2 of an irregular pipe reads
                // channel_Y[2], channel_Z[2] and channel_Z[102].
                customShape.Add(new PositionYzz2(
                                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get(
                                        "flowSetup.channel_Y[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                        BaseUnits.Length.IqUnitName,
                                        (byte) YtsFixedValue_Type.DOUBLE)),
                                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get(
                                        "flowSetup.channel_Z[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                        BaseUnits.Length.IqUnitName,
                                        (byte)YtsFixedValue_Type.DOUBLE)),
                                    ChannelType != ChannelType.IrregularPipe ? 0.0 :
                                        DeviceConfiguration.InvalidMetersToNaN((double)iqSetup.Get(
                                        "flowSetup.channel_Z[" + (iPoint + 100).ToString(CultureInfo.InvariantCulture) + "]",
                                        BaseUnits.Length.IqUnitName,
                                        (byte)YtsFixedValue_Type.DOUBLE))));
            }

            // ChannelCustomShape is never null after this constructor; with a count of zero it is
            // an empty array, which SaveToStructure reads through Length without a null check.
            ChannelCustomShape = customShape.ToArray();

            // The fixed-shape dimensions are read for every channel type, whichever shape is
            // chosen, so all of them survive a read, serialize and write round trip.
            ChannelTopWidth = DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.topWidth",
                                                                                          BaseUnits.Length.IqUnitName,
                                                                                          (byte)
                                                                                          YtsFixedValue_Type.DOUBLE));

            ChannelBottomWidth = DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.bottomWidth",
                                                                                             BaseUnits.Length.IqUnitName,
                                                                                             (byte)
                                                                                             YtsFixedValue_Type.
                                                                                                 DOUBLE));

            ChannelDepth =
                DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.channelDepth",
                                                                            BaseUnits.Length.IqUnitName,
                                                                            (byte) YtsFixedValue_Type.DOUBLE));

            ChannelPipeDiameter =
                DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.pipeDiameter",
                                                                            BaseUnits.Length.IqUnitName,
                                                                            (byte) YtsFixedValue_Type.DOUBLE));


            ChannelPipeWidth =
                DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.pipeWidth",
                                                                            BaseUnits.Length.IqUnitName,
                                                                            (byte) YtsFixedValue_Type.DOUBLE));

            ChannelPipeHeight =
                DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.pipeHeight",
                                                                            BaseUnits.Length.IqUnitName,
                                                                            (byte) YtsFixedValue_Type.DOUBLE));

            // The device has eight equation slots, matching the eight slots SaveToStructure
            // writes. All six values of a slot are read before the empty checks below decide
            // whether to keep it.
            List<AreaEquation> areaEquations = new List<AreaEquation>();
            for (int iEquation = 0; iEquation < 8; ++iEquation)
            {
                // The type byte is kept as an int so it can be compared with the two supported
                // enum values before any cast to AreaEquationType.
                int equationType =
                    (int) iqSetup.Get(
                        "flowSetup.areaEquation.equationType[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]",
                        "", (byte) YtsFixedValue_Type.BYTE);

                double minStage =
                    (double) iqSetup.Get(
                        "flowSetup.areaEquation.minStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]",
                        BaseUnits.Length.IqUnitName,
                        (byte)
                        YtsFixedValue_Type.DOUBLE);

                double maxStage =
                    (double) iqSetup.Get(
                        "flowSetup.areaEquation.maxStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]",
                        BaseUnits.Length.IqUnitName,
                        (byte)
                        YtsFixedValue_Type.DOUBLE);

                double constantA =
                    (double) iqSetup.Get(
                        "flowSetup.areaEquation.constantA[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "",
                        (byte)
                        YtsFixedValue_Type.DOUBLE);

                double constantB =
                    (double) iqSetup.Get(
                        "flowSetup.areaEquation.constantB[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "",
                        (byte)
                        YtsFixedValue_Type.DOUBLE);

                double constantC =
                    (double) iqSetup.Get(
                        "flowSetup.areaEquation.constantC[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "",
                        (byte)
                        YtsFixedValue_Type.DOUBLE);

                // Stop when an empty one is found
                if (equationType != (int) AreaEquationType.Quadratic && equationType != (int) AreaEquationType.Power)
                    break;

                // A slot whose stage range is 0 to 0 counts as empty. Like the other checks it
                // ends the whole loop, so later slots are ignored. For example, if slot 2 is empty
                // and slot 3 holds a valid equation, only slots 0 and 1 are kept.
                if (minStage == 0 && maxStage == 0)
                    break;

                // All-zero constants also mark an empty slot. SaveToStructure writes zeros for
                // these constants in unused slots, so its empty slots always stop this loop even
                // before the type check is considered.
                if (constantA == 0 && constantB == 0 && constantC == 0)
                    break;

                // The cast is safe here only because the checks above have already limited
                // equationType to Quadratic or Power.
                areaEquations.Add(new AreaEquation((AreaEquationType) equationType, minStage, maxStage, constantA,
                                                   constantB, constantC));
            }


            // AreaEquations holds only the valid leading slots, between zero and eight entries,
            // and is never null.
            AreaEquations = areaEquations.ToArray();
            // The orientation key is read only from firmware 130 and later; older firmware gets
            // UpLooking. SaveToStructure writes the orientation key for any firmware version.
            if (firmwareVersion >= 130)
            {
                IqOrientation =
                    (IqOrientation) (int) iqSetup.Get("flowSetup.iqOrientation", "", (byte) YtsFixedValue_Type.BYTE);
            }
            else
            {
                IqOrientation = Devices.IqOrientation.UpLooking;
            }

            // Side-looking cell settings and maxRange are read only from firmware 170 and later.
            // Below that, every side-looking value is zero and MaxRange gets a fixed default.
            if (firmwareVersion >= 170)
            {
                SideLookingCellBegin =
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.sideLookingCellBegin",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                SideLookingCellEnd =
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("flowSetup.sideLookingCellEnd",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                // The cell count is stored as a byte on the device, so it is never negative.
                SideLookingNumberOfCells = (int) iqSetup.Get("advancedSetup.SLcellCount", "", (byte) YtsFixedValue_Type.BYTE);

                SideLookingBlankingDistance =
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("advancedSetup.SLblankingDistance",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                SideLookingCellSize =
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("advancedSetup.SLcellSize",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                SideLookingMinCellSize =
                    DeviceConfiguration.InvalidMetersToNaN((double)iqSetup.Get("advancedSetup.SLminCellSize",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                SideLookingMaxCellSize =
                    DeviceConfiguration.InvalidMetersToNaN((double)iqSetup.Get("advancedSetup.SLmaxCellSize",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                SideLookingMinBlankingDistance =
                    DeviceConfiguration.InvalidMetersToNaN((double)iqSetup.Get("advancedSetup.SLminBlankingDistance",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

                // Derived here, not read from the device. For example, a blanking distance of 0.1
                // m and a cell size of 0.5 m give 0.6 m. If either input came back as NaN, the sum
                // is NaN as well.
                SideLookingMultiCellBeginDistance = SideLookingBlankingDistance + SideLookingCellSize;

                MaxRange =
                    DeviceConfiguration.InvalidMetersToNaN((double) iqSetup.Get("advancedSetup.maxRange",
                                                                                BaseUnits.Length.IqUnitName,
                                                                                (byte)
                                                                                YtsFixedValue_Type.DOUBLE));

            }
            else
            {
                // These zeros are what an older device, which has no side-looking keys, appears to
                // contain. SaveToStructure never writes them for firmware below 170.
                SideLookingCellBegin = 0.0;
                SideLookingCellEnd = 0.0;
                SideLookingNumberOfCells = 0;
                SideLookingBlankingDistance = 0.0;
                SideLookingCellSize = 0.0;

                SideLookingMinCellSize = 0.0;
                SideLookingMaxCellSize = 0.0;
                SideLookingMinBlankingDistance = 0.0;
                SideLookingMultiCellBeginDistance = 0.0;

                // MaxRange keeps this fixed value for firmware below 170 because the device has no
                // maxRange key to read.
                MaxRange = 5.0;
            }

            // The heading offset exists only from firmware 178; earlier firmware gets 0.0, the
            // same default that the PropertyBag constructor falls back to.
            if (firmwareVersion >= 178)
            {
                HeadingOffsetDegrees = (double)iqSetup.Get("basicSetup.headingOffsetDeg", "",
                                                                        (byte)YtsFixedValue_Type.DOUBLE);
            }
            else
            {
                HeadingOffsetDegrees = 0.0;
            }
        }

        /// <summary>
        /// Configures the channel from the serialized data.
        /// </summary>
        public ChannelShapeConfiguration(PropertyBag serializationInfo)
        {
            // Each key read here must match the key written by Serialize below; a renamed key on
            // one side breaks loading of saved data.
            ChannelType = serializationInfo.GetEnum<ChannelType>("ChannelType");
            SurveyOrigin = serializationInfo.GetEnum<SurveyOrigin>("SurveyOrigin");
            ChannelInstrumentPosition = serializationInfo.GetPositionYzz2("ChannelInstrumentPosition");
            // The stored list is turned into an array, so ChannelCustomShape is an array here just
            // as in the device constructor.
            ChannelCustomShape = serializationInfo.GetPositionYzz2List("ChannelCustomShape").ToArray();
            ChannelTopWidth = serializationInfo.GetDouble("ChannelTopWidth");
            ChannelBottomWidth = serializationInfo.GetDouble("ChannelBottomWidth");
            ChannelDepth = serializationInfo.GetDouble("ChannelDepth");
            ChannelPipeDiameter = serializationInfo.GetDouble("ChannelPipeDiameter");
            ChannelPipeWidth = serializationInfo.GetDouble("ChannelPipeWidth");
            ChannelPipeHeight = serializationInfo.GetDouble("ChannelPipeHeight");

            // Each nested bag written by Serialize is rebuilt through the AreaEquation PropertyBag
            // constructor, so the equations keep their order.
            AreaEquations = serializationInfo.GetPropertyBagList("AreaEquations")
                                             .Select(pb => new AreaEquation(pb)).ToArray();

            IqOrientation = serializationInfo.GetEnum<IqOrientation>("IqOrientation");
            SideLookingCellBegin = serializationInfo.GetDouble("SideLookingCellBegin");
            SideLookingCellEnd = serializationInfo.GetDouble("SideLookingCellEnd");
            SideLookingNumberOfCells = serializationInfo.GetInt32("SideLookingNumberOfCells");
            SideLookingBlankingDistance = serializationInfo.GetDouble("SideLookingBlankingDistance");
            SideLookingCellSize = serializationInfo.GetDouble("SideLookingCellSize");
            SideLookingMinCellSize = serializationInfo.GetDouble("SideLookingMinCellSize");
            SideLookingMaxCellSize = serializationInfo.GetDouble("SideLookingMaxCellSize");
            SideLookingMinBlankingDistance = serializationInfo.GetDouble("SideLookingMinBlankingDistance");
            // The fallback is computed from SideLookingBlankingDistance and SideLookingCellSize,
            // so those two must be loaded first. The fallback gives the same value that the device
            // constructor derives when the bag has no stored value.
            SideLookingMultiCellBeginDistance = serializationInfo.GetDouble("SideLookingMultiCellBeginDistance",
                SideLookingBlankingDistance + SideLookingCellSize);
            MaxRange = serializationInfo.GetDouble("MaxRange");
            // The 0.0 fallback matches the value the device constructor uses for firmware older
            // than 178.
            HeadingOffsetDegrees = serializationInfo.GetDouble("HeadingOffsetDegrees",0.0);
        }

        /// <summary>
        /// Serializes the channel info.
        /// </summary>
        public PropertyBag Serialize()
        {
            // Every field, including the read-only side-looking limits and MaxRange, is written so
            // the PropertyBag constructor can restore the full state without a device.
            PropertyBag info = new PropertyBag();

            info.AddValue("ChannelType", ChannelType);
            info.AddValue("SurveyOrigin", SurveyOrigin);
            info.AddValue("ChannelInstrumentPosition", ChannelInstrumentPosition);
            // The shape is stored with its Z2 values, so an irregular pipe's third coordinate
            // survives the round trip.
            info.AddValue("ChannelCustomShape", ChannelCustomShape);
            info.AddValue("ChannelTopWidth", ChannelTopWidth);
            info.AddValue("ChannelBottomWidth", ChannelBottomWidth);
            info.AddValue("ChannelDepth", ChannelDepth);
            info.AddValue("ChannelPipeDiameter", ChannelPipeDiameter);
            info.AddValue("ChannelPipeWidth", ChannelPipeWidth);
            info.AddValue("ChannelPipeHeight", ChannelPipeHeight);

            // Each equation becomes its own nested PropertyBag, using the key names that the
            // AreaEquation constructor reads back.
            info.AddValue("AreaEquations", AreaEquations.Select(ae => ae.Serialize()).ToList());

            info.AddValue("IqOrientation", IqOrientation);
            info.AddValue("SideLookingCellBegin", SideLookingCellBegin );
            info.AddValue("SideLookingCellEnd", SideLookingCellEnd );
            info.AddValue("SideLookingNumberOfCells", SideLookingNumberOfCells );
            info.AddValue("SideLookingBlankingDistance", SideLookingBlankingDistance );
            info.AddValue("SideLookingCellSize", SideLookingCellSize );

            info.AddValue("SideLookingMinCellSize", SideLookingMinCellSize );
            info.AddValue("SideLookingMaxCellSize", SideLookingMaxCellSize );
            info.AddValue("SideLookingMinBlankingDistance", SideLookingMinBlankingDistance );
            // The derived distance is stored too; the PropertyBag constructor recomputes it only
            // when this key is missing.
            info.AddValue("SideLookingMultiCellBeginDistance", SideLookingMultiCellBeginDistance);
            info.AddValue("MaxRange", MaxRange);
            info.AddValue("HeadingOffsetDegrees", HeadingOffsetDegrees);
            

            return info;
        }

        /// <summary>
        /// Type of the channel.
        /// </summary>
        public ChannelType ChannelType { get; set; }

        /// <summary>
        /// Position of the origin in the flow survey.
        /// </summary>
        public SurveyOrigin SurveyOrigin { get; set; }

        /// <summary>
        /// IQ's position in the channel. (Meters)
        /// Y,Z is relative to (0,0) at the top/center of the channel.
        /// </summary>
        public PositionYzz2 ChannelInstrumentPosition { get; set; }

        /// <summary>
        /// User defined vertices that define the channel's shape. (Meters)
        /// Y,Z is relative to (0,0) at the top/center of the channel.
        /// </summary>
        public PositionYzz2[] ChannelCustomShape { get; set; }

        /// <summary>
        /// Distance between each vertices in a Trapezoidal channel (Meters)
        /// -or-
        /// The diameter between parallel sides.
        /// </summary>
        public double ChannelTopWidth { get; set; }

        /// <summary>
        /// Distance between each vertices in a Trapezoidal channel.  (Meters)
        /// <br />-or-<br />
        /// The diameter between parallel sides.
        /// </summary>
        public double ChannelBottomWidth { get; set; }

        /// <summary>
        /// The depth of the channel from it's top to bottom. (Meters) 
        /// </summary>
        public double ChannelDepth { get; set; }

        /// <summary>
        /// The diameter of the pipe in the elliptical pipe channel shape.
        /// </summary>
        public double ChannelPipeDiameter { get; set; }

        /// <summary>
        /// The width of the bounding rectangle that is the base of the elliptical shape.
        /// </summary>
        public double ChannelPipeWidth { get; set; }

        /// <summary>
        /// The height of the bounding rectangle that is the base of the elliptical shape.
        /// </summary>
        public double ChannelPipeHeight { get; set; }

        /// <summary>
        /// The stage-area equations.
        /// </summary>
        public AreaEquation[] AreaEquations { get; set; }

        /// <summary>
        /// The IQ Orientation of the survey.
        /// </summary>
        public IqOrientation IqOrientation { get; set; }

        /// <summary>
        /// These side-looking values come from the device only on firmware 170 and later and are
        /// zero otherwise. Their setters are public, and SaveToStructure writes them back on that
        /// firmware.
        /// </summary>
        public double SideLookingCellBegin { get; set; }
        public double SideLookingCellEnd { get; set; }
        public int SideLookingNumberOfCells { get; set; }
        public double SideLookingBlankingDistance { get; set; }

        /// <summary>
        /// Set from blanking distance plus cell size when read from the device. It is persisted in
        /// the PropertyBag but never written to the device.
        /// </summary>
        public double SideLookingMultiCellBeginDistance { get; set; }

        public double SideLookingCellSize { get; set; }
        /// <summary>
        /// These limits have private setters, are read only from the device or a PropertyBag, and
        /// are never written by SaveToStructure.
        /// </summary>
        public double SideLookingMinCellSize { get; private set; }
        public double SideLookingMaxCellSize { get; private set; }
        public double SideLookingMinBlankingDistance { get; private set; }
        /// <summary>
        /// MaxRange is either read from the device on firmware 170 and later or set to a fixed
        /// default; nothing writes it back to the device.
        /// </summary>
        public double MaxRange { get; private set; }

        /// <summary>
        /// Heading offset in degrees. It is read and written only on firmware 178 and later;
        /// otherwise it is 0.0.
        /// </summary>
        public double HeadingOffsetDegrees { get; set; }

        /// <summary>
        /// Stores the current settings in the IQ Flow Compass structure.
        /// </summary>
        public void SaveToStructure(YtsFixedValue iqSetup, ushort firmwareVersion)
        {
            // The enums are written as their integer values, matching the byte reads in the device
            // constructor.
            iqSetup.Set("flowSetup.channelType", "", (int)ChannelType);
            iqSetup.Set("flowSetup.surveyOrigin", "", (int)SurveyOrigin);
            // ChannelInstrumentPosition is a value read through .Y and .Z with no null check.
            iqSetup.Set("flowSetup.instrument_Y", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelInstrumentPosition.Y));
            iqSetup.Set("flowSetup.instrument_Z", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelInstrumentPosition.Z));

            // Make sure the number of survey points does not exceed the maximum allowed
            if (ChannelCustomShape.Length > DeviceConfiguration.MaxNumberOfIrregularPoints)
                throw new IOException(Lang.Exceptions_IrregularPoints);

            // Both limits are checked before any point slot is written; the channel type and
            // instrument values above are already set in iqSetup when either check throws.
            if (ChannelType == ChannelType.IrregularPipe && ChannelCustomShape.Length > DeviceConfiguration.MaxNumberOfIrregularPipePoints)
                throw new IOException(Lang.Exceptions_IrregularPipePoints);

            // The count written is the full array length, and the device constructor caps it again
            // on reading.
            iqSetup.Set("flowSetup.surveyPointCount", "", ChannelCustomShape.Length);
            // All 200 slots are always written, so stale points from a previous configuration are
            // overwritten.
            for (int iPoint = 0; iPoint < 200; ++iPoint)
            {
                // Slots below the shape length get the point's Y and Z. Slots from 100 up to 100
                // plus the length get Y and Z2. Every other slot gets the fill value. For example,
                // with 3 points, slots 0–2 hold Y/Z, 100–102 hold Y/Z2, and slots 3–99 and 103–199
                // hold the fill value.
                if (iPoint < ChannelCustomShape.Length)
                {
                    iqSetup.Set("flowSetup.channel_Y[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName,
                                DeviceConfiguration.NaNToInvalidMeters(ChannelCustomShape[iPoint].Y));

                    iqSetup.Set("flowSetup.channel_Z[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName,
                                DeviceConfiguration.NaNToInvalidMeters(ChannelCustomShape[iPoint].Z));
                }
                else if (iPoint >= 100 && iPoint < 100 + ChannelCustomShape.Length)
                {
                    // This upper half is written for every channel type, but the device
                    // constructor reads back only its Z slots, and only for IrregularPipe.
                    iqSetup.Set("flowSetup.channel_Y[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName,
                                DeviceConfiguration.NaNToInvalidMeters(ChannelCustomShape[iPoint-100].Y));

                    iqSetup.Set("flowSetup.channel_Z[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName,
                                DeviceConfiguration.NaNToInvalidMeters(ChannelCustomShape[iPoint-100].Z2));
                }
                else
                {
                    // Unused slots receive the same fill value for both coordinates, without NaN
                    // conversion.
                    iqSetup.Set("flowSetup.channel_Y[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName, 200000.0); // 200,000 meters = ~124 miles it's enough.

                    iqSetup.Set("flowSetup.channel_Z[" + iPoint.ToString(CultureInfo.InvariantCulture) + "]",
                                BaseUnits.Length.IqUnitName, 200000.0); // 200,000 meters = ~124 miles it's enough.
                }
            }
            
            // The fixed-shape dimensions are written whatever the channel type, mirroring the
            // unconditional reads in the device constructor.
            iqSetup.Set("flowSetup.topWidth", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelTopWidth));
            iqSetup.Set("flowSetup.bottomWidth", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelBottomWidth));
            iqSetup.Set("flowSetup.channelDepth", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelDepth));
            iqSetup.Set("flowSetup.pipeDiameter", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelPipeDiameter));
            iqSetup.Set("flowSetup.pipeWidth", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelPipeWidth));
            iqSetup.Set("flowSetup.pipeHeight", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(ChannelPipeHeight));
            
            // All eight equation slots are written so that no entry from an earlier configuration
            // stays on the device.
            for (int iEquation = 0; iEquation < 8; ++iEquation)
            {
                // Equations beyond index 7 in AreaEquations are never written; an array longer
                // than eight is silently cut off.
                if (iEquation < AreaEquations.Length)
                {
                    AreaEquation equation = AreaEquations[iEquation];

                    iqSetup.Set("flowSetup.areaEquation.equationType[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", (int)equation.EquationType);
                    iqSetup.Set("flowSetup.areaEquation.minStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", BaseUnits.Length.IqUnitName, equation.MinStage);
                    iqSetup.Set("flowSetup.areaEquation.maxStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", BaseUnits.Length.IqUnitName, equation.MaxStage);
                    iqSetup.Set("flowSetup.areaEquation.constantA[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", equation.ConstantA);
                    iqSetup.Set("flowSetup.areaEquation.constantB[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", equation.ConstantB);
                    iqSetup.Set("flowSetup.areaEquation.constantC[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", equation.ConstantC);
                }
                else
                {
                    // Write an empty one
                    iqSetup.Set("flowSetup.areaEquation.equationType[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", 0xFF);
                    // The zero stages and constants each trigger a break in the device
                    // constructor's read loop, so reading stops at the first slot written here.
                    iqSetup.Set("flowSetup.areaEquation.minStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", BaseUnits.Length.IqUnitName, 0);
                    iqSetup.Set("flowSetup.areaEquation.maxStage[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", BaseUnits.Length.IqUnitName, 0);
                    iqSetup.Set("flowSetup.areaEquation.constantA[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", 0);
                    iqSetup.Set("flowSetup.areaEquation.constantB[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", 0);
                    iqSetup.Set("flowSetup.areaEquation.constantC[" + iEquation.ToString(CultureInfo.InvariantCulture) + "]", "", 0);
                }  
            }

            // The orientation is written on every firmware version, although the device
            // constructor reads it only from firmware 130.
            iqSetup.Set("flowSetup.iqOrientation", "", (int)IqOrientation);

            // Only the five user-settable side-looking values are written; the limits, the derived
            // distance and MaxRange are left as the device has them.
            if (firmwareVersion >= 170)
            {
                iqSetup.Set("flowSetup.sideLookingCellBegin", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(SideLookingCellBegin));

                iqSetup.Set("flowSetup.sideLookingCellEnd", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(SideLookingCellEnd));

                iqSetup.Set("advancedSetup.SLcellCount", "", SideLookingNumberOfCells);

                iqSetup.Set("advancedSetup.SLblankingDistance", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(SideLookingBlankingDistance));

                iqSetup.Set("advancedSetup.SLcellSize", BaseUnits.Length.IqUnitName, DeviceConfiguration.NaNToInvalidMeters(SideLookingCellSize));
            }

            // Written only on firmware 178 and later, the same range in which the device
            // constructor reads this key.
            if (firmwareVersion >= 178)
            {
                iqSetup.Set("basicSetup.headingOffsetDeg", "", DeviceConfiguration.InvalidMetersToNaN(HeadingOffsetDegrees));
            }
        }
    }	
}
