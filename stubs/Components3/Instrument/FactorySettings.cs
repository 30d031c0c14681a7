// Plain stand-in for the instrument (no real instrument is reached): the state and settings
// structures an instrument folder starts with. They are written to the folder once, when it has
// none (the structures also to Factory/, from where ResetCfg restores IQSetup and Setup); from then
// on the folder holds what the program wrote. The structures hold every path the program reads.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Components3.Instrument
{
    /// <summary>
    /// First values of a new instrument folder.
    /// </summary>
    internal static class FactorySettings
    {
        /// <summary>
        /// Names of the settings structures kept in the folder.
        /// </summary>
        internal static readonly string[] StructureNames = { "IQSetup", "Setup", "Info", "IdentificationInfo" };

        /// <summary>
        /// The state keys and their first values (see DeviceState). The keys below "water" are
        /// the water the instrument stands in, from which it computes what it measures.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> State()
        {
            yield return Pair("SerialNumber", "SL0001");
            yield return Pair("FirmwareVersion", "3120");
            yield return Pair("InstrumentSubType", "SL3000");
            yield return Pair("PortNumber", "3");
            yield return Pair("DefaultBaudRate", "9600");
            yield return Pair("MaxBaudRate", "115200");
            yield return Pair("ClockOffsetUs", "0");
            yield return Pair("HasRecorder", "1");
            yield return Pair("RecorderCapacityBytes", "3985637376");
            yield return Pair("Running", "0");
            yield return Pair("RunStart", "");
            yield return Pair("RunFile", "");
            yield return Pair("RunSampleInterval", "0");
            yield return Pair("RunFirstSampleNumber", "0");
            yield return Pair("RunSampleCount", "0");
            yield return Pair("LastSampleNumber", "0");
            yield return Pair("Bank", "0");
            yield return Pair("VolumePositive", "0");
            yield return Pair("VolumeNegative", "0");
            yield return Pair("PressureOffset", "0");
            yield return Pair("PressureAdjustTime", "");
            yield return Pair("IqBoxVersion", "215");
            yield return Pair("IqBoxFlags", "3");
            yield return Pair("AnalogOutputTest", "");
            yield return Pair("WaterDepth", "1.2");
            yield return Pair("MeanVelocity", "0.35");
            yield return Pair("WaterTemperature", "15");
            yield return Pair("AirPressure", "10.13");
            yield return Pair("BatteryVoltage", "12.6");
            yield return Pair("ExternalBatteryVoltage", "0");
            yield return Pair("Pitch", "0.4");
            yield return Pair("Roll", "-0.2");
            yield return Pair("NoiseLevel", "40");
            yield return Pair("EchoAmplitude", "1500");
        }

        /// <summary>
        /// A factory settings structure by name.
        /// </summary>
        internal static YtsFixedValue Structure(string name)
        {
            switch (name)
            {
                case "IQSetup":
                    return IqSetup();
                case "Setup":
                    return Setup();
                case "Info":
                    return Info();
                case "IdentificationInfo":
                    var identification = new YtsFixedValue(name);
                    identification.Set("instrumentSubType", "", "SL3000");
                    return identification;
                default:
                    throw new ArgumentException("No factory structure " + name + ".");
            }
        }

        private static YtsFixedValue IqSetup()
        {
            var s = new YtsFixedValue("IQSetup");
            s.Set("basicSetup.standardSettingsChanged", "", 0);
            s.Set("basicSetup.fileName", "", "SLDATA");
            s.Set("basicSetup.siteName", "", "Site 1");
            s.Set("basicSetup.operatorName", "", "");
            s.Set("basicSetup.userComments", "", "");
            s.Set("basicSetup.flowSampleDuration", "s", 60);
            s.Set("basicSetup.flowSampleInterval", "s", 300);
            s.Set("basicSetup.maxFileSizeMB", "", 100);
            s.Set("basicSetup.batteryVoltage", "V", 12.0);
            s.Set("basicSetup.batteryCapacity", "", 100.0);
            s.Set("basicSetup.alignFlowSampleToHour", "", 0);
            s.Set("basicSetup.userSalinity", "ppt", 0.0);
            s.Set("basicSetup.beamCheckInterval", "", 0);
            s.Set("unitsSetup.depthUnits", "", "m");
            s.Set("unitsSetup.velocityUnits", "", "m/s");
            s.Set("unitsSetup.flowUnits", "", "m3/s");
            s.Set("unitsSetup.volumeUnits", "", "m3");
            s.Set("unitsSetup.areaUnits", "", "m2");
            s.Set("unitsSetup.temperatureUnits", "", "C");
            s.Set("unitsSetup.soundSpeedUnits", "", "m/s");
            s.Set("unitsSetup.pressureUnits", "", "dbar");
            s.Set("basicSetup.flowResetSample", "", 0);
            s.Set("basicSetup.outputFormat", "", 0);
            s.Set("basicSetup.outputCoordSys", "", (byte)0);
            s.Set("basicSetup.startSampleTime", "", YdfValues.TimeBase);
            s.Set("basicSetup.startSampleDate", "", YdfValues.TimeBase);
            s.Set("basicSetup.minBeforeLastVolReset", "", 60);
            s.Set("basicSetup.realTimeSettingsChanged", "", 0);
            s.Set("basicSetup.headingOffsetDeg", "", 0.0);

            s.Set("advancedSetup.RecordSubSampleProfiles", "", 0);
            s.Set("advancedSetup.flowSubSampleInterval", "", 0);
            s.Set("advancedSetup.RecordAdpFile", "", (byte)0);
            s.Set("advancedSetup.minimumVbPercentGood", "", 30);
            s.Set("advancedSetup.maxHoursNoPressureAdjust", "", 6);
            s.Set("advancedSetup.maxTiltWarning", "", 5);
            s.Set("advancedSetup.maxTiltChangeDeg01", "", 2);
            s.Set("advancedSetup.maxTemperatureWarning", "C", 80.0);
            s.Set("advancedSetup.minTemperatureWarning", "C", -10.0);
            s.Set("advancedSetup.snrDifferenceWarning", "", 30);
            s.Set("advancedSetup.useMeasuredTemperature", "", (byte)0);
            s.Set("advancedSetup.userTemperature", "C", 20.0);
            s.Set("advancedSetup.fixedSoundSpeed", "m/s", 0.0);
            s.Set("advancedSetup.enableDummyOutputData", "", (byte)0);
            s.Set("advancedSetup.enableAdvancedTiming", "", (byte)0);
            s.Set("advancedSetup.recorderEnabled", "", (byte)1);
            s.Set("advancedSetup.recorderLifeWarning", "", (byte)0);
            s.Set("advancedSetup.batteryWarningVoltage", "V", 10.5);
            s.Set("advancedSetup.SLcellCount", "", (byte)10);
            s.Set("advancedSetup.SLblankingDistance", "m", 0.2);
            s.Set("advancedSetup.SLcellSize", "m", 0.5);
            s.Set("advancedSetup.SLminCellSize", "m", 0.1);
            s.Set("advancedSetup.SLmaxCellSize", "m", 2.0);
            s.Set("advancedSetup.SLminBlankingDistance", "m", 0.1);
            s.Set("advancedSetup.maxRange", "m", 6.0);
            for (int i = 0; i < 4; i++)
            {
                s.Set(Indexed("advancedSetup.BbOnDepth", i), "", 0);
                s.Set(Indexed("advancedSetup.BbOffDepth", i), "", 0);
                s.Set(Indexed("advancedSetup.PcOnDepth", i), "", 0);
                s.Set(Indexed("advancedSetup.PcOffDepth", i), "", 0);
            }

            s.Set("indexingModeInfo.isIndexing", "", (byte)0);
            s.Set("indexingModeInfo.preIndexingBeamCheck", "", 0);
            s.Set("indexingModeInfo.preIndexingOutputFormat", "", (byte)0);
            s.Set("indexingModeInfo.preIndexingAlignSample", "", (byte)0);
            s.Set("indexingModeInfo.indexStartTime", "", YdfValues.TimeBase);
            s.Set("indexingModeInfo.preIndexingDuration", "s", 60);
            s.Set("indexingModeInfo.preIndexingInterval", "s", 300);
            s.Set("indexingModeInfo.indexingDuration", "s", 30);
            s.Set("indexingModeInfo.indexingInterval", "s", 60);
            s.Set("indexingModeInfo.indexingTimeSpanMinutes", "", 60);

            s.Set("flowSetup.channelShapeChanged", "", 0);
            s.Set("flowSetup.flowSettingsChanged", "", 0);
            s.Set("flowSetup.channelType", "", (byte)1);
            s.Set("flowSetup.surveyOrigin", "", (byte)0);
            s.Set("flowSetup.instrument_Y", "m", 0.0);
            s.Set("flowSetup.instrument_Z", "m", 0.1);
            s.Set("flowSetup.surveyPointCount", "", (byte)0);
            for (int i = 0; i < 200; i++)
            {
                s.Set(Indexed("flowSetup.channel_Y", i), "m", 0.0);
                s.Set(Indexed("flowSetup.channel_Z", i), "m", 0.0);
            }
            s.Set("flowSetup.topWidth", "m", 4.0);
            s.Set("flowSetup.bottomWidth", "m", 2.0);
            s.Set("flowSetup.channelDepth", "m", 2.0);
            s.Set("flowSetup.pipeDiameter", "m", 0.0);
            s.Set("flowSetup.pipeWidth", "m", 0.0);
            s.Set("flowSetup.pipeHeight", "m", 0.0);
            s.Set("flowSetup.maxChannelZ", "m", 2.0);
            for (int i = 0; i < 8; i++)
            {
                s.Set(Indexed("flowSetup.areaEquation.equationType", i), "", (byte)0);
                s.Set(Indexed("flowSetup.areaEquation.minStage", i), "m", 0.0);
                s.Set(Indexed("flowSetup.areaEquation.maxStage", i), "m", 0.0);
                s.Set(Indexed("flowSetup.areaEquation.constantA", i), "", 0.0);
                s.Set(Indexed("flowSetup.areaEquation.constantB", i), "", 0.0);
                s.Set(Indexed("flowSetup.areaEquation.constantC", i), "", 0.0);
            }
            s.Set("flowSetup.iqOrientation", "", (byte)2);
            s.Set("flowSetup.sideLookingCellBegin", "m", 0.2);
            s.Set("flowSetup.sideLookingCellEnd", "m", 5.2);
            s.Set("flowSetup.equationType", "", 1);
            s.Set("flowSetup.velocityOffset", "m/s", 0.0);
            s.Set("flowSetup.velocityCoeff", "", 1.0);
            s.Set("flowSetup.stageCoeff", "1/m", 0.0);
            s.Set("flowSetup.velocityType", "", 0);
            s.Set("flowSetup.initializeVolume", "", 0);
            s.Set("flowSetup.initialVolumeValue", "m3", 0.0);
            s.Set("flowSetup.useFlowThreshold", "", (byte)0);
            s.Set("flowSetup.flowThreshold", "m3/s", 0.0);
            s.Set("flowSetup.useVelocityThreshold", "", (byte)0);
            s.Set("flowSetup.velocityThreshold", "m/s", 0.0);
            s.Set("flowSetup.useStageThreshold", "", (byte)0);
            s.Set("flowSetup.stageThreshold", "m", 0.0);
            s.Set("flowSetup.spare1[0]", "", (byte)0);
            s.Set("flowSetup.spare1[1]", "", (byte)0);
            s.Set("flowSetup.useReverseFlow", "", (byte)0);
            s.Set("flowSetup.useVelocityFilter", "", (byte)0);
            s.Set("flowSetup.useSnrFilter", "", (byte)0);
            s.Set("flowSetup.useSmartPulse", "", (byte)0);
            s.Set("flowSetup.useFlowResetSample", "", (byte)0);
            s.Set("flowSetup.validFlowSetup", "", (byte)1);
            s.Set("flowSetup.minCellsPowerFit", "", (byte)3);
            s.Set("flowSetup.minDepthPowerFit", "m", 0.3);
            s.Set("flowSetup.minVelPowerFit", "m/s", 0.05);

            s.Set("modbusSetup.address", "", 1);
            s.Set("modbusSetup.baudRate", "", 4);
            s.Set("modbusSetup.parity", "", 0);
            s.Set("modbusSetup.inverseFloat", "", 0);
            s.Set("sdi12Setup.address", "", (int)'0');
            s.Set("aoSetup.aoType", "", 0);
            for (int i = 0; i < 4; i++)
            {
                s.Set(Indexed("aoSetup.dataVariable", i), "", 0);
                s.Set(Indexed("aoSetup.minValue", i), "", 0.0);
                s.Set(Indexed("aoSetup.maxValue", i), "", 0.0);
            }
            s.Set("smartPageStatus.systemInfo", "", 0);
            s.Set("smartPageStatus.standardSettings", "", 0);
            s.Set("smartPageStatus.channelShape", "", 0);
            s.Set("smartPageStatus.flowParameters", "", 0);
            s.Set("smartPageStatus.realTimeOutput", "", 0);
            return s;
        }

        private static YtsFixedValue Setup()
        {
            var s = new YtsFixedValue("Setup");
            s.Set("daqSetup.AppName", "", "USW");
            s.Set("daqSetup.recorderEnabled", "", (byte)1);
            return s;
        }

        private static YtsFixedValue Info()
        {
            var s = new YtsFixedValue("Info");
            s.Set("applicationOptions.enableIqElite", "", (byte)0);
            s.Set("applicationOptions.enableIqPipe", "", (byte)0);
            s.Set("systemComponentInfo.dspBoardRevision", "", (byte)1);
            // Beams 0 and 1 look across the channel 25 degrees up and down stream, beam 4 (the
            // vertical beam) looks up; beams 2 and 3 are not fitted (no frequency).
            double[] azimuthDeg = { 25, -25, 0, 0, 0 };
            double[] elevationDeg = { 0, 0, 0, 0, 90 };
            double[] frequencyHz = { 3000000, 3000000, 0, 0, 1000000 };
            double[] maximumRange = { 6, 6, 0, 0, 5 };
            for (int i = 0; i < 5; i++)
            {
                string beam = "beamInfo[" + i.ToString(CultureInfo.InvariantCulture) + "].";
                for (int j = 0; j < 3; j++)
                {
                    s.Set(Indexed(beam + "beamOffset", j), "m", 0.0);
                }
                s.Set(beam + "beamAzimuth", "rad", azimuthDeg[i] * Math.PI / 180);
                s.Set(beam + "beamElevation", "rad", elevationDeg[i] * Math.PI / 180);
                s.Set(beam + "maximumRange", "m", maximumRange[i]);
                s.Set(beam + "systemFrequency", "Hz", frequencyHz[i]);
                s.Set(beam + "snrScale", "", 0.14);
                s.Set(beam + "snrOffset", "", 0.0);
                s.Set(beam + "pingDelay", "", 6.0);
            }
            return s;
        }

        private static string Indexed(string path, int index)
        {
            return path + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
    }
}
