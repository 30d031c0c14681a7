YDF-TEXT 1
# A small SL3000 recording (firmware 3.116): three flow samples, one sub-sample each with
# profile headers and three-cell profiles for beams 0 and 1.
# Vel_Mean and FlowData Vel are stored in mm/s; the rest in base units.
start 2021-06-01T10:00:00
system version=3116 serial=SL1234 subtype=SL3000
structure IQSetup
basicSetup.fileName str = SITE0001
basicSetup.siteName str = Test Creek
basicSetup.operatorName str = J. Doe
basicSetup.userComments str = weir test
basicSetup.standardSettingsChanged u8 = 0
basicSetup.realTimeSettingsChanged u8 = 0
basicSetup.flowSampleDuration i32 s = 50
basicSetup.flowSampleInterval i32 s = 60
basicSetup.maxFileSizeMB i32 = 200
basicSetup.batteryVoltage f64 = 12
basicSetup.batteryCapacity f64 = 40
basicSetup.alignFlowSampleToHour u8 = 0
basicSetup.userSalinity f64 ppt = 0
basicSetup.beamCheckInterval i32 = 10
basicSetup.flowResetSample i32 = 0
basicSetup.outputFormat u8 = 0
basicSetup.outputCoordSys u8 = 0
basicSetup.startSampleTime time = 2000-01-01T10:00:00
basicSetup.startSampleDate time = 2021-06-01T00:00:00
basicSetup.minBeforeLastVolReset i32 = 60
basicSetup.headingOffsetDeg f64 = 0
advancedSetup.RecordSubSampleProfiles i32 = 1
advancedSetup.flowSubSampleInterval i32 = 1
advancedSetup.RecordAdpFile u8 = 0
advancedSetup.minimumVbPercentGood i32 = 30
advancedSetup.maxHoursNoPressureAdjust i32 = 6
advancedSetup.maxTiltWarning i32 = 5
advancedSetup.maxTiltChangeDeg01 i32 = 2
advancedSetup.maxTemperatureWarning f64 = 80
advancedSetup.minTemperatureWarning f64 = -10
advancedSetup.snrDifferenceWarning i32 = 30
advancedSetup.useMeasuredTemperature u8 = 0
advancedSetup.userTemperature f64 C = 20
advancedSetup.fixedSoundSpeed f64 m/s = 0
advancedSetup.recorderEnabled u8 = 1
advancedSetup.SLcellCount u8 = 3
advancedSetup.SLblankingDistance f64 m = 0.1
advancedSetup.SLcellSize f64 m = 0.2
advancedSetup.SLminCellSize f64 m = 0.1
advancedSetup.SLmaxCellSize f64 m = 2
advancedSetup.SLminBlankingDistance f64 m = 0.1
advancedSetup.maxRange f64 m = 6
advancedSetup.enableAdvancedTiming u8 = 0
advancedSetup.enableDummyOutputData u8 = 0
advancedSetup.batteryWarningVoltage f64 = 10.5
advancedSetup.recorderLifeWarning u8 = 10
advancedSetup.PcOnDepth[0] u8 = 1
advancedSetup.PcOnDepth[1] u8 = 2
advancedSetup.PcOnDepth[2] u8 = 3
advancedSetup.PcOnDepth[3] u8 = 4
advancedSetup.PcOffDepth[0] u8 = 1
advancedSetup.PcOffDepth[1] u8 = 2
advancedSetup.PcOffDepth[2] u8 = 3
advancedSetup.PcOffDepth[3] u8 = 4
advancedSetup.BbOnDepth[0] u8 = 1
advancedSetup.BbOnDepth[1] u8 = 2
advancedSetup.BbOnDepth[2] u8 = 3
advancedSetup.BbOnDepth[3] u8 = 4
advancedSetup.BbOffDepth[0] u8 = 1
advancedSetup.BbOffDepth[1] u8 = 2
advancedSetup.BbOffDepth[2] u8 = 3
advancedSetup.BbOffDepth[3] u8 = 4
indexingModeInfo.isIndexing u8 = 0
indexingModeInfo.preIndexingBeamCheck i32 s = 10
indexingModeInfo.preIndexingOutputFormat u8 = 0
indexingModeInfo.preIndexingAlignSample u8 = 0
indexingModeInfo.indexStartTime time = 2021-06-01T00:00:00
indexingModeInfo.preIndexingDuration i32 s = 50
indexingModeInfo.preIndexingInterval i32 s = 60
indexingModeInfo.indexingDuration i32 s = 20
indexingModeInfo.indexingInterval i32 s = 30
indexingModeInfo.indexingTimeSpanMinutes i32 = 60
flowSetup.channelShapeChanged u8 = 0
flowSetup.flowSettingsChanged u8 = 0
flowSetup.channelType u8 = 0
flowSetup.surveyOrigin u8 = 0
flowSetup.instrument_Y f64 m = 1.5
flowSetup.instrument_Z f64 m = 0.2
flowSetup.surveyPointCount u8 = 4
flowSetup.channel_Y[0] f64 m = 0
flowSetup.channel_Z[0] f64 m = 2
flowSetup.channel_Y[1] f64 m = 0.5
flowSetup.channel_Z[1] f64 m = 0
flowSetup.channel_Y[2] f64 m = 2.5
flowSetup.channel_Z[2] f64 m = 0
flowSetup.channel_Y[3] f64 m = 3
flowSetup.channel_Z[3] f64 m = 2
flowSetup.topWidth f64 m = 200000
flowSetup.bottomWidth f64 m = 200000
flowSetup.channelDepth f64 m = 200000
flowSetup.pipeDiameter f64 m = 200000
flowSetup.pipeWidth f64 m = 200000
flowSetup.pipeHeight f64 m = 200000
flowSetup.areaEquation.equationType[0] u8 = 255
flowSetup.areaEquation.minStage[0] f64 m = 0
flowSetup.areaEquation.maxStage[0] f64 m = 0
flowSetup.areaEquation.constantA[0] f64 = 0
flowSetup.areaEquation.constantB[0] f64 = 0
flowSetup.areaEquation.constantC[0] f64 = 0
flowSetup.iqOrientation u8 = 2
flowSetup.sideLookingCellBegin f64 m = 0.1
flowSetup.sideLookingCellEnd f64 m = 2.5
flowSetup.equationType u8 = 1
flowSetup.velocityOffset f64 m/s = 0
flowSetup.velocityCoeff f64 = 1
flowSetup.stageCoeff f64 1/m = 0
flowSetup.velocityType u8 = 0
flowSetup.velocityTYpe u8 = 0
flowSetup.initializeVolume u8 = 0
flowSetup.initialVolumeValue f64 m3 = 0
flowSetup.useFlowThreshold u8 = 0
flowSetup.flowThreshold f64 m3/s = 0
flowSetup.useVelocityThreshold u8 = 0
flowSetup.velocityThreshold f64 m/s = 0
flowSetup.useStageThreshold u8 = 0
flowSetup.stageThreshold f64 m = 0
flowSetup.useReverseFlow u8 = 0
flowSetup.useVelocityFilter u8 = 1
flowSetup.useSnrFilter u8 = 1
flowSetup.useSmartPulse u8 = 1
flowSetup.validFlowSetup u8 = 1
flowSetup.minCellsPowerFit u8 = 3
flowSetup.minDepthPowerFit f64 = 0.3
flowSetup.minVelPowerFit f64 = 0.05
flowSetup.maxChannelZ f64 = 2
flowSetup.useFlowResetSample u8 = 0
modbusSetup.address i32 = 1
modbusSetup.baudRate i32 = 3
modbusSetup.parity i32 = 0
modbusSetup.inverseFloat i32 = 0
sdi12Setup.address u8 = 48
aoSetup.aoType u8 = 0
aoSetup.dataVariable[0] u8 = 0
aoSetup.minValue[0] f64 = 0
aoSetup.maxValue[0] f64 = 1
aoSetup.dataVariable[1] u8 = 0
aoSetup.minValue[1] f64 = 0
aoSetup.maxValue[1] f64 = 1
aoSetup.dataVariable[2] u8 = 0
aoSetup.minValue[2] f64 = 0
aoSetup.maxValue[2] f64 = 1
aoSetup.dataVariable[3] u8 = 0
aoSetup.minValue[3] f64 = 0
aoSetup.maxValue[3] f64 = 1
smartPageStatus.systemInfo u8 = 0
smartPageStatus.standardSettings u8 = 0
smartPageStatus.channelShape u8 = 0
smartPageStatus.flowParameters u8 = 0
smartPageStatus.realTimeOutput u8 = 0
endstructure
structure Info
applicationOptions.enableIqElite u8 = 0
applicationOptions.enableIqPipe u8 = 0
systemComponentInfo.dspBoardRevision u8 = 1
beamInfo[0].beamOffset[0] f64 m = 0
beamInfo[0].beamOffset[1] f64 m = 0
beamInfo[0].beamOffset[2] f64 m = 0
beamInfo[0].beamAzimuth f64 deg = 0
beamInfo[0].beamElevation f64 deg = 60
beamInfo[0].maximumRange f64 m = 6
beamInfo[0].systemFrequency f64 Hz = 3000000
beamInfo[0].snrScale f64 = 0.14
beamInfo[0].snrOffset f64 = 0
beamInfo[0].pingDelay f64 m = 6
beamInfo[1].beamOffset[0] f64 m = 0
beamInfo[1].beamOffset[1] f64 m = 0
beamInfo[1].beamOffset[2] f64 m = 0
beamInfo[1].beamAzimuth f64 deg = 180
beamInfo[1].beamElevation f64 deg = 60
beamInfo[1].maximumRange f64 m = 6
beamInfo[1].systemFrequency f64 Hz = 3000000
beamInfo[1].snrScale f64 = 0.15
beamInfo[1].snrOffset f64 = 1.5
beamInfo[1].pingDelay f64 m = 6
beamInfo[2].beamOffset[0] f64 m = 0
beamInfo[2].beamOffset[1] f64 m = 0
beamInfo[2].beamOffset[2] f64 m = 0
beamInfo[2].beamAzimuth f64 deg = 0
beamInfo[2].beamElevation f64 deg = 90
beamInfo[2].maximumRange f64 m = 6
beamInfo[2].systemFrequency f64 Hz = 3000000
beamInfo[2].snrScale f64 = 0.14
beamInfo[2].snrOffset f64 = 0
beamInfo[2].pingDelay f64 m = 6
beamInfo[3].beamOffset[0] f64 m = 0
beamInfo[3].beamOffset[1] f64 m = 0
beamInfo[3].beamOffset[2] f64 m = 0
beamInfo[3].beamAzimuth f64 deg = 0
beamInfo[3].beamElevation f64 deg = 90
beamInfo[3].maximumRange f64 m = 6
beamInfo[3].systemFrequency f64 Hz = 3000000
beamInfo[3].snrScale f64 = 0.14
beamInfo[3].snrOffset f64 = 0
beamInfo[3].pingDelay f64 m = 6
beamInfo[4].beamOffset[0] f64 m = 0
beamInfo[4].beamOffset[1] f64 m = 0
beamInfo[4].beamOffset[2] f64 m = 0
beamInfo[4].beamAzimuth f64 deg = 0
beamInfo[4].beamElevation f64 deg = 90
beamInfo[4].maximumRange f64 m = 6
beamInfo[4].systemFrequency f64 Hz = 3000000
beamInfo[4].snrScale f64 = 0.14
beamInfo[4].snrOffset f64 = 0
beamInfo[4].pingDelay f64 m = 6
endstructure
structure Setup
daqSetup.recorderEnabled u8 = 1
daqSetup.AppName str = USW
endstructure
structure iqState
flowSampleNumber u32 = 3
flowSampleTime time = 2021-06-01T10:02:00
flowSampleDuration i32 s = 50
flowSampleInterval i32 s = 60
flow f64 m3/s = 0.42
volumeTotal f64 m3 = 1250.5
volumePositive f64 m3 = 1300
volumeNegative f64 m3 = -49.5
bestFilteredM f64 = 0.16
pressureOffsetAdjust f64 dbar = 0.01
lastPressAdjust time = 2021-05-31T08:00:00
iqBoxVersion u16 = 215
iqBoxFlags u16 = 3
overPressureState u8 = 0
endstructure
table FlowData
sample
SampleNumber u32 = 1
SampleTime time = 2021-06-01T10:00:00
Depth f64 m = 0.82
Stage f64 m = 0.62
Area f64 m2 = 1.9
Flow f64 m3/s = 0.38
Vel_Mean f64 mm/s = 200
Vel f64 mm/s = 210 190 null 5
VelXYZ f64 mm/s = 200 20 0 null
VelOBS f64 mm/s = null null null null
VelStd f64 mm/s = 12.5 13 null null
CorScore u8 = 90 88 255 255
Amp u16 counts = 120 118 null null
SNR f64 dB = 30.5 29 null null
NoiseLevel u16 counts = 40 41 39 38 42
Range f64 m = 2.4
Temp f64 C = 14.2
SoundSpeed f64 m/s = 1465.2
Pressure f64 dbar = 0.84
PressOffsetAdjust f64 dbar = 0.01
AdjustedPressure f64 dbar = 0.83
Batt f64 V = 12.4
BestFilteredM f64 = 0.16
Pitch f64 deg = -1.5
Roll f64 deg = 0.25
VbPercentGood f64 % = 100
HorizontalSkew f64 = 0
SystemInWater f64 % = 100
SystemStatus u32 = 0
CellEnd f64 m = 2.1
Volume_Total f64 m3 = 1250.0
Volume_Positive f64 m3 = 1299.5
Volume_Negative f64 m3 = -49.5
sample
SampleNumber = 2
SampleTime = 2021-06-01T10:01:00
Depth = 0.84
Stage = 0.64
Area = 1.96
Flow = 0.4
Vel_Mean = 204
Vel = 215 193 null 4
VelXYZ = 204 20 0 null
VelOBS = null null null null
VelStd = 12.5 13 null null
CorScore = 90 88 255 255
Amp = 120 118 null null
SNR = 30.7 29.2 null null
NoiseLevel = 40 40 39 38 41
Range = 2.4
Temp = 14.3
SoundSpeed = 1465.2
Pressure = 0.86
PressOffsetAdjust = 0.01
AdjustedPressure = 0.85
Batt = 12.4
BestFilteredM = 0.16
Pitch = -1.5
Roll = 0.25
VbPercentGood = 100
HorizontalSkew = 0
SystemInWater = 100
SystemStatus = 0
CellEnd = 2.2
Volume_Total = 1250.2
Volume_Positive = 1299.7
Volume_Negative = -49.5
sample
SampleNumber = 3
SampleTime = 2021-06-01T10:02:00
Depth = NaN
Stage = 0.65
Area = 2.0
Flow = 0.42
Vel_Mean = 210
Vel = 220 200 null 6
VelXYZ = 210 21 0 null
VelOBS = null null null null
VelStd = 12.5 13 null null
CorScore = 90 88 255 255
Amp = 120 118 null null
SNR = 31 29.5 null null
NoiseLevel = 41 40 40 39 43
Range = 2.4
Temp = 14.4
SoundSpeed = 1465.2
Pressure = 0.87
PressOffsetAdjust = 0.01
AdjustedPressure = 0.86
Batt = 12.3
BestFilteredM = 0.16
Pitch = -1.5
Roll = 0.25
VbPercentGood = 100
HorizontalSkew = 0
SystemInWater = 100
SystemStatus = 0
CellEnd = 2.3
Volume_Total = 1250.5
Volume_Positive = 1300
Volume_Negative = -49.5
endtable
table FlowSubData
sample
SampleNumber u32 = 1
SubSampleTime time = 2021-06-01T10:00:00
AdpSamplesInWater f64 = 1
FirstAdpSampleTime time = 2021-06-01T10:00:00
 sub UswFlow
  NumberGoodCells u16 = 3 3 0 0
 endsub
 sub PrfHeader-0
  PingMethod u8 = 1
  BlankingDistance f64 m = 0.1
  CellSize f64 m = 0.2
  PulseLength f64 m = 0.2
  PulseSeparation f64 m = 0.4
  Pings f64 = 20
  VelAmbiguity f64 m/s = 1.2
 endsub
 sub PrfHeader-1
  PingMethod u8 = 1
  BlankingDistance f64 m = 0.12
  CellSize f64 m = 0.2
  PulseLength f64 m = 0.2
  PulseSeparation f64 m = 0.4
  Pings f64 = 20
  VelAmbiguity f64 m/s = 1.2
 endsub
 sub Noise
  BeamNoise u16 counts = 40 41 39 38
 endsub
 burst Profile-0
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  0.21 0.01 90 150
  0.22 0.012 89 140
  0.23 0.014 88 130
 endburst
 burst Profile-1
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  -0.19 0.01 90 150
  -0.18 0.012 89 140
  -0.17 0.014 88 130
 endburst
sample
SampleNumber = 2
SubSampleTime = 2021-06-01T10:01:00
AdpSamplesInWater = 1
FirstAdpSampleTime = 2021-06-01T10:01:00
 sub UswFlow
  NumberGoodCells = 3 3 0 0
 endsub
 sub PrfHeader-0
  PingMethod = 1
  BlankingDistance = 0.1
  CellSize = 0.2
  PulseLength = 0.2
  PulseSeparation = 0.4
  Pings = 20
  VelAmbiguity = 1.2
 endsub
 sub PrfHeader-1
  PingMethod = 1
  BlankingDistance = 0.12
  CellSize = 0.2
  PulseLength = 0.2
  PulseSeparation = 0.4
  Pings = 20
  VelAmbiguity = 1.2
 endsub
 sub Noise
  BeamNoise = 40 40 39 38
 endsub
 burst Profile-0
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  0.215 0.01 90 149
  0.225 0.012 89 139
  0.235 0.014 88 129
 endburst
 burst Profile-1
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  -0.185 0.01 90 149
  -0.175 0.012 89 139
  -0.165 0.014 88 129
 endburst
sample
SampleNumber = 3
SubSampleTime = 2021-06-01T10:02:00
AdpSamplesInWater = 1
FirstAdpSampleTime = 2021-06-01T10:02:00
 sub UswFlow
  NumberGoodCells = 3 3 0 0
 endsub
 sub PrfHeader-0
  PingMethod = 1
  BlankingDistance = 0.1
  CellSize = 0.2
  PulseLength = 0.2
  PulseSeparation = 0.4
  Pings = 20
  VelAmbiguity = 1.2
 endsub
 sub PrfHeader-1
  PingMethod = 1
  BlankingDistance = 0.12
  CellSize = 0.2
  PulseLength = 0.2
  PulseSeparation = 0.4
  Pings = 20
  VelAmbiguity = 1.2
 endsub
 sub Noise
  BeamNoise = 41 40 40 39
 endsub
 burst Profile-0
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  0.22 0.01 90 148
  0.23 0.012 89 138
  0.24 0.014 88 128
 endburst
 burst Profile-1
  Vel f64 m/s | VelStd f64 m/s | CorScore u8 | Amp u16 counts
  -0.18 0.01 90 148
  -0.17 0.012 89 138
  -0.16 0.014 88 128
 endburst
endtable
