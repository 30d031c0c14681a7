/*
 * Writes the flow samples, sub-sample profiles and instrument setup of a recorded data file into a
 * MATLAB .mat file beside it. Export first probes the file read-only and stops unless the flow
 * table has samples, then opens a session with workspace edits applied and reads each table field
 * through GetTableFieldData as a two-dimensional array in the export units declared below. Those
 * arrays are repacked as one jagged row per sample, and beam 0 and 1 profiles are turned into X
 * and Y velocities with the matrix from GetTransformationMatrix. The setup, state, ID and unit
 * structures from the other builder methods are appended last, and the whole list goes to
 * MatFileWriter. Apart from read-only constants, the one shared static is SyncRoot, which
 * serializes accessor creation in GetTableFieldData.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using csmatio.types;
using csmatio.io;
using Components3;
using Taltevan.C3;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;
using Talrarel.Globals;

namespace Talrarel.BusinessLogic.Export
{
    /// <summary>
    /// Convert an IQ/IQ+ fdf into a matlab data file.
    /// </summary>
    public static class MatlabExporter
    {
        #region Constants

        /// <summary>
        /// Units will assume to be the the Talrarel.Framework dependency property base units.
        /// </summary>
        private static readonly IUnitOfMeasurement DepthUnits = LengthMeasurementType.Instance.MeterUnit;
        /// <summary>
        /// Profile blanking distance, pulse length, pulse separation, cell size and the computed
        /// cell locations are all in millimetres. Whole-sample depth, stage, range and instrument
        /// location use metres through DepthUnits.
        /// </summary>
        private static readonly IUnitOfMeasurement ProfileDepthUnits = LengthMeasurementType.Instance.MillimeterUnit;
        /// <summary>
        /// Flow-table velocities get this unit by passing its ConversionString to the field
        /// accessor. Profile cell velocities are converted afterwards with ConvertFromBaseUnit of
        /// the same unit, so both end up in millimetres per second.
        /// </summary>
        private static readonly IUnitOfMeasurement VelocityUnits = VelocityMeasurementType.Instance.MillimetersPerSecondUnit;
        /// <summary>
        /// Flow is exported in cubic metres per second. The same conversion string is written under
        /// FlowData_Flow in Data_Units, so the MATLAB side can label the column.
        /// </summary>
        private static readonly IUnitOfMeasurement FlowUnits = FlowMeasurementType.Instance.CubicMetersPerSecondUnit;
        /// <summary>
        /// One unit is used for the total, positive and negative volume columns, so the three stay
        /// directly comparable.
        /// </summary>
        private static readonly IUnitOfMeasurement VolumeUnits = VolumeMeasurementType.Instance.CubicMeterUnit;
        /// <summary>
        /// Area is exported in square metres and labelled with this unit's conversion string in
        /// Data_Units.
        /// </summary>
        private static readonly IUnitOfMeasurement AreaUnits = AreaMeasurementType.Instance.SquareMeterUnit;
        /// <summary>
        /// Temperatures are read in Celsius. The fallback sound-speed polynomial in Export uses
        /// these values directly, so changing this unit would change that computed result.
        /// </summary>
        private static readonly IUnitOfMeasurement TemperatureUnits = TemperatureMeasurementType.Instance.CelsiusUnit;
        /// <summary>
        /// Labels the stored SoundSpeed column. It also converts the sound speed computed from
        /// temperature, salinity and depth when the file has no SoundSpeed field.
        /// </summary>
        private static readonly IUnitOfMeasurement SoundSpeedUnits = SoundSpeedMeasurementType.Instance.MetersPerSecondUnit;
        /// <summary>
        /// Applied to raw pressure, the pressure offset adjustment and the adjusted pressure, so
        /// all three columns share one unit.
        /// </summary>
        private static readonly IUnitOfMeasurement PressureUnits = PressureMeasurementType.Instance.DecibarUnit;

        /// <summary>
        /// IQ_MATLAB_EXPORT_FILTER is the list of tables and fields the Matlab Exporter cares about.
        /// If it's IQ only i.e. "IQsetup" or "IQState" we should include it
        /// If it starts with "FlowData" we should include it
        /// If it starts with "FlowSubData" we should include it
        /// Anything else, we should not include it.
        /// </summary>
        private static readonly string[] MatlabExportFilter = (
             new[]
                 {
                     "System_ID",
                     "IQSetup",
                     "IQState",
                     "FlowData.SampleNumber",
                     "FlowData.SampleTime",
                     "FlowData.Depth",
                     "FlowData.Stage",
                     "FlowData.Area",
                     "FlowData.Flow",
                     "FlowData.Vel_Mean",
                     "FlowData.Volume_Total",
                     "FlowData.Volume_Positive",
                     "FlowData.Volume_Negative",
                     "FlowData.Vel",
                     "FlowData.VelXYZ",
                     "FlowData.VelStd",
                     "FlowData.SNR",
                     "FlowData.NoiseLevel",
                     "FlowData.Range",
                     "FlowData.Temp",
                     "FlowData.Pressure",
                     "FlowData.PressOffsetAdjust",
                     "FlowData.AdjustedPressure",
                     "FlowData.Batt",
                     "FlowData.Pitch",
                     "FlowData.Roll",
                     "FlowData.VbPercentGood",
                     "FlowData.HorizontalSkew",
                     "FlowData.SystemInWater",
                     "FlowSubData.SampleNumber",
                     "FlowSubData.FirstAdpSampleNumber",
                     "FlowSubData.FirstAdpSampleTime",
                     "FlowSubData.AdpSamplesInWater",
                     "FlowSubData.Temp",
                     "FlowSubData.Batt",
                     "FlowSubData.SoundSpeed",
                     "FlowSubData.Pressure",
                     "FlowSubData.Pitch",
                     "FlowSubData.Roll"
                 }.Concat(Enumerable.Range(0, 4).Select(
                     i => new[]
                          {
                              "PrfHeader-{0}.PingMethod", 
                              "PrfHeader-{0}.BlankingDistance", 
                              "PrfHeader-{0}.PulseLength", 
                              "PrfHeader-{0}.CellSize", 
                              "Profile-{0}.Amp", 
                              "Profile-{0}.VelStd", 
                              "Profile-{0}.Vel"
                          }.Select(s => string.Format(CultureInfo.InvariantCulture, s, i))).SelectMany(
                              a => a)))
                          .ToArray();

        /// <summary>
        /// IQ_MATLAB_EXPORT_FILTER is the list of tables and fields the Matlab Exporter cares about.
        /// If it's TalteVan-IQ SL only i.e. "IQsetup" or "IQState" we should include it
        /// If it starts with "FlowData" we should include it
        /// If it starts with "FlowSubData" we should include it
        /// Anything else, we should not include it.
        /// </summary>
        private static readonly string[] MatlabSlExportFilter = (
             new[]
                 {
                     "System_ID",
                     "IQSetup",
                     "IQState",
                     "FlowData.SampleNumber",
                     "FlowData.SampleTime",
                     "FlowData.Depth",
                     "FlowData.Stage",
                     "FlowData.Area",
                     "FlowData.Flow",
                     "FlowData.Vel_Mean",
                     "FlowData.Volume_Total",
                     "FlowData.Volume_Positive",
                     "FlowData.Volume_Negative",
                     "FlowData.Vel",
                     "FlowData.VelXYZ",
                     "FlowData.VelOBS",
                     "FlowData.VelStd",
                     "FlowData.SNR",
                     "FlowData.NoiseLevel",
                     "FlowData.Range",
                     "FlowData.Temp",
                     "FlowData.SoundSpeed",
                     "FlowData.Pressure",
                     "FlowData.PressOffsetAdjust",
                     "FlowData.AdjustedPressure",
                     "FlowData.Batt",
                     "FlowData.Pitch",
                     "FlowData.Roll",
                     "FlowData.VbPercentGood",
                     "FlowData.HorizontalSkew",
                     "FlowData.SystemInWater",
                     "FlowSubData.SampleNumber",
                     "FlowSubData.FirstAdpSampleNumber",
                     "FlowSubData.FirstAdpSampleTime",
                     "FlowSubData.AdpSamplesInWater",
                     "FlowSubData.Sensors.SoundSpeed"
                 }.Concat(Enumerable.Range(0, 2).Select(
                     i => new[]
                          {
                              "PrfHeader-{0}.PingMethod", 
                              "PrfHeader-{0}.BlankingDistance", 
                              "PrfHeader-{0}.PulseLength", 
                              "PrfHeader-{0}.CellSize", 
                              "Profile-{0}.Amp", 
                              "Profile-{0}.VelStd", 
                              "Profile-{0}.Vel"
                          }.Select(s => string.Format(CultureInfo.InvariantCulture, s, i))).SelectMany(
                              a => a)))
                          .ToArray();

        #endregion

        #region Fields

        /// <summary>
        /// Held only while GetTableFieldData asks a table for a field accessor; no other member of
        /// this class takes it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        #endregion

        #region Methods
        
        /// <summary>
        /// Export matlab data.
        /// </summary>
        /// <param name="filePath">target fdf file</param>
        /// <param name="isServiceModeExport">Whether the export runs in service mode</param>
        /// <param name="isSL"></param>
        /// <param name="statusHandler"></param>
        /// <param name="exportGoodCellsOnly"></param>
        public static void Export(string filePath, bool isServiceModeExport, bool isSL, OperationStatusHandler statusHandler, bool exportGoodCellsOnly)
        {
            // Opens the file once, read-only, only to confirm it holds flow samples; this session
            // is closed before the real export session is opened below.
            var ydfSession = new Taltevan.C3.Export.MatlabExporter {StatusHandler = statusHandler};
            // Stays 0 when the flow table lookup gives null, which the zero check below turns into
            // an exception.
            int sampleCount = 0;
            // Every exception raised in this probe block, including the no-samples one thrown
            // inside it, is caught below and replaced by a new IOException.
            try
            {
                // A session of its own, used only to count flow samples. It is unrelated to the
                // session opened later with workspace changes applied.
                var session = new YdfDataSessionClass();
                // Buffer-size argument; the open counts as failed only when it returns false and
                // the session did not end up read-only.
                if (!session.OpenDirectFile(filePath, 0x200000, null) && session.SessionState != eYdfSessionState.eSessionReadOnly)
                {
                    // Thrown inside the try, so the catch below replaces it with a fresh
                    // IOException.
                    throw new IOException();
                }

                // The table is looked up here under the name flowData. A null result is treated as
                // zero samples rather than as an error.
                YdfTable flowDataTable = session.Tables["flowData"];
                if (flowDataTable != null)
                {
                    // SampleCount is narrowed to int only for the zero test. The export itself
                    // uses the uint count read again from the edited session.
                    sampleCount = (int)flowDataTable.SampleCount;
                }
                else
                {
                    sampleCount = 0;
                }

                // A file with no flow samples has nothing to export, so stop here before any
                // workspace changes are applied.
                if (0 == sampleCount)
                {
                    // Carries the localized no-samples text, but the catch below throws a new
                    // exception in its place.
                    throw new IOException(Globals.Localization.Lang.Common_NoSamples);
                }

                // Close runs only when the file has samples and no call above threw.
                session.Close();
            }
            catch (Exception)
            {
                // The replacement IOException is created with no message and no inner exception,
                // so the caller sees one exception type for every probe failure.
                throw new IOException();
            }

            // Passed by reference so the open call can report error text.
            string errorString = string.Empty;
            // This session includes workspace edits, so setup and flow values come from the edited
            // file, not the raw one.
            YdfDataSession dataSession = DeviceFileData.OpenFileAndApplyWorkspaceFileChanges(
                filePath, new CancellationTokenSource(), ref errorString);

            // Export the tables

            var ydfFile = new Taltevan.C3.DataSession();
            // Attaches the edited dataSession to a DataSession wrapper. iqState is read through
            // this wrapper's SensorInfo, while tables and setup are read from dataSession
            // directly; the wrapper is what the finally block closes.
            ydfFile.OpenYdfSession(filePath, dataSession);
            // Called for its effect on the session; the returned field names are not kept.
            ydfFile.YdfSession.GetFieldNames(true);

            // Supplies channel shape, orientation, salinity and most setup values used by the
            // structure builders and the sound-speed fallback.
            var deviceConfiguration = new DeviceConfiguration(dataSession);
            // Raw IQSetup structure. Individual fields are read from it by dotted path strings
            // such as flowSetup.useReverseFlow, here and in the advanced and flow setup builders.
            var iqSetup = dataSession.SensorInfo.Structures["IQSetup"];
            // The sub-data table supplies the profile headers, the good-cell counts and the
            // per-beam profile data.
            var subSampleTable = dataSession.Tables["FlowSubData"];
            // The flow table holds one row per flow sample; every FlowData_ variable has this many
            // rows.
            var flowTable = dataSession.Tables["FlowData"];
            // Sizes every per-sample array below. The flow-table field reads return this many rows
            // too, because GetTableFieldData reads from index 0 up to the table's own count.
            uint flowDataSampleCount = flowTable.SampleCount;

            // Subdata is only written as often as the first ADP ping time is set.  There will be, at most, 1 sample once per main loop.
            uint subDataSampleCount = subSampleTable.SampleCount;
            // Sub-data is written at most once per flow sample. Clamping keeps every sub-data
            // array no longer than the flow arrays.
            if (flowDataSampleCount < subDataSampleCount) subDataSampleCount = flowDataSampleCount;

            // Compute Sensor Location in local system 
            //  - Once we pull out the firmware/box specific bits from the sensor location estimator, we need to redo this. 
            var reverseFlow = (byte)iqSetup.Get(@"flowSetup.useReverseFlow", "", (byte)eYdfFieldType.cUCHAR4);
            // ChannelInstrumentPosition.Y is passed to ConvertFromBaseUnit, so it is taken as a
            // base-unit value and ends in metres. It is converted once, before the sample loop.
            double instrumentYPosition = DepthUnits.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y);
            // The two signs multiply into one scale for the transform. Reverse flow and
            // side-looking-right together give +1 again, because the two flips cancel.
            double reverseFlowMatrixScale = 1;
            // useReverseFlow is read as an unsigned char, so any nonzero byte counts as reversed.
            if (reverseFlow > 0)
            {
                // Through the combined scale passed below, this negates row 0 of the
                // transformation matrix and the beam 2 and 3 diagonal entries.
                reverseFlowMatrixScale = -1.0;
            }

            // Example: reverse flow with any orientation other than SideLookingRight gives
            // (-1)(+1) = -1, so the X direction is flipped.
            double sideLookingMatrixScale = 1.0;
            // The orientation flip applies only when a channel type is set; with ChannelType.None
            // the sign stays +1.
            if ((deviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight) &&
                (deviceConfiguration.ChannelShapeConfiguration.ChannelType != ChannelType.None))
            {
                // Set only for SideLookingRight with a channel type other than None; every other
                // orientation keeps +1.
                sideLookingMatrixScale = -1.0;
            }

            // Build XYZ transform matrix
            var transMatrix = GetTransformationMatrix(
                dataSession, reverseFlowMatrixScale * sideLookingMatrixScale);

            // Get Input Instrument Settings
            var iqStateStructure = ydfFile.SensorInfo.Structures["iqState"];
            IqState iqState = null;
            // iqState stays null when the file has no "iqState" structure.
            // GetIQStateMatlabStucture dereferences it, so that case fails inside the export try
            // block.
            if (iqStateStructure != null)
            {
                // The instrument version from the wrapper's SystemInfo goes to the IqState
                // constructor together with the raw structure.
                ushort instrumentVersion = ydfFile.SensorInfo.SystemInfo.InstrumentVersion;
                // Built only when the structure exists; otherwise iqState keeps its null
                // initializer.
                iqState = new IqState(iqStateStructure, instrumentVersion);
            }

            // Declared as double, although both setup fields are read as unsigned chars and cast
            // to int first.
            double beamCheckInt;
            double flowResetSamp;
            // Values that cannot be read fall back to 0, so a beam-check interval or flow-reset
            // sample of 0 in the output can mean "not read".
            try
            {
                // The int cast unboxes the value returned by Get. If either read or cast fails,
                // the catch sets both values to 0, even when the first read had already succeeded.
                beamCheckInt = (int)iqSetup.Get("basicSetup.beamCheckInterval", "", (byte)eYdfFieldType.cUCHAR7);
                flowResetSamp = (int)iqSetup.Get("basicSetup.flowResetSample", "", (byte)eYdfFieldType.cUCHAR7);
            }
            catch (Exception)
            {
                // Should never get here.  This only happed in early pre-release days when we didn't write out the 
                // final version of the setup variables to IQState and couldn't parse the IQ Setup variables until after a
                // survey data file was open/parsed once.
                beamCheckInt = 0;
                // With these zeros, basicSetup exports 0 for both beamCheckInterval and
                // flowResetSample.
                flowResetSamp = 0;
            }

            // Process Flow Data
            try
            {
                // The order of the Add calls below sets the order of variables in this list, which
                // is handed whole to MatFileWriter.
                List<MLArray> exportData = new List<MLArray>();
                // Data_Units is independent of the file; it only labels the exported variable
                // names with the fixed export units.
                MLStructure unitsStructure = GetUnitsSetupMatlabStructure();
                // Built before any table is read, so a state or setup failure stops the export
                // before the large per-sample arrays are allocated.
                MLStructure iqStateStructureReformatted = GetIQStateMatlabStucture(iqState);
                // System_Id uses the fixed IQ type and Taltevan family strings, plus firmware,
                // serial number and instrument name from the configuration.
                MLStructure instrumentIdStructc = GetSystemIdMatlabStructure(deviceConfiguration);
                // beamCheckInt and flowResetSamp come from the guarded reads above, so they may be
                // the 0 fallback.
                MLStructure basicsStruct = GetBasicSetupMatlabStructure(deviceConfiguration, beamCheckInt, flowResetSamp);
                // Reads several IQSetup fields directly with no guard, so an unreadable field
                // throws into the catch at the end of Export.
                MLStructure advancedSetupStruct = GetAdvancedSetupMatlabStructure(deviceConfiguration, iqSetup);
                // Indexing values come only from DeviceConfiguration; no IQSetup field is read
                // here.
                MLStructure indexingModeInfoStruct = GetIndexingModeInfoMatlabStructure(deviceConfiguration);
                // Most flowSetup reads of IQSetup are guarded with defaults, but maxChannelZ is
                // not, so a missing value fails the whole export.
                MLStructure flowSetupStruct = GetFlowSetupMatlabStructure(deviceConfiguration, iqSetup);
                // These are the units the instrument is configured to output, not the fixed units
                // the exported arrays use.
                MLStructure unitsStruct = GetRealTimeOutputUnitsMatlabStructure(deviceConfiguration);
                // Modbus values are exported as numbers, with enums as their integer codes.
                MLStructure modbusStruct = GetModbusSetupMatlabStructure(deviceConfiguration);
                // Holds only the SDI-12 address, exported as text.
                MLStructure sdi12Struct = GetSdi12SetupMatlabStructure(deviceConfiguration);

                // Nests the setup sub-structures under one 1x1 MATLAB struct, so MATLAB reads them
                // as System_IqSetup.basicSetup and so on.
                MLStructure iqSetupStruct = new MLStructure("System_IqSetup", new[] { 1, 1 });
                // The key names become MATLAB field names, so renaming one changes the path
                // scripts use to reach it.
                iqSetupStruct["basicSetup"] = basicsStruct;
                iqSetupStruct["advancedSetup"] = advancedSetupStruct;
                iqSetupStruct["indexingModeInfo"] = indexingModeInfoStruct;
                iqSetupStruct["flowSetup"] = flowSetupStruct;
                iqSetupStruct["unitsSetup"] = unitsStruct;
                iqSetupStruct["modbusSetup"] = modbusStruct;
                iqSetupStruct["sdi12Setup"] = sdi12Struct;

                #region Get Data Table Data

                // Get Data
                double[,] sampleNumber = (double[,])GetTableFieldData<double>(flowTable, "SampleNumber", 1, "", double.NaN);                       // flowVelocity.sampleNumberRead
                // Every call here passes double.NaN as the bad value. For double fields whose file
                // bad value is 0.0, GetTableFieldData swaps in default(double), so those bad
                // samples export as 0 instead of NaN.
                double[,] sampleTime = (double[,])GetTableFieldData<double>(flowTable, "SampleTime", 1, "", double.NaN);                            // flowVelocity.date
                // The accessor is created with the metre conversion string, so depth arrives in
                // the unit that Data_Units labels it with.
                double[,] depth = (double[,])GetTableFieldData<double>(flowTable, "Depth", 1, DepthUnits.ConversionString, double.NaN);            // flowVelocity.depth
                double[,] stage = (double[,])GetTableFieldData<double>(flowTable, "Stage", 1, DepthUnits.ConversionString, double.NaN);             // flowVelocity.stage
                double[,] area = (double[,])GetTableFieldData<double>(flowTable, "Area", 1, AreaUnits.ConversionString, double.NaN);                // flowVelocity.area
                double[,] flow = (double[,])GetTableFieldData<double>(flowTable, "Flow", 1, FlowUnits.ConversionString, double.NaN);                // flowVelocity.flow
                double[,] velMean = (double[,])GetTableFieldData<double>(flowTable, "Vel_Mean", 1, VelocityUnits.ConversionString, double.NaN);     // flowVelocity.velMean
                double[,] volTot = (double[,])GetTableFieldData<double>(flowTable, "Volume_Total", 1, VolumeUnits.ConversionString, double.NaN);    // flowVelocity.volTot
                double[,] volPos = (double[,])GetTableFieldData<double>(flowTable, "Volume_Positive", 1, VolumeUnits.ConversionString, double.NaN); // flowVelocity.volPos
                double[,] volNeg = (double[,])GetTableFieldData<double>(flowTable, "Volume_Negative", 1, VolumeUnits.ConversionString, double.NaN); // flowVelocity.volNeg
                // Element count 4 gives four values per sample; the copy loop moves columns 0 to 3
                // one by one.
                double[,] vel = (double[,])GetTableFieldData<double>(flowTable, "Vel", 4, VelocityUnits.ConversionString, double.NaN);              // flowVelocity.vel
                double[,] velxyz = (double[,])GetTableFieldData<double>(flowTable, "VelXYZ", 4, VelocityUnits.ConversionString, double.NaN);        // flowVelocity.velxyz
                // VelOBS and SoundSpeed may be missing from a file. The accessor then returns null
                // and the copy loop substitutes NaN or a computed value.
                double[,] velObs = (double[,])GetTableFieldData<double>(flowTable, "VelOBS", 4, VelocityUnits.ConversionString, double.NaN);        // flowVelocity.velobs
                double[,] velStd = (double[,])GetTableFieldData<double>(flowTable, "VelStd", 4, VelocityUnits.ConversionString, double.NaN);        // flowVelocity.velstd
                // CorScore, Amp and SNR are read with an empty unit string.
                double[,] corrScor = (double[,])GetTableFieldData<double>(flowTable, "CorScore", 4, "", double.NaN);                                // flowVelocity.corrscor
                double[,] amp = (double[,])GetTableFieldData<double>(flowTable, "Amp", 4, "", double.NaN);                                          // flowVelocity.amp
                double[,] snr = (double[,])GetTableFieldData<double>(flowTable, "SNR", 4, "", double.NaN);                                          // flowVelocity.snr
                // NoiseLevel has five values per sample, unlike the four-value velocity fields,
                // and its rows below are sized to match.
                double[,] noise = (double[,])GetTableFieldData<double>(flowTable, "NoiseLevel", 5, "", double.NaN);                                 // flowVelocity.noise
                double[,] range = (double[,])GetTableFieldData<double>(flowTable, "Range", 1, DepthUnits.ConversionString, double.NaN);             // flowVelocity.range
                double[,] temp = (double[,])GetTableFieldData<double>(flowTable, "Temp", 1, TemperatureUnits.ConversionString, double.NaN);         // flowVelocity.temp
                // A null result here makes the sample loop compute sound speed from temperature,
                // salinity and depth instead.
                double[,] soundspeed = (double[,])GetTableFieldData<double>(flowTable, "SoundSpeed", 1, SoundSpeedUnits.ConversionString, double.NaN);  // flowVelocity.soundspeed
                double[,] pressure = (double[,])GetTableFieldData<double>(flowTable, "Pressure", 1, PressureUnits.ConversionString, double.NaN);    // flowVelocity.pressure
                // The source field names pressOffsetAdjust and adjustedPressure start in lower
                // case, while the exported variable names start with a capital.
                double[,] pressoffset = (double[,])GetTableFieldData<double>(flowTable, "pressOffsetAdjust", 1, PressureUnits.ConversionString, double.NaN); // flowVelocity.pressoffset
                double[,] adjustedpressure = (double[,])GetTableFieldData<double>(flowTable, "adjustedPressure", 1, PressureUnits.ConversionString, double.NaN);  // flowVelocity.adjustedpressure
                double[,] batt = (double[,])GetTableFieldData<double>(flowTable, "Batt", 1, "", double.NaN);                                         // flowVelocity.batt
                // Pitch and roll ask for the deg conversion string directly instead of using a
                // unit constant.
                double[,] pitch = (double[,])GetTableFieldData<double>(flowTable, "Pitch", 1, @"deg", double.NaN);                                  // flowVelocity.pitch
                // Apart from VelOBS and SoundSpeed, a null array from a missing field makes the
                // copy loop throw, and the outer catch reports that as a MATLAB export error.
                double[,] roll = (double[,])GetTableFieldData<double>(flowTable, "Roll", 1, @"deg", double.NaN);                                     // flowVelocity.roll
                double[,] vbpercentgood = (double[,])GetTableFieldData<double>(flowTable, "VbPercentGood", 1, "", double.NaN);                      // flowVelocity.pricentgood 
                double[,] horizontalSkew = (double[,])GetTableFieldData<double>(flowTable, "HorizontalSkew", 1, "", double.NaN);                    // flowVelocity.horizontalDetriment
                double[,] d_system_in_water = (double[,])GetTableFieldData<double>(flowTable, "SystemInWater", 1, "", double.NaN);                  // flowVelocity.d_system_in_water

                // Subdata values
                double[,] adpSamplesInWater = (double[,])GetTableFieldData<double>(subSampleTable, "AdpSamplesInWater", 1, "", double.NaN);        // subSample.adpsamplesinwater
                // Sub-data arrays have the sub table's full row count, which can exceed the
                // clamped count used for indexing below.
                double[,] firstAdpSampleTime = (double[,])GetTableFieldData<double>(subSampleTable, "FirstAdpSampleTime", 1, "", double.NaN);       // subSample.firstadpsampletime
                // Read from the sub-data table, one row per subsample; the flow loop below takes its
                // rows that are exported, and only beams 0 and 1 feed the good-cell maximum.
                int[,] gcells = (int[,])GetTableFieldData<int>(subSampleTable, "UswFlow.NumberGoodCells", 4, "", 0);
                // Ping method is read as int, through the short field type, so the profile loop
                // can compare it with 0, 1 and 2.
                int[,] ping0Method = (int[,])GetTableFieldData<int>(subSampleTable, "PrfHeader-0.PingMethod", 1, "", 0);
                // Profile header distances are read in millimetres, the same unit as the computed
                // cell locations.
                double[,] ping0Blank = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-0.BlankingDistance", 1, ProfileDepthUnits.ConversionString, double.NaN);
                double[,] ping0Length = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-0.PulseLength", 1, ProfileDepthUnits.ConversionString, double.NaN);
                // Pulse separation is read for both headers; the larger of the two adds to each
                // cell location for Broadband pings.
                double[,] ping0Separation = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-0.PulseSeparation", 1, ProfileDepthUnits.ConversionString, double.NaN);
                double[,] ping0Cell = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-0.CellSize", 1, ProfileDepthUnits.ConversionString, double.NaN);
                // Read and discarded; the result is not stored.
                GetTableFieldData<double>(subSampleTable, "PrfHeader-0.VelAmbiguity", 1, VelocityUnits.ConversionString, double.NaN);

                // Header 1 values are combined with header 0 through Math.Max for cell locations,
                // but only header 0's ping method selects the ping type.
                int[,] ping1Method = (int[,])GetTableFieldData<int>(subSampleTable, "PrfHeader-1.PingMethod", 1, "", 0);
                double[,] ping1Blank = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-1.BlankingDistance", 1, ProfileDepthUnits.ConversionString, double.NaN);
                double[,] ping1Length = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-1.PulseLength", 1, ProfileDepthUnits.ConversionString, double.NaN);
                double[,] ping1Separation = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-1.PulseSeparation", 1, ProfileDepthUnits.ConversionString, double.NaN);
                double[,] ping1Cell = (double[,])GetTableFieldData<double>(subSampleTable, "PrfHeader-1.CellSize", 1, ProfileDepthUnits.ConversionString, double.NaN);
                GetTableFieldData<double>(subSampleTable, "PrfHeader-1.VelAmbiguity", 1, VelocityUnits.ConversionString, double.NaN);
                
                #endregion

                // MLDouble takes jagged rows, so each table is re-packed as one row per sample.
                double[][] sampleNumber0 = new double[flowDataSampleCount][];
                // Only the outer arrays are made here; each row is allocated inside the sample
                // loop with the width its field needs.
                double[][] sampleTime0 = new double[flowDataSampleCount][];
                double[][] depth0 = new double[flowDataSampleCount][];
                double[][] stage0 = new double[flowDataSampleCount][];
                double[][] area0 = new double[flowDataSampleCount][];
                double[][] flow0 = new double[flowDataSampleCount][];
                double[][] velMean0 = new double[flowDataSampleCount][];
                double[][] volTot0 = new double[flowDataSampleCount][];
                double[][] volPos0 = new double[flowDataSampleCount][];
                double[][] volNeg0 = new double[flowDataSampleCount][];
                double[][] vel0 = new double[flowDataSampleCount][];
                double[][] velXyz0 = new double[flowDataSampleCount][];
                double[][] velObs0 = new double[flowDataSampleCount][];
                double[][] velStd0 = new double[flowDataSampleCount][];
                double[][] corrScor0 = new double[flowDataSampleCount][];
                double[][] amp0 = new double[flowDataSampleCount][];
                double[][] snr0 = new double[flowDataSampleCount][];
                double[][] noise0 = new double[flowDataSampleCount][];
                double[][] range0 = new double[flowDataSampleCount][];
                double[][] temp0 = new double[flowDataSampleCount][];
                double[][] soundspeed0 = new double[flowDataSampleCount][];
                double[][] pres0 = new double[flowDataSampleCount][];
                double[][] presOffset0 = new double[flowDataSampleCount][];
                double[][] presAdj0 = new double[flowDataSampleCount][];
                double[][] battV0 = new double[flowDataSampleCount][];
                double[][] pitch0 = new double[flowDataSampleCount][];
                double[][] roll0 = new double[flowDataSampleCount][];
                double[][] vbpercentgood0 = new double[flowDataSampleCount][];
                double[][] horizontalSkew0 = new double[flowDataSampleCount][];
                double[][] systemInWater0 = new double[flowDataSampleCount][];
                // Holds the instrument Y position in metres, one value per flow sample.
                double[][] instLocation = new double[flowDataSampleCount][];

                #region Get Flow Sample 

                // Starts at double.MinValue so the first good-cell count always replaces it. It
                // ends as the largest beam 0/1 good-cell count over all samples.
                double topP0 = double.MinValue;
                // i runs over the flow count. Sub-data values are read with the same i only while
                // i is below the clamped sub-data count.
                for (int i = 0; i < flowDataSampleCount; i++)
                {
                    // Row widths match the element counts passed to GetTableFieldData above: 1, 4
                    // or 5.
                    sampleNumber0[i] = new double[1]; 
                    sampleTime0[i] = new double[1]; 
                    depth0[i] = new double[1]; 
                    stage0[i] = new double[1];
                    area0[i] = new double[1]; 
                    flow0[i] = new double[1]; 
                    velMean0[i] = new double[1]; 
                    volTot0[i] = new double[1];
                    volPos0[i] = new double[1]; 
                    volNeg0[i] = new double[1]; 
                    vel0[i] = new double[4]; 
                    velXyz0[i] = new double[4]; 
                    velObs0[i] = new double[4]; 
                    velStd0[i] = new double[4];
                    corrScor0[i] = new double[4]; 
                    amp0[i] = new double[4]; 
                    snr0[i] = new double[4]; 
                    noise0[i] = new double[5]; 
                    range0[i] = new double[1];
                    temp0[i] = new double[1]; 
                    soundspeed0[i] = new double[1]; 
                    pres0[i] = new double[1]; 
                    presOffset0[i] = new double[1]; 
                    presAdj0[i] = new double[1];
                    battV0[i] = new double[1]; 
                    pitch0[i] = new double[1]; 
                    roll0[i] = new double[1]; 
                    vbpercentgood0[i] = new double[1];
                    horizontalSkew0[i] = new double[1]; 
                    systemInWater0[i] = new double[1];
                    instLocation[i] = new double[1];

                    // Index [i, 0] is in range because every flow-table array has
                    // flowDataSampleCount rows.
                    sampleNumber0[i][0] = sampleNumber[i, 0];
                    sampleTime0[i][0] = sampleTime[i, 0];
                    depth0[i][0] = depth[i, 0];
                    stage0[i][0] = stage[i, 0];
                    area0[i][0] = area[i, 0];
                    flow0[i][0] = flow[i, 0];
                    velMean0[i][0] = velMean[i, 0];
                    volTot0[i][0] = volTot[i, 0];
                    volPos0[i][0] = volPos[i, 0];
                    volNeg0[i][0] = volNeg[i, 0];
                    // Each of the four columns is copied separately so the jagged row keeps the
                    // same column order as the source array.
                    vel0[i][0] = vel[i, 0];
                    vel0[i][1] = vel[i, 1];
                    vel0[i][2] = vel[i, 2];
                    vel0[i][3] = vel[i, 3];
                    velXyz0[i][0] = velxyz[i, 0];
                    velXyz0[i][1] = velxyz[i, 1];
                    velXyz0[i][2] = velxyz[i, 2];
                    velXyz0[i][3] = velxyz[i, 3];
                    // Files without VelOBS still export a 4-column FlowData_VelOBS, filled with
                    // NaN, so the .mat layout is the same for every file.
                    if (velObs != null)
                    {
                        velObs0[i][0] = velObs[i, 0];
                        velObs0[i][1] = velObs[i, 1];
                        velObs0[i][2] = velObs[i, 2];
                        velObs0[i][3] = velObs[i, 3];
                    }
                    else
                    {
                        velObs0[i][0] = double.NaN;
                        velObs0[i][1] = double.NaN;
                        velObs0[i][2] = double.NaN;
                        velObs0[i][3] = double.NaN;
                    }
                    velStd0[i][0] = velStd[i, 0];
                    velStd0[i][1] = velStd[i, 1];
                    velStd0[i][2] = velStd[i, 2];
                    velStd0[i][3] = velStd[i, 3];
                    corrScor0[i][0] = corrScor[i, 0];
                    corrScor0[i][1] = corrScor[i, 1];
                    corrScor0[i][2] = corrScor[i, 2];
                    corrScor0[i][3] = corrScor[i, 3];
                    amp0[i][0] = amp[i, 0];
                    amp0[i][1] = amp[i, 1];
                    amp0[i][2] = amp[i, 2];
                    amp0[i][3] = amp[i, 3];
                    snr0[i][0] = snr[i, 0];
                    snr0[i][1] = snr[i, 1];
                    snr0[i][2] = snr[i, 2];
                    snr0[i][3] = snr[i, 3];
                    // NoiseLevel copies all five columns, 0 to 4.
                    noise0[i][0] = noise[i, 0];
                    noise0[i][1] = noise[i, 1];
                    noise0[i][2] = noise[i, 2];
                    noise0[i][3] = noise[i, 3];
                    noise0[i][4] = noise[i, 4];
                    range0[i][0] = range[i, 0];
                    // Temperature is copied as read in Celsius; the same value feeds the
                    // sound-speed fallback below.
                    temp0[i][0] = temp[i, 0];
                    if (soundspeed != null)
                    {
                        soundspeed0[i][0] = soundspeed[i, 0];
                    }
                    else
                    {
                        // Coefficients of the polynomial in temperature, salinity and depth used
                        // only when the file has no SoundSpeed field.
                        const double c20 = 1449.2;
                        const double c20P = 4.6;
                        const double c20Pp = 0.055;
                        const double c20Ppp = 0.00029;
                        const double c20A = 1.34;
                        const double c20T = 0.01;
                        const double c20S = 0.016;

                        // Salinity enters only as its difference from 35, so at salinity 35 the
                        // salinity term is zero.
                        double soundSpeedTemp = c20 + temp[i, 0] * (c20P + temp[i, 0] * (-c20Pp + temp[i, 0] * c20Ppp)) + (c20A - c20T * temp[i, 0]) * (deviceConfiguration.WaterSalinity - 35.0) + c20S * depth[i, 0];
                        // The result is converted as a base-unit value, like a stored one.
                        // Example: temp 20, salinity 35, depth 0 gives 1449.2 + 20*(4.6 +
                        // 20*(-0.055 + 20*0.00029)) = 1449.2 + 20*3.616 = 1521.52.
                        soundspeed0[i][0] = SoundSpeedUnits.ConvertFromBaseUnit(soundSpeedTemp);
                    }
                    // Pressure, offset and adjusted pressure are copied as read in decibar. Unlike
                    // SoundSpeed, they have no null guard.
                    pres0[i][0] = pressure[i, 0];
                    presOffset0[i][0] = pressoffset[i, 0];
                    presAdj0[i][0] = adjustedpressure[i, 0];
                    battV0[i][0] = batt[i, 0];
                    pitch0[i][0] = pitch[i, 0];
                    roll0[i][0] = roll[i, 0];
                    vbpercentgood0[i][0] = vbpercentgood[i, 0];
                    horizontalSkew0[i][0] = horizontalSkew[i, 0];
                    systemInWater0[i][0] = d_system_in_water[i, 0];
                    // The same instrument Y position is repeated for every sample so it lines up
                    // row for row with the other flow arrays.
                    instLocation[i][0] = instrumentYPosition;

                    // Excel does not let add depth beyond sa 32,000 so we need to only include the 
                    // good cells.  Find the maximum for all cells on all samples here.
                    if (i < subDataSampleCount && gcells[i, 0] > topP0)
                    {
                        // topP0 only grows, so it ends as the running maximum. Example: counts
                        // (12, 15) then (18, 9) give 18. With no sub-data rows it stays
                        // double.MinValue, but then the profile loop that reads it never runs.
                        topP0 = gcells[i, 0];
                    }

                    // Columns 2 and 3 of the good-cell counts are exported in
                    // FlowSubData_NumberOfGoodCells but never change the maximum.
                    if (i < subDataSampleCount && gcells[i, 1] > topP0)
                    {
                        topP0 = gcells[i, 1];
                    }
                }

                #endregion

                #region Subdata Setup

                // Sized by the clamped count, so no sub-data variable has more rows than the flow
                // variables.
                double[][] adpSamplesInWater0 = new double[subDataSampleCount][];
                double[][] firstAdpSampleTime0 = new double[subDataSampleCount][];
                double[][] gcells0 = new double[subDataSampleCount][];
                double[][] ping0Method0 = new double[subDataSampleCount][];
                double[][] ping0Blank0 = new double[subDataSampleCount][];
                double[][] ping0Length0 = new double[subDataSampleCount][];
                double[][] ping0Separation0 = new double[subDataSampleCount][];
                double[][] ping0Cell0 = new double[subDataSampleCount][];
                double[][] ping1Method0 = new double[subDataSampleCount][];
                double[][] ping1Blank0 = new double[subDataSampleCount][];
                double[][] ping1Length0 = new double[subDataSampleCount][];
                double[][] ping1Separation0 = new double[subDataSampleCount][];
                double[][] ping1Cell0 = new double[subDataSampleCount][];
                // Profile rows get their width per sample inside the loop, so the row lengths can
                // differ between samples unless good-cells mode fixes them.
                double[][] beamZeroVel = new double[subDataSampleCount][];
                double[][] beamZeroVelStd = new double[subDataSampleCount][];
                double[][] beamZeroCorrelation = new double[subDataSampleCount][];
                double[][] beamZeroAmp = new double[subDataSampleCount][];
                double[][] beamOneVel = new double[subDataSampleCount][];
                double[][] beamOneVelStd = new double[subDataSampleCount][];
                double[][] beamOneCorrelation = new double[subDataSampleCount][];
                double[][] beamOneAmp = new double[subDataSampleCount][];
                double[][] flowXVelocity = new double[subDataSampleCount][];
                double[][] flowYVelocity = new double[subDataSampleCount][];
                double[][] x1Velocity = new double[subDataSampleCount][];
                double[][] x2Velocity = new double[subDataSampleCount][];
                // Holds the computed cell centre location for each cell of each sub-sample, in
                // millimetres.
                double[][] location = new double[subDataSampleCount][];

                // Declared outside the loops, so a ping-method code other than 0, 1 or 2 keeps the
                // method from the previous cell or sample. Before any match it is Incoherent.
                ProfileDataPerBeam.EPingMethod ping = ProfileDataPerBeam.EPingMethod.Incoherent;

                #endregion

                #region Get Subdata Values for 0 and 1 beam, convert to export export.
                // Rows beyond the clamped count are never read, even if the sub-data table holds
                // more.
                for (int i = 0; i < subDataSampleCount; i++)
                {
                    adpSamplesInWater0[i] = new double[1]; 
                    firstAdpSampleTime0[i] = new double[1]; 
                    // All four good-cell columns are kept, although only columns 0 and 1 feed
                    // topP0.
                    gcells0[i] = new double[4]; 
                    ping0Method0[i] = new double[1]; 
                    ping0Blank0[i] = new double[1]; 
                    ping0Length0[i] = new double[1]; 
                    ping0Separation0[i] = new double[1];
                    ping0Cell0[i] = new double[1]; 
                    ping1Method0[i] = new double[1]; 
                    ping1Blank0[i] = new double[1]; 
                    ping1Length0[i] = new double[1]; 
                    ping1Separation0[i] = new double[1]; 
                    ping1Cell0[i] = new double[1];

                    adpSamplesInWater0[i][0] = adpSamplesInWater[i, 0];
                    firstAdpSampleTime0[i][0] = firstAdpSampleTime[i, 0];
                    gcells0[i][0] = gcells[i, 0];
                    gcells0[i][1] = gcells[i, 1];
                    gcells0[i][2] = gcells[i, 2];
                    gcells0[i][3] = gcells[i, 3];
                    // The numeric ping method codes of both headers are exported unchanged; the
                    // enum mapping inside the cell loop uses only header 0's code.
                    ping0Method0[i][0] = ping0Method[i, 0];
                    ping0Blank0[i][0] = ping0Blank[i, 0];
                    ping0Length0[i][0] = ping0Length[i, 0];
                    ping0Separation0[i][0] = ping0Separation[i, 0];
                    ping0Cell0[i][0] = ping0Cell[i, 0];
                    ping1Method0[i][0] = ping1Method[i, 0];
                    ping1Blank0[i][0] = ping1Blank[i, 0];
                    ping1Length0[i][0] = ping1Length[i, 0];
                    ping1Separation0[i][0] = ping1Separation[i, 0];
                    ping1Cell0[i][0] = ping1Cell[i, 0];

                    // Beams 2 and 3 are constructed but not kept; only beams 0 and 1 are exported
                    // as profiles.
                    ProfileDataPerBeam beamZero = new ProfileDataPerBeam(subSampleTable, i, 0, new[] { true, true, true, true });
                    // Each object is built from the sub-data table for row i and a beam index. The
                    // cell loop treats FieldValues[0] to [3] as velocity, velocity std,
                    // correlation and amplitude, in that order.
                    ProfileDataPerBeam beamOne = new ProfileDataPerBeam(subSampleTable, i, 1, new[] { true, true, true, true });
                    new ProfileDataPerBeam(subSampleTable, i, 2, new[] { true, true, true, true });
                    new ProfileDataPerBeam(subSampleTable, i, 3, new[] { true, true, true, true });

                    // Rows are sized to the longer beam, so a shorter beam runs past its data; its
                    // cells there are exported as NaN.
                    int cellCount = Math.Max(beamZero.CellCount, beamOne.CellCount);
                    // In good-cells mode, every sample gets the same width: the file-wide maximum
                    // good-cell count, not the per-sample cell count.
                    if (exportGoodCellsOnly)
                    {
                        // Export only the "good cells".
                        cellCount = (int)topP0;
                    }

                    // All thirteen row arrays for sample i share one width. Example: beams with 20
                    // and 25 cells give rows of 25, with beam 0 NaN in cells 20 to 24; in
                    // good-cells mode with topP0 = 18, every row has 18 cells.
                    beamZeroVel[i] = new double[cellCount];
                    beamZeroVelStd[i] = new double[cellCount];
                    beamZeroCorrelation[i] = new double[cellCount];
                    beamZeroAmp[i] = new double[cellCount];
                    beamOneVel[i] = new double[cellCount];
                    beamOneVelStd[i] = new double[cellCount];
                    beamOneCorrelation[i] = new double[cellCount];
                    beamOneAmp[i] = new double[cellCount];
                    flowXVelocity[i] = new double[cellCount];
                    flowYVelocity[i] = new double[cellCount];
                    x1Velocity[i] = new double[cellCount];
                    x2Velocity[i] = new double[cellCount];
                    location[i] = new double[cellCount];

                    // Each cell has its own try, so a failing cell does not stop the remaining
                    // cells or samples.
                    for (int j = 0; j < cellCount; j++)
                    {
                        // A cell past a beam's own cell count is NaN for that beam. If a cell read
                        // throws, only the X and Y velocities are forced to NaN; the other arrays
                        // keep whatever was already written for that cell, or 0.
                        try
                        {
                            // Velocity and velocity std are converted to millimetres per second;
                            // correlation and amplitude are copied without conversion.
                            beamZeroVel[i][j] = VelocityUnits.ConvertFromBaseUnit(j < beamZero.CellCount ? beamZero.FieldValues[0][j] : double.NaN);
                            beamZeroVelStd[i][j] = VelocityUnits.ConvertFromBaseUnit(j < beamZero.CellCount ? beamZero.FieldValues[1][j] : double.NaN);
                            beamZeroCorrelation[i][j] = j < beamZero.CellCount ? beamZero.FieldValues[2][j] : double.NaN;
                            beamZeroAmp[i][j] = j < beamZero.CellCount ? beamZero.FieldValues[3][j] : double.NaN;
                            beamOneVel[i][j] = VelocityUnits.ConvertFromBaseUnit(j < beamOne.CellCount ? beamOne.FieldValues[0][j] : double.NaN);
                            beamOneVelStd[i][j] = VelocityUnits.ConvertFromBaseUnit(j < beamOne.CellCount ? beamOne.FieldValues[1][j] : double.NaN);
                            beamOneCorrelation[i][j] = j < beamOne.CellCount ? beamOne.FieldValues[2][j] : double.NaN;
                            beamOneAmp[i][j] = j < beamOne.CellCount ? beamOne.FieldValues[3][j] : double.NaN;

                            // ADCP processing software (such as DL Velocity) uses the depth range in the data file to compute the velocity.  We need to convert
                            // Pulse Coherent data to Incoherent.  We can leave Incoherent and BroadBand the same.  
                            // Note that BroadBand does not have a method similar to PulseCoherent where it releases half the pulse length into the system. 
                            // Instead, we use the half of the pulse separation as a computation for the first hit cell and compute the actual cell depth using user measured cell sizes below.
                            double cellSizes0 = Math.Max(ping0Blank[i, 0], ping1Blank[i, 0]);
                            // cellSizes0 holds the larger blanking distance of headers 0 and 1,
                            // cellSizes4 the larger cell size, cellSizes1 the larger pulse length
                            // and cellSizes3 the larger separation. Math.Max returns NaN if either
                            // value is NaN, and that NaN reaches the location.
                            double cellSizes4 = Math.Max(ping0Cell[i, 0], ping1Cell[i, 0]);
                            double cellSizes1 = Math.Max(ping0Length[i, 0], ping1Length[i, 0]);
                            double cellSizes3 = Math.Max(ping0Separation[i, 0], ping1Separation[i, 0]);
                            // Header 0's code decides the method for both beams. This is
                            // recomputed for every cell, although it depends only on the sample.
                            if (ping0Method[i, 0] == 0)
                                ping = ProfileDataPerBeam.EPingMethod.Incoherent;
                            else if (ping0Method[i, 0] == 1)
                                ping = ProfileDataPerBeam.EPingMethod.PulseCoherent;
                            else if (ping0Method[i, 0] == 2)
                                ping = ProfileDataPerBeam.EPingMethod.Broadband;

                            // Centre of cell j in millimetres: blanking + (j + 0.5) * cell size +
                            // half the pulse length, plus the pulse separation for Broadband.
                            // Example: blank 100, cell 200, pulse 50 gives 225 for j = 0 and 425
                            // for j = 1. Broadband with separation 30 adds 30 to each.
                            location[i][j] = cellSizes0 + (j + 0.5) * cellSizes4 + cellSizes1 / 2 +
                                             ((ping == ProfileDataPerBeam.EPingMethod.Broadband) ? cellSizes3 : 0);

                            // Compute Beam X value
                            if (Double.IsNaN(beamZeroVel[i][j]) && Double.IsNaN(beamOneVel[i][j]))
                            {
                                // With both beams missing, X and Y are NaN without using the
                                // matrix.
                                flowXVelocity[i][j] = double.NaN;
                                flowYVelocity[i][j] = double.NaN;
                            }
                            else
                            {
                                // Applies the 2x2 beam-to-XY block of the transform; the other
                                // matrix entries are not used for profiles.
                                flowXVelocity[i][j] = transMatrix[0, 0] * beamZeroVel[i][j] + transMatrix[0, 1] * beamOneVel[i][j];
                                // Example: with row 0 = (1, -1) and row 1 = (0.577, 0.577), beams
                                // 100 and 40 give X = 60 and Y ≈ 80.8. If only one beam is NaN,
                                // NaN propagates through the sum, so X and Y are still NaN.
                                flowYVelocity[i][j] = transMatrix[1, 0] * beamZeroVel[i][j] + transMatrix[1, 1] * beamOneVel[i][j];
                            }

                            // Compute Beam 0-2/1-3
                            if (Double.IsNaN(beamZeroVel[i][j]))
                            {
                                // X1 depends on beam 0 alone, so it stays defined when only beam 1
                                // is missing.
                                x1Velocity[i][j] = double.NaN;
                            }
                            else
                                x1Velocity[i][j] = 2.0 * transMatrix[0, 0] * beamZeroVel[i][j];

                            // Each one-beam value doubles that beam's X coefficient, so X1 and X2
                            // average to the two-beam X. Example: 2*1*100 = 200 and 2*(-1)*40 =
                            // -80 average to 60.
                            if (Double.IsNaN(beamOneVel[i][j]))
                            {
                                x2Velocity[i][j] = double.NaN;
                            }
                            else
                                x2Velocity[i][j] = 2.0 * transMatrix[0, 1] * beamOneVel[i][j];
                        }
                        catch (Exception)
                        {
                            // The exception is swallowed; the loop goes on with the next cell and
                            // no status is reported for this one.
                            flowXVelocity[i][j] = double.NaN;
                            flowYVelocity[i][j] = double.NaN;
                        }
                    }
                }
                #endregion

                #region Build Export Data Sets for Excel Tables

                // These variable names are the names seen in MATLAB. Keep them in step with the
                // keys in GetUnitsSetupMatlabStructure.
                var sampleNumberData = new MLDouble("FlowData_SampleNumber", sampleNumber0);
                // These MLDouble objects take the jagged arrays as rows, one per sample, with one
                // column per element.
                var sampleTimeData = new MLDouble("FlowData_SampleTime", sampleTime0);
                var depthData = new MLDouble("FlowData_Depth", depth0);
                var stageData = new MLDouble("FlowData_Stage", stage0);
                var areaData = new MLDouble("FlowData_Area", area0);
                var flowData = new MLDouble("FlowData_Flow", flow0);
                var velMeanData = new MLDouble("FlowData_Vel_Mean", velMean0);
                var volumeTotalData = new MLDouble("FlowData_Volume_Total", volTot0);
                var volumePositiveData = new MLDouble("FlowData_Volume_Positive", volPos0);
                var volumeNegativeData = new MLDouble("FlowData_Volume_Negative", volNeg0);
                var volData = new MLDouble("FlowData_Vel", vel0);
                var velXyzData = new MLDouble("FlowData_VelXYZ", velXyz0);
                var velObsData = new MLDouble("FlowData_VelOBS", velObs0);
                var velStdData = new MLDouble("FlowData_VelStd", velStd0);
                // The variable name FlowData_CorrelationScore differs from the source field name
                // CorScore.
                var corrScorData = new MLDouble("FlowData_CorrelationScore", corrScor0);
                var ampData = new MLDouble("FlowData_AMP", amp0);
                var snrData = new MLDouble("FlowData_SNR", snr0);
                var noiseData = new MLDouble("FlowData_NoiseLevel", noise0);
                var rangeData = new MLDouble("FlowData_Range", range0);
                var tempData = new MLDouble("FlowData_Temp", temp0);
                var soundspeedData = new MLDouble("FlowData_SoundSpeed", soundspeed0);
                var presData = new MLDouble("FlowData_Pressure", pres0);
                var presOffsetData = new MLDouble("FlowData_PressOffsetAdjust", presOffset0);
                var presAdjData = new MLDouble("FlowData_AdjustedPressure", presAdj0);
                var battData = new MLDouble("FlowData_Batt", battV0);
                var pitchData = new MLDouble("FlowData_Pitch", pitch0);
                var rollData = new MLDouble("FlowData_Roll", roll0);
                var vbPercentData = new MLDouble("FlowData_VbPercentGood", vbpercentgood0);
                var horizSkewData = new MLDouble("FlowData_HorizontalSkew", horizontalSkew0);
                var systemInWaterData = new MLDouble("FlowData_SystemInWater", systemInWater0);
                // One metre value per flow sample, equal on every row.
                var instLocationData = new MLDouble("FlowData_InstrumentLocation", instLocation);

                // Subdata export
                var adpSamplesInWaterData = new MLDouble("FlowSubData_AdpSamplesInWater", adpSamplesInWater0);
                var firstAdpSampleTimeData = new MLDouble("FlowSubData_FirstAdpSampleTime", firstAdpSampleTime0);
                // Four columns per sub-sample row, straight from UswFlow.NumberGoodCells.
                var gcellsData = new MLDouble("FlowSubData_NumberOfGoodCells", gcells0);
                var ping0MethodData = new MLDouble("FlowSubData_PrfHeader_0_PingMethod", ping0Method0);
                var ping0BlankData = new MLDouble("FlowSubData_PrfHeader_0_BlankingDistance", ping0Blank0);
                var ping0LengthData = new MLDouble("FlowSubData_PrfHeader_0_PulseLength", ping0Length0);
                var ping0SeparationData = new MLDouble("FlowSubData_PrfHeader_0_PulseSeparation", ping0Separation0);
                var ping0CellData = new MLDouble("FlowSubData_PrfHeader_0_CellSize", ping0Cell0);
                var ping1MethodData = new MLDouble("FlowSubData_PrfHeader_1_PingMethod", ping1Method0);
                var ping1BlankData = new MLDouble("FlowSubData_PrfHeader_1_BlankingDistance", ping1Blank0);
                var ping1LengthData = new MLDouble("FlowSubData_PrfHeader_1_PulseLength", ping1Length0);
                var ping1SeparationData = new MLDouble("FlowSubData_PrfHeader_1_PulseSeparation", ping1Separation0);
                var ping1CellData = new MLDouble("FlowSubData_PrfHeader_1_CellSize", ping1Cell0);
                // Profile variables have one row per sub-sample and one column per exported cell.
                var beamZeroVelData = new MLDouble("Profile_0_Vel", beamZeroVel);
                var beamZeroVelStdData = new MLDouble("Profile_0_VelStd", beamZeroVelStd);
                var beamZeroCorrelationData = new MLDouble("Profile_0_Correlation", beamZeroCorrelation);
                var beamZeroAmpData = new MLDouble("Profile_0_Amp", beamZeroAmp);
                var beamOneVelData = new MLDouble("Profile_1_Vel", beamOneVel);
                var beamOneVelStdData = new MLDouble("Profile_1_VelStd", beamOneVelStd);
                var beamOneCorrelationData = new MLDouble("Profile_1_Correlation", beamOneCorrelation);
                var beamOneAmpData = new MLDouble("Profile_1_Amp", beamOneAmp);
                // X and Y profiles come from the beam 0 and 1 matrix block, in millimetres per
                // second.
                var flowXVelocityData = new MLDouble("Profile_X_Vel", flowXVelocity);
                var flowYVelocityData = new MLDouble("Profile_Y_Vel", flowYVelocity);
                var x1VelocityData = new MLDouble("Profile_X1_Vel", x1Velocity);
                var x2VelocityData = new MLDouble("Profile_X2_Vel", x2Velocity);
                // Cell centres in millimetres, matching the profile columns cell for cell.
                var cellLocationData = new MLDouble("Profile_Cell_Location", location);

                #endregion

                // Flow variables come first, then sub-data, then profiles, and last the four
                // structures.
                exportData.Add(sampleNumberData);
                exportData.Add(sampleTimeData);
                exportData.Add(depthData);
                exportData.Add(stageData);
                exportData.Add(areaData);
                exportData.Add(flowData);
                exportData.Add(velMeanData);
                exportData.Add(volumeTotalData);
                exportData.Add(volumePositiveData);
                exportData.Add(volumeNegativeData);
                exportData.Add(volData);
                exportData.Add(velXyzData);
                exportData.Add(velObsData);
                exportData.Add(velStdData);
                exportData.Add(corrScorData);
                exportData.Add(ampData);
                exportData.Add(snrData);
                exportData.Add(noiseData);
                exportData.Add(rangeData);
                exportData.Add(tempData);
                exportData.Add(soundspeedData);
                exportData.Add(presData);
                exportData.Add(presOffsetData);
                exportData.Add(presAdjData);
                exportData.Add(battData);
                exportData.Add(pitchData);
                exportData.Add(rollData);
                exportData.Add(vbPercentData);
                exportData.Add(horizSkewData);
                exportData.Add(systemInWaterData);
                exportData.Add(instLocationData);
                exportData.Add(adpSamplesInWaterData);
                exportData.Add(firstAdpSampleTimeData);
                exportData.Add(gcellsData);
                exportData.Add(ping0MethodData);
                exportData.Add(ping0BlankData);
                exportData.Add(ping0LengthData);
                exportData.Add(ping0SeparationData);
                exportData.Add(ping0CellData);
                exportData.Add(ping1MethodData);
                exportData.Add(ping1BlankData);
                exportData.Add(ping1LengthData);
                exportData.Add(ping1SeparationData);
                exportData.Add(ping1CellData);
                exportData.Add(beamZeroVelData);
                exportData.Add(beamZeroVelStdData);
                exportData.Add(beamZeroCorrelationData);
                exportData.Add(beamZeroAmpData);
                exportData.Add(beamOneVelData);
                exportData.Add(beamOneVelStdData);
                exportData.Add(beamOneCorrelationData);
                exportData.Add(beamOneAmpData);
                exportData.Add(flowXVelocityData);
                exportData.Add(flowYVelocityData);
                exportData.Add(x1VelocityData);
                exportData.Add(x2VelocityData);
                exportData.Add(cellLocationData);
                // Data_Units, System_IqState, System_Id and System_IqSetup follow the arrays, in
                // this order.
                exportData.Add(unitsStructure);
                exportData.Add(iqStateStructureReformatted);
                exportData.Add(instrumentIdStructc);
                exportData.Add(iqSetupStruct);

                // The .mat file is written beside the source with the same name, overwriting any
                // existing file of that name.
                new MatFileWriter(Path.ChangeExtension(filePath, "mat"), exportData, false);
            }
            catch (Exception Ex)
            {
                // Every failure in building or writing the data is reported as a non-fatal error
                // with the original message.
                throw new NonfatalApplicationException("MATLAB EXPORT: " + Ex.Message);
            }
            finally
            {
                // Closes the export session on both success and failure.
                ydfFile.Close();
            }
        }

        /// <summary>
        /// Reads every sample of the field, from index 0 to the table's sample count.
        /// </summary>
        internal static object GetTableFieldData<T>(YdfTable table, string fieldName, int elementCount, string units, T badValue)
        {
            // Example: a table with 120 samples reads rows 0 to 119 into a 120 by elementCount
            // array.
            return GetTableFieldData(table, fieldName, 0, table.SampleCount, elementCount, units, badValue);
        }

        /// <summary>
        /// Returns a boxed T[sampleCount, elementCount], or null when the field is not in the
        /// table. Only double, int, long and DateTime are supported; other types throw.
        /// </summary>
        internal static object GetTableFieldData<T>(YdfTable table, string fieldName, uint startSampleIndex, uint sampleCount, int elementCount, string units, T badValue)
        {
            // The field type code passed to the accessor and to FastArray is chosen from T alone.
            byte elementType;
            if (typeof(T) == typeof(double))
            {
                // Doubles are requested as the double field type, whatever type the file stores.
                elementType = (byte)eYdfFieldType.cDOUBLE12;
            }
            else if (typeof(T) == typeof(int))
            {
                // Ints are read through the short field type, so values are limited to the short
                // range.
                elementType = (byte)eYdfFieldType.cSHORT7;
            }
            else if (typeof(T) == typeof(long))
            {
                // Longs use the long field type.
                elementType = (byte)eYdfFieldType.cLONG9;
            }
            else if (typeof(T) == typeof(DateTime))
            {
                // DateTime fields use the time field type.
                elementType = (byte)eYdfFieldType.cTIME13;
            }
            else
            {
                // Any other T, for example float, throws here before an accessor is requested.
                throw new NotImplementedException();
            }

            YdfFastAccessor fieldAccessor;
            // Accessor creation is serialized through SyncRoot; the array read below runs outside
            // the lock.
            lock (SyncRoot)
            {
                // The unit string reaches the table only through this accessor request.
                fieldAccessor = table.GetAccessor(fieldName, -1, units, elementType);
            }

            if (null == fieldAccessor)
            {
                // Callers that can handle a missing field test for null; Export does so for VelOBS
                // and SoundSpeed.
                return null;
            }

            // The array is initialised for sampleCount rows of elementCount values with the
            // accessor's TargetBadValue.
            FastArray fieldData = new FastArrayClass();
            // An element count of 0 is passed through as 0.
            fieldData.Init(sampleCount, (uint)(elementCount == 0 ? 0 : elementCount), 0, elementType, fieldAccessor.TargetBadValue);
            // A false return becomes an IOException with the localized field-not-found text
            // followed by the field name.
            if (!table.GetArray(fieldAccessor, startSampleIndex, sampleCount, fieldData))
            {
                throw new IOException(Globals.Localization.Lang.Exceptions_Fieldnotfound + " " + fieldName + ".");
            }
            
            // In old systems, e.g. pressOffsetAdjust, fields were saved in SI Units. Units are now saved in human units.
            // This causes a mismatched error on the component side where base units (m, m/s, mm/s) get removed on the
            // the other EU terms.  Use NOT the user-passed in bad value, but try to build it here.
            if (typeof(T) == typeof(double))
            {
                // When the file's bad value is 0.0, bad samples export as default(T) instead of
                // the caller's badValue.
                if (0.0 == (double)fieldData.BadValue)
                {
                    // Example: a double field whose file bad value is 0.0 exports its bad samples
                    // as 0, not as the NaN that Export passes.
                    badValue = default(T);
                }
                else if (typeof(T) == typeof(int))
                {
                    if (0 == (int)fieldData.BadValue)
                    {
                        badValue = default(T);
                    }
                    else if (typeof(T) == typeof(long))
                    {
                        if (0 == (long)fieldData.BadValue)
                        {
                            badValue = default(T);
                        }
                    }
                }
            }

            // Callers cast the result to T[,], so the returned array's rank and element type must
            // match T.
            return fieldData.ToSafeArray(badValue);
        }

        /// <summary>
        /// Returns a 4x4 matrix. [0..1,0..1] holds the inverse of the beam 0/1 horizontal
        /// projection, [2,2] and [3,3] scale beams 2 and 3, and the rest stays 0. The reverseFlow
        /// argument is the combined ±1 direction scale.
        /// </summary>
        internal static double[,] GetTransformationMatrix(YdfDataSession c3Session, double reverseFlow)
        {
            // Beam geometry comes from the Info structure, with every angle requested in radians.
            var info = c3Session.SensorInfo.Structures["Info"];
            // Beam 0's elevation and azimuth fill the variables ending in 1, and beam 1's the
            // variables ending in 2.
            double sinE1 = Math.Sin((double)info.Get("beamInfo[0].beamElevation", "rad", (byte)eYdfFieldType.cDOUBLE12));
            double cosE1 = Math.Cos((double)info.Get("beamInfo[0].beamElevation", "rad", (byte)eYdfFieldType.cDOUBLE12));
            double cosA1 = Math.Cos((double)info.Get("beamInfo[0].beamAzimuth", "rad", (byte)eYdfFieldType.cDOUBLE12));
            
            double sinE2 = Math.Sin((double)info.Get("beamInfo[1].beamElevation", "rad", (byte)eYdfFieldType.cDOUBLE12));
            double cosE2 = Math.Cos((double)info.Get("beamInfo[1].beamElevation", "rad", (byte)eYdfFieldType.cDOUBLE12));
            double cosA2 = Math.Cos((double)info.Get("beamInfo[1].beamAzimuth", "rad", (byte)eYdfFieldType.cDOUBLE12));

            // Only the X row carries the direction sign; the Y row (temp2) is unsigned.
            double temp = reverseFlow*(sinE1*cosA1*cosE2 - sinE2*cosA2*cosE1);
            // temp2 equals -temp/reverseFlow, the same determinant with the opposite sign. If it
            // is 0, both rows divide by zero and give infinite or NaN entries instead of an
            // exception.
            double temp2 = (cosE1*sinE2*cosA2 - cosE2*sinE1*cosA1);

            double[,] finalTrans = new double[4, 4];
            // Rows 0 and 1 form the inverse of the 2x2 map from X and Y to beam 0 and 1
            // velocities. Example: elevations 30° and -30°, both at azimuth 0, give row 0 = (1,
            // -1) and row 1 ≈ (0.577, 0.577) with scale +1.
            finalTrans[0, 0] = cosE2 / temp;
            finalTrans[0, 1] = -cosE1 / temp;
            finalTrans[1, 0] = sinE2 * cosA2 / temp2;
            finalTrans[1, 1] = -sinE1 * cosA1 / temp2;

            // Diagonal terms for beams 2 and 3 are the signed reciprocal of
            // sin(elevation)*cos(azimuth) for each beam.
            for (int i = 2; i < 4; i++)
            {
                // Example: elevation 30° and azimuth 0 give 1 / (0.5 * 1) = 2, times the direction
                // scale. A zero product gives an infinite entry.
                finalTrans[i, i] = reverseFlow * 1.0 / (Math.Sin((double)info.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamElevation", "rad", (byte)eYdfFieldType.cDOUBLE12)) * Math.Cos((double)info.Get("beamInfo[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].beamAzimuth", "rad", (byte)eYdfFieldType.cDOUBLE12)));
            }

            return finalTrans;
        }

        /// <summary>
        /// iqState must be non-null. The horizFitCoeffFilt and skewAdjustFilt entries are always
        /// written as 0.
        /// </summary>
        internal static MLStructure GetIQStateMatlabStucture(IqState iqState)
        {
            // Every scalar is wrapped as a 1x1 MLDouble with an empty name; the structure key is
            // the name seen in MATLAB.
            var iqStateStructure = new MLStructure("System_IqState", new[] { 1, 1 });
            iqStateStructure["flowSampleNumber"] = new MLDouble("", new double[] { iqState.FlowSampleNumber }, 1);
            // Only the date part is exported; the time of day is dropped.
            iqStateStructure["flowSampleTime"] = new MLChar("", iqState.FlowSampleTime.ToShortDateString());
            iqStateStructure["flowSampleDuration"] = new MLDouble("", new double[] { iqState.FlowSampleDuration }, 1);
            iqStateStructure["flowSampleInterval"] = new MLDouble("", new double[] { iqState.FlowSampleInterval }, 1);
            iqStateStructure["flow"] = new MLDouble("", new double[] { iqState.FlowRate }, 1);
            iqStateStructure["volumeTotal"] = new MLDouble("", new double[] { iqState.VolumeTotal }, 1);
            iqStateStructure["volumePositive"] = new MLDouble("", new double[] { iqState.VolumePositive }, 1);
            iqStateStructure["volumeNegative"] = new MLDouble("", new double[] { iqState.VolumeNegative }, 1);
            iqStateStructure["bestFilteredM"] = new MLDouble("", new double[] { iqState.BestPowerLawExponent }, 1);
            iqStateStructure["pressureOffsetAdjust"] = new MLDouble("", new double[] { iqState.PressureAdjustValue }, 1);
            iqStateStructure["horizFitCoeffFilt[0]"] = new MLDouble("", new double[1], 1);
            iqStateStructure["horizFitCoeffFilt[1]"] = new MLDouble("", new double[1], 1);
            iqStateStructure["horizFitCoeffFilt[2]"] = new MLDouble("", new double[1], 1);
            // Only the short date of the last pressure adjustment is kept, and ToShortDateString
            // follows the current culture's date format.
            iqStateStructure["lastPressAdjust"] = new MLChar("", iqState.LastPressAdjustTime.ToShortDateString());
            iqStateStructure["skewAdjustFilt[0]"] = new MLDouble("", new double[1], 1);
            iqStateStructure["skewAdjustFilt[1]"] = new MLDouble("", new double[1], 1);
            // Box version, flags and over-pressure state are widened to double like the other
            // numeric state fields.
            iqStateStructure["iqBoxVersion"] = new MLDouble("", new double[] { iqState.IqBoxVersion }, 1);
            iqStateStructure["iqBoxFlags"] = new MLDouble("", new double[] { iqState.IqBoxFlags }, 1);
            iqStateStructure["overPressureState"] = new MLDouble("", new double[] { iqState.OverPressureState }, 1);
            
            return iqStateStructure;
        }

        /// <summary>
        /// Builds System_Id from the firmware version, serial number and instrument name; the name
        /// is written under two keys.
        /// </summary>
        internal static MLStructure GetSystemIdMatlabStructure(DeviceConfiguration DeviceConfiguration)
        {
            var instrumentIdStructc = new MLStructure("System_Id", new[] { 1, 1 });
            // Type and family are constant strings, independent of the file's contents.
            instrumentIdStructc["InstrumentType"] = new MLChar("", "IQ");
            instrumentIdStructc["InstrumentVersion"] = new MLChar("", DeviceConfiguration.FirmwareVersion);
            instrumentIdStructc["SerialNumber"] = new MLChar("", DeviceConfiguration.SerialNumber);
            instrumentIdStructc["InstrumentSubType"] = new MLChar("", DeviceConfiguration.InstrumentName);
            instrumentIdStructc["InstrumentFamily"] = new MLChar("", "Taltevan");
            instrumentIdStructc["InstrumentFamilyFriendlyName"] = new MLChar("", DeviceConfiguration.InstrumentName);

            return instrumentIdStructc;
        }
        
        /// <summary>
        /// Builds the basicSetup sub-structure. Most values come from DeviceConfiguration; the two
        /// numeric arguments come from Export's guarded IQSetup reads.
        /// </summary>
        internal static MLStructure GetBasicSetupMatlabStructure(DeviceConfiguration DeviceConfiguration, double beamCheckInt, double flowResetSamp)
        {
            var basicsStructure = new MLStructure("basicSetup", new[] { 1, 1 });
            // The file name goes through GetFileNameWithoutExtension, so any text after a final
            // '.' or before a path separator is removed. The other texts are exported whole.
            basicsStructure["fileName"] = new MLChar("", Path.GetFileNameWithoutExtension(DeviceConfiguration.FileName));
            basicsStructure["siteName"] = new MLChar("", DeviceConfiguration.SiteName);
            basicsStructure["userComments"] = new MLChar("", DeviceConfiguration.Comments);
            basicsStructure["operatorName"] = new MLChar("", DeviceConfiguration.OperatorName);
            basicsStructure["flowSampleDuration"] = new MLDouble("", new double[] { DeviceConfiguration.SampleDuration }, 1);
            basicsStructure["flowSampleInterval"] = new MLDouble("", new double[] { DeviceConfiguration.SampleInterval }, 1);
            basicsStructure["userSalinity"] = new MLDouble("", new double[] { DeviceConfiguration.WaterSalinity }, 1);
            // Enum settings are exported as their integer codes through the int cast.
            basicsStructure["outputFormat"] = new MLDouble("", new double[] { (int)DeviceConfiguration.RealTimeOutputType }, 1);
            // outputMode, maxTimeDriftCounterLimit and spare are fixed at 0.
            basicsStructure["outputMode"] = new MLDouble("", new double[] { 0 }, 1);
            basicsStructure["outputCoordSys"] = new MLDouble("", new double[] { (int)DeviceConfiguration.OutputCoordinateSystem }, 1);
            basicsStructure["alignFlowSampleToHour"] = new MLDouble("", new double[] { (int)DeviceConfiguration.AlignSampleToHour }, 1);
            basicsStructure["standardSettingsChanged"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.StandardSettingsChanged) }, 1);
            basicsStructure["realTimeSettingsChanged"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.RealTimeOutputSettingsChanged) }, 1);
            basicsStructure["maxTimeDriftCounterLimit"] = new MLDouble("", new double[] { 0 }, 1);
            basicsStructure["spare"] = new MLDouble("", new double[] { 0 }, 1);
            // The deploy start is split into a culture-dependent short date and a time of day in
            // TimeSpan's default format.
            basicsStructure["startSampleDate"] = new MLChar("", DeviceConfiguration.DeployStartingDateTime.ToShortDateString());
            basicsStructure["startSampleTime"] = new MLChar("", DeviceConfiguration.DeployStartingDateTime.TimeOfDay.ToString());
            basicsStructure["batteryVoltage"] = new MLDouble("", new double[] { DeviceConfiguration.BatteryVoltage }, 1);
            basicsStructure["batteryCapacity"] = new MLDouble("", new double[] { DeviceConfiguration.BatteryCapacity }, 1);
            // Maximum file size is exported as the configured number, under a key that names
            // megabytes.
            basicsStructure["maxFileSizeMB"] = new MLDouble("", new double[] { DeviceConfiguration.MaxFileSize }, 1);
            basicsStructure["beamCheckInterval"] = new MLDouble("", new double[] { beamCheckInt }, 1);
            basicsStructure["flowResetSample"] = new MLDouble("", new double[] { flowResetSamp }, 1);
            basicsStructure["headingOffsetDeg"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.HeadingOffsetDegrees }, 1);

            return basicsStructure;
        }

        /// <summary>
        /// Builds advancedSetup by mixing DeviceConfiguration properties with fields read straight
        /// from IQSetup by path. None of these reads is guarded, so a missing field throws into
        /// Export's catch.
        /// </summary>
        internal static MLStructure GetAdvancedSetupMatlabStructure(DeviceConfiguration DeviceConfiguration, YtsFixedValue iqSetup)
        {
            var advSetupStruct = new MLStructure("advancedSetup", new[] { 1, 1 });
            advSetupStruct["recorderEnabled"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.IsRecorderEnabled) }, 1);
            advSetupStruct["recordAdpFile"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.RecordAdpFile) }, 1);
            advSetupStruct["recordSubSampleProfiles"] = new MLDouble("", new double[] { DeviceConfiguration.RecordSubsampleProfiles }, 1);
            advSetupStruct["useMeasuredTemperature"] = new MLDouble("", new double[] { (int)DeviceConfiguration.WaterTemperatureMode }, 1);
            advSetupStruct["userTemperature"] = new MLDouble("", new double[] { DeviceConfiguration.WaterTemperature }, 1);
            advSetupStruct["fixedSoundSpeed"] = new MLDouble("", new double[] { DeviceConfiguration.WaterSoundSpeed }, 1);
            // The sub-sample duration is exported as the interval minus 2.
            advSetupStruct["flowSubSampleDuration"] = new MLDouble("", new double[] { DeviceConfiguration.SubSampleInterval - 2 }, 1);
            advSetupStruct["flowSubSampleInterval"] = new MLDouble("", new double[] { DeviceConfiguration.SubSampleInterval }, 1);
            // ADP duration and interval are fixed at 1000.0 and pingInterval at 0, not read from
            // the file.
            advSetupStruct["adpSampleDuration"] = new MLDouble("", new double[] { 1000.0 }, 1);
            advSetupStruct["adpSampleInterval"] = new MLDouble("", new double[] { 1000.0 }, 1);
            advSetupStruct["pingInterval"] = new MLDouble("", new double[1], 1);
            // Single-byte flags are unboxed as byte and then widened to double.
            var enableAdvancedTiming = (byte)iqSetup.Get("advancedSetup.enableAdvancedTiming", "", (byte)eYdfFieldType.cUCHAR4);
            advSetupStruct["enableAdvancedTiming"] = new MLDouble("", new double[] { enableAdvancedTiming }, 1);
            advSetupStruct["minimumVbPercentGood"] = new MLDouble("", new double[] { DeviceConfiguration.VerticalBeamPercentGood }, 1);
            var pcOnDepth0 = (int)iqSetup.Get("advancedSetup.PcOnDepth[0]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOnDepth1 = (int)iqSetup.Get("advancedSetup.PcOnDepth[1]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOnDepth2 = (int)iqSetup.Get("advancedSetup.PcOnDepth[2]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOnDepth3 = (int)iqSetup.Get("advancedSetup.PcOnDepth[3]", "", (byte)eYdfFieldType.cUCHAR7);
            // Each on/off-depth array holds four elements, one per index 0 to 3, read as unsigned
            // chars.
            advSetupStruct["PcOnDepth"] = new MLDouble("", new double[] { pcOnDepth0, pcOnDepth1, pcOnDepth2, pcOnDepth3 }, 4);
            var pcOffDepth0 = (int)iqSetup.Get("advancedSetup.PcOffDepth[0]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOffDepth1 = (int)iqSetup.Get("advancedSetup.PcOffDepth[1]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOffDepth2 = (int)iqSetup.Get("advancedSetup.PcOffDepth[2]", "", (byte)eYdfFieldType.cUCHAR7);
            var pcOffDepth3 = (int)iqSetup.Get("advancedSetup.PcOffDepth[3]", "", (byte)eYdfFieldType.cUCHAR7);
            advSetupStruct["PcOffDepth"] = new MLDouble("", new double[] { pcOffDepth0, pcOffDepth1, pcOffDepth2, pcOffDepth3 }, 4);
            var bbOnDepth0 = (int)iqSetup.Get("advancedSetup.BbOnDepth[0]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOnDepth1 = (int)iqSetup.Get("advancedSetup.BbOnDepth[1]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOnDepth2 = (int)iqSetup.Get("advancedSetup.BbOnDepth[2]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOnDepth3 = (int)iqSetup.Get("advancedSetup.BbOnDepth[3]", "", (byte)eYdfFieldType.cUCHAR7);
            advSetupStruct["BbOnDepth"] = new MLDouble("", new double[] { bbOnDepth0, bbOnDepth1, bbOnDepth2, bbOnDepth3 }, 4);
            var bbOffDepth0 = (int)iqSetup.Get("advancedSetup.BbOffDepth[0]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOffDepth1 = (int)iqSetup.Get("advancedSetup.BbOffDepth[1]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOffDepth2 = (int)iqSetup.Get("advancedSetup.BbOffDepth[2]", "", (byte)eYdfFieldType.cUCHAR7);
            var bbOffDepth3 = (int)iqSetup.Get("advancedSetup.BbOffDepth[3]", "", (byte)eYdfFieldType.cUCHAR7);
            advSetupStruct["BbOffDepth"] = new MLDouble("", new double[] { bbOffDepth0, bbOffDepth1, bbOffDepth2, bbOffDepth3 }, 4);
            var enableDummyOutputData = (byte)iqSetup.Get("advancedSetup.enableDummyOutputData", "", (byte)eYdfFieldType.cUCHAR4);
            advSetupStruct["enableDummyOutputData"] = new MLDouble("", new double[] { enableDummyOutputData }, 1);
            advSetupStruct["maxHoursNoPressureAdjust"] = new MLDouble("", new double[] { DeviceConfiguration.MaxHoursNoPressureAdjust }, 1);
            // The warning voltage is read as a double field with an empty unit string.
            var batteryWarningVoltage = (double)iqSetup.Get("advancedSetup.batteryWarningVoltage", "", (byte)eYdfFieldType.cDOUBLE12);
            advSetupStruct["batteryWarningVoltage"] = new MLDouble("", new double[] { batteryWarningVoltage }, 1);
            var recorderLifeWarning = (byte)iqSetup.Get("advancedSetup.recorderLifeWarning", "", (byte)eYdfFieldType.cUCHAR4);
            advSetupStruct["recorderLifeWarning"] = new MLDouble("", new double[] { recorderLifeWarning }, 1);
            advSetupStruct["snrDifferenceWarning"] = new MLDouble("", new double[] { DeviceConfiguration.MaximumBeamSnrDifferenceWarning }, 1);
            advSetupStruct["maxTiltWarning"] = new MLDouble("", new double[] { DeviceConfiguration.MaximumSystemTiltWarning }, 1);
            advSetupStruct["minTemperatureWarning"] = new MLDouble("", new double[] { DeviceConfiguration.MinimumTemperatureWarning }, 1);
            advSetupStruct["maxTemperatureWarning"] = new MLDouble("", new double[] { DeviceConfiguration.MaximumTemperatureWarning }, 1);
            advSetupStruct["maxTiltChangeDeg01"] = new MLDouble("", new double[] { DeviceConfiguration.MaximumSystemTiltChangeWarning }, 1);
            // Side-looking cell and blanking settings and maxRange come from the channel shape
            // configuration, not from IQSetup.
            advSetupStruct["SLcellCount"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells }, 1);
            advSetupStruct["SLblankingDistance"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance }, 1);
            advSetupStruct["SLcellSize"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize }, 1);
            advSetupStruct["SLminCellSize"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinCellSize }, 1);
            advSetupStruct["SLmaxCellSize"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingMaxCellSize }, 1);
            advSetupStruct["SLminBlankingDistance"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance }, 1);
            advSetupStruct["maxRange"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.MaxRange }, 1);

            return advSetupStruct;
        }

        /// <summary>
        /// Builds indexingModeInfo, with the indexing values placed next to the Original... values
        /// from the configuration.
        /// </summary>
        internal static MLStructure GetIndexingModeInfoMatlabStructure(DeviceConfiguration DeviceConfiguration)
        {
            var indexingModeStructure = new MLStructure("indexingModeInfo", new[] { 1, 1 });
            // The start time is exported as text with its default ToString, not as a number.
            indexingModeStructure["indexStartTime"] = new MLChar("", DeviceConfiguration.IndexStartTime.ToString());
            indexingModeStructure["preIndexingDuration"] = new MLDouble("", new double[] { DeviceConfiguration.OriginalSampleDuration }, 1);
            indexingModeStructure["preIndexingInterval"] = new MLDouble("", new double[] { DeviceConfiguration.OriginalSampleInterval }, 1);
            indexingModeStructure["indexingDuration"] = new MLDouble("", new double[] { DeviceConfiguration.IndexDuration }, 1);
            indexingModeStructure["indexingInterval"] = new MLDouble("", new double[] { DeviceConfiguration.IndexInterval }, 1);
            indexingModeStructure["indexingTimeSpanMinutes"] = new MLDouble("", new double[] { DeviceConfiguration.IndexTimeSpan }, 1);
            indexingModeStructure["isIndexing"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.IsIndexing) }, 1);
            indexingModeStructure["preIndexingOutputFormat"] = new MLDouble("", new double[] { (int)DeviceConfiguration.OriginalRealTimeOutputType }, 1);
            indexingModeStructure["preIndexingAlignSample"] = new MLDouble("", new double[] { (int)DeviceConfiguration.OriginalAlignSampleToHour }, 1);

            return indexingModeStructure;
        }

        /// <summary>
        /// Builds flowSetup, including fixed-size channel survey and area-equation tables, so every
        /// export has the same array shapes whatever the configuration holds.
        /// </summary>
        internal static MLStructure GetFlowSetupMatlabStructure(DeviceConfiguration DeviceConfiguration, YtsFixedValue iqSetup)
        {
            var flowSetupStruct = new MLStructure("flowSetup", new[] { 1, 1 });
            flowSetupStruct["channelType"] = new MLDouble("", new double[] { (int)DeviceConfiguration.ChannelType }, 1);
            flowSetupStruct["equationType"] = new MLDouble("", new double[] { (int)DeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationType }, 1);
            flowSetupStruct["surveyOrigin"] = new MLDouble("", new double[] { (int)DeviceConfiguration.ChannelShapeConfiguration.SurveyOrigin }, 1);
            // Counts every custom shape point, while at most 200 are written into channel_Y and
            // channel_Z below.
            flowSetupStruct["surveyPointCount"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length }, 1);
            flowSetupStruct["instrument_Y"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y }, 1);
            flowSetupStruct["instrument_Z"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z }, 1);
            // The channel survey is always padded to 200 points. Unused points are filled with
            // 200000000 so the array size stays fixed.
            var channelY = new double[200][];
            var channelZ = new double[200][];
            var channelZ2 = new double[200][];
            // Example: a 3-point survey fills rows 0 to 2 and pads rows 3 to 199.
            for (int i = 0; i < 200; i++)
            {
                channelY[i] = new double[1];
                channelZ[i] = new double[1];
                channelZ2[i] = new double[1];
                if (DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape.Length > i)
                {
                     channelY[i][0] = DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape[i].Y;
                     channelZ[i][0] = DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape[i].Z;
                     channelZ2[i][0] = DeviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape[i].Z2;
                }
                else
                {
                     channelY[i][0] = 200000000;
                     channelZ[i][0] = 200000000;
                     channelZ2[i][0] = 200000000;
                }
            }

            // channelZ2 is filled but not added to the structure.
            flowSetupStruct["channel_Y"] = new MLDouble("", channelY);
            // Both survey columns are 200 by 1, one value per row.
            flowSetupStruct["channel_Z"] = new MLDouble("", channelZ);
            flowSetupStruct["bottomWidth"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth }, 1);
            flowSetupStruct["topWidth"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth }, 1);
            flowSetupStruct["channelDepth"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelDepth }, 1);
            flowSetupStruct["pipeDiameter"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelPipeDiameter }, 1);
            flowSetupStruct["pipeHeight"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelPipeHeight }, 1);
            flowSetupStruct["pipeWidth"] = new MLDouble("", new double[] { DeviceConfiguration.ChannelShapeConfiguration.ChannelPipeWidth }, 1);
            // areaEquation is a nested 1x1 struct holding six columns of eight rows.
            var areaStruct = new MLStructure("areaEquation", new[] { 1, 1 });

            // Always exports 8 area equations. Unused slots get equation type 0xff and zero stage
            // limits and coefficients.
            var areaType = new double[8][];
            var minStage = new double[8][];
            var maxStage = new double[8][];
            var aCoeff = new double[8][];
            var bCoeff = new double[8][];
            var cCoeff = new double[8][];
            // Example: two configured equations fill slots 0 and 1; slots 2 to 7 get type 0xff and
            // zeros.
            for (int i = 0; i < 8; i++)
            {
                areaType[i] = new double[1];
                minStage[i] = new double[1];
                maxStage[i] = new double[1];
                aCoeff[i] = new double[1];
                bCoeff[i] = new double[1];
                cCoeff[i] = new double[1];

                if (DeviceConfiguration.ChannelShapeConfiguration.AreaEquations.Length > i)
                {
                    areaType[i][0] = Convert.ToDouble(DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].EquationType);
                    minStage[i][0] = DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].MinStage;
                    maxStage[i][0] = DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].MaxStage;
                    aCoeff[i][0] = DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].ConstantA;
                    bCoeff[i][0] = DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].ConstantB;
                    cCoeff[i][0] = DeviceConfiguration.ChannelShapeConfiguration.AreaEquations[i].ConstantC;
                }
                else
                {
                    areaType[i][0] = 0xff;
                    minStage[i][0] = 0;
                    maxStage[i][0] = 0;
                    aCoeff[i][0] = 0;
                    bCoeff[i][0] = 0;
                    cCoeff[i][0] = 0;
                }
            }

            areaStruct["equationType"] = new MLDouble("", areaType);
            areaStruct["minStage"] = new MLDouble("", minStage);
            areaStruct["maxStage"] = new MLDouble("", maxStage);
            areaStruct["constantA"] = new MLDouble("", aCoeff);
            areaStruct["constantB"] = new MLDouble("", bCoeff);
            areaStruct["constantC"] = new MLDouble("", cCoeff);

            flowSetupStruct["areaEquation"] = areaStruct;
            flowSetupStruct["velocityOffset"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationOffset }, 1);
            flowSetupStruct["velocityCoeff"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationCoefficient }, 1);
            flowSetupStruct["stageCoeff"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationStageCoefficient }, 1);
            // velocityStartRange, velocityEndRange, velocityFirstCell, velocityLastCell and
            // boundaryRangeCalculation are all written as 0.
            flowSetupStruct["velocityStartRange"] = new MLDouble("", new double[1], 1);
            flowSetupStruct["velocityEndRange"] = new MLDouble("", new double[1], 1);
            // velocityType holds the same value already exported as equationType.
            flowSetupStruct["velocityType"] = new MLDouble("", new double[] { (int)DeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationType }, 1);
            flowSetupStruct["velocitySource"] = new MLDouble("", new double[] { (int)DeviceConfiguration.FlowSettingsConfiguration.IndexVelocityType }, 1);
            flowSetupStruct["velocityFirstCell"] = new MLDouble("", new double[1], 1);
            flowSetupStruct["velocityLastCell"] = new MLDouble("", new double[1], 1);
            flowSetupStruct["initializeVolume"] = new MLDouble("", new double[] { (int)DeviceConfiguration.FlowSettingsConfiguration.FlowInitializeVolume }, 1);
            flowSetupStruct["useFlowThreshold"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseFlowThreshold) }, 1);
            flowSetupStruct["useVelocityThreshold"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseVelocityThreshold) }, 1);
            flowSetupStruct["boundaryRangeCalculation"] = new MLDouble("", new double[1], 1);
            flowSetupStruct["initialVolumeValue"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.InitialVolumeValue }, 1);
            flowSetupStruct["flowThreshold"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.FlowThreshold }, 1);
            flowSetupStruct["velocityThreshold"] = new MLDouble("", new double[] { DeviceConfiguration.FlowSettingsConfiguration.VelocityThreshold }, 1);

            // Older setups may lack this field; it then defaults to 1.
            try
            {
                var validFlowSetup = (byte)iqSetup.Get("flowSetup.validFlowSetup", "", (byte)eYdfFieldType.cUCHAR4);
                flowSetupStruct["validFlowSetup"] = new MLDouble("", new double[] { validFlowSetup }, 1);
            }
            catch (Exception)
            {
                // The fallback value 1 is written only when the read or the byte cast throws.
                flowSetupStruct["validFlowSetup"] = new MLDouble("", new double[] { 1 }, 1);
            }

            flowSetupStruct["channelShapeChanged"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.ChannelShapeChanged) }, 1);
            flowSetupStruct["flowSettingsChanged"] = new MLDouble("", new double[] { Convert.ToDouble(DeviceConfiguration.FlowSettingsChanged) }, 1);
            // If any of the three power-fit fields cannot be read, all three are written as 0.
            try
            {
                var cellPoints = (byte)iqSetup.Get("flowSetup.minCellsPowerFit", "", (byte)eYdfFieldType.cUCHAR4);
                var depthPoints = (double)iqSetup.Get("flowSetup.minDepthPowerFit", "", (byte)eYdfFieldType.cDOUBLE12);
                var velPoints = (double)iqSetup.Get("flowSetup.minVelPowerFit", "", (byte)eYdfFieldType.cDOUBLE12);
                // All three assignments follow the three reads, so no key has been set yet when a
                // read fails.
                flowSetupStruct["minCellsPowerFit"] = new MLDouble("", new double[] { cellPoints }, 1);
                flowSetupStruct["minDepthPowerFit"] = new MLDouble("", new double[] { depthPoints }, 1);
                flowSetupStruct["minVelPowerFit"] = new MLDouble("", new double[] { velPoints }, 1);
            }
            catch (Exception )
            {
                flowSetupStruct["minCellsPowerFit"] = new MLDouble("", new double[1], 1);
                flowSetupStruct["minDepthPowerFit"] = new MLDouble("", new double[1], 1);
                flowSetupStruct["minVelPowerFit"] = new MLDouble("", new double[1], 1);
            }

            flowSetupStruct["useStageThreshold"] = new MLDouble("", new double[1] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseStageThreshold) }, 1);
            flowSetupStruct["iqOrientation"] = new MLDouble("", new double[1] { (int)DeviceConfiguration.ChannelShapeConfiguration.IqOrientation }, 1);
            flowSetupStruct["useSmartPulse"] = new MLDouble("", new double[1] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseSmartPulse) }, 1);
            flowSetupStruct["stageThreshold"] = new MLDouble("", new double[1] { DeviceConfiguration.FlowSettingsConfiguration.StageThreshold }, 1);
            // Unlike the guarded reads above, a missing maxChannelZ throws out of this method and
            // fails the export.
            var maxZ = (double)iqSetup.Get("flowSetup.maxChannelZ", "", (byte)eYdfFieldType.cDOUBLE12);
            // Exported under the same key name as the IQSetup field it comes from.
            flowSetupStruct["maxChannelZ"] = new MLDouble("", new double[1] { maxZ }, 1);
            flowSetupStruct["sideLookingCellBegin"] = new MLDouble("", new double[1] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin }, 1);
            flowSetupStruct["sideLookingCellEnd"] = new MLDouble("", new double[1] { DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd }, 1);
            // Reverse flow is taken from the configuration here, while Export reads the raw
            // IQSetup byte for the matrix sign.
            flowSetupStruct["useReverseFlow"] = new MLDouble("", new double[1] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseReverseFlow) }, 1);
            flowSetupStruct["useVelocityFilter"] = new MLDouble("", new double[1] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseVelocityFilter) }, 1);
            flowSetupStruct["useSnrFilter"] = new MLDouble("", new double[1] { Convert.ToDouble(DeviceConfiguration.FlowSettingsConfiguration.UseSnrFilter) }, 1);
            // A missing useFlowResetSample is exported as 0.
            try
            {
                var useFlowResetSample = (byte)iqSetup.Get("flowSetup.useFlowResetSample", "", (byte)eYdfFieldType.cUCHAR4);
                flowSetupStruct["useFlowResetSample"] = new MLDouble("", new double[1] { useFlowResetSample }, 1);
            }
            catch (Exception)
            {
                // new double[1] gives the 0 default.
                flowSetupStruct["useFlowResetSample"] = new MLDouble("", new double[1], 1);
            }

            return flowSetupStruct;
        }

        /// <summary>
        /// These are the instrument's configured real-time output units, which can differ from the
        /// fixed export units in Data_Units.
        /// </summary>
        internal static MLStructure GetRealTimeOutputUnitsMatlabStructure(DeviceConfiguration DeviceConfiguration)
        {
            // Each unit is exported as its conversion string, the same text form that Data_Units
            // uses.
            var unitsStruct = new MLStructure("unitsSetup", new[] { 1, 1 });
            unitsStruct["depthUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.DepthUnits.ConversionString);
            unitsStruct["velocityUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.VelocityUnits.ConversionString);
            unitsStruct["flowUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.FlowUnits.ConversionString);
            unitsStruct["volumeUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.VolumeUnits.ConversionString);
            unitsStruct["areaUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.AreaUnits.ConversionString);
            unitsStruct["temperatureUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.TemperatureUnits.ConversionString);
            unitsStruct["soundSpeedUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.SoundSpeedUnits.ConversionString);
            unitsStruct["pressureUnits"] = new MLChar("", DeviceConfiguration.UnitsConfiguration.PressureUnits.ConversionString);

            return unitsStruct;
        }

        /// <summary>
        /// Builds modbusSetup from the address and the integer codes of baud rate, parity and float
        /// format.
        /// </summary>
        internal static MLStructure GetModbusSetupMatlabStructure(DeviceConfiguration DeviceConfiguration)
        {
            var modbusStruct = new MLStructure("modbusSetup", new[] { 1, 1 });
            modbusStruct["address"] = new MLDouble("", new double[] { DeviceConfiguration.ModbusAddress }, 1);
            // The baud rate is exported as its enum's integer code.
            modbusStruct["baudRate"] = new MLDouble("", new double[] { (int)DeviceConfiguration.ModbusBaudRate }, 1);
            modbusStruct["parity"] = new MLDouble("", new double[] { (int)DeviceConfiguration.ModbusParity }, 1);
            modbusStruct["inverseFloat"] = new MLDouble("", new double[] { (int)DeviceConfiguration.ModbusFloatFormat }, 1);

            return modbusStruct;
        }

        /// <summary>
        /// Builds sdi12Setup, which holds only the address, exported as text.
        /// </summary>
        internal static MLStructure GetSdi12SetupMatlabStructure(DeviceConfiguration DeviceConfiguration)
        {
            var sdi12Struct = new MLStructure("sdi12Setup", new[] { 1, 1 });
            sdi12Struct["address"] = new MLChar("", DeviceConfiguration.Sdi12Address);

            return sdi12Struct;
        }

        /// <summary>
        /// Maps each exported variable name to the unit string of its data; an empty string marks a
        /// unitless value. The keys must match the MLDouble names used in Export.
        /// </summary>
        internal static MLStructure GetUnitsSetupMatlabStructure()
        {
            // Empty strings are still written as MLChar values, so unitless variables appear as
            // keys too.
            var unitsStructure = new MLStructure("Data_Units", new[] { 1, 1 });
            unitsStructure["FlowData_SampleNumber"] = new MLChar("", "");
            unitsStructure["FlowData_SampleTime"] = new MLChar("", "");
            unitsStructure["FlowData_Depth"] = new MLChar("", DepthUnits.ConversionString);
            unitsStructure["FlowData_Stage"] = new MLChar("", DepthUnits.ConversionString);
            unitsStructure["FlowData_Area"] = new MLChar("", AreaUnits.ConversionString);
            unitsStructure["FlowData_Flow"] = new MLChar("", FlowUnits.ConversionString);
            unitsStructure["FlowData_Vel_Mean"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["FlowData_Volume_Total"] = new MLChar("", VolumeUnits.ConversionString);
            unitsStructure["FlowData_Volume_Positive"] = new MLChar("", VolumeUnits.ConversionString);
            unitsStructure["FlowData_Volume_Negative"] = new MLChar("", VolumeUnits.ConversionString);
            unitsStructure["FlowData_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["FlowData_VelXYZ"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["FlowData_VelOBS"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["FlowData_VelStd"] = new MLChar("", VelocityUnits.ConversionString);
            // SNR, battery, pitch and roll use literal unit strings instead of unit constants.
            unitsStructure["FlowData_SNR"] = new MLChar("", "dB");
            unitsStructure["FlowData_NoiseLevel"] = new MLChar("", "");
            unitsStructure["FlowData_Range"] = new MLChar("", DepthUnits.ConversionString);
            unitsStructure["FlowData_Temp"] = new MLChar("", TemperatureUnits.ConversionString);
            unitsStructure["FlowData_SoundSpeed"] = new MLChar("", SoundSpeedUnits.ConversionString);
            unitsStructure["FlowData_Pressure"] = new MLChar("", PressureUnits.ConversionString);
            unitsStructure["FlowData_PressOffsetAdjust"] = new MLChar("", PressureUnits.ConversionString);
            unitsStructure["FlowData_AdjustedPressure"] = new MLChar("", PressureUnits.ConversionString);
            unitsStructure["FlowData_Batt"] = new MLChar("", "V");
            unitsStructure["FlowData_Pitch"] = new MLChar("", "deg");
            unitsStructure["FlowData_Roll"] = new MLChar("", "deg");
            unitsStructure["FlowData_VbPercentGood"] = new MLChar("", "");
            unitsStructure["FlowData_HorizontalSkew"] = new MLChar("", "");
            unitsStructure["FlowData_SystemInWater"] = new MLChar("", "");
            // Instrument location is labelled in metres, as it is converted with DepthUnits in
            // Export.
            unitsStructure["FlowData_InstrumentLocation"] = new MLChar("", DepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_0_PingMethod"] = new MLChar("", "");
            unitsStructure["FlowSubData_PrfHeader_0_Blanking"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_0_PulseLength"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_0_CellSize"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_1_PingMethod"] = new MLChar("", "");
            unitsStructure["FlowSubData_PrfHeader_1_Blanking"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_1_PulseLength"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_1_CellSize"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_2_PingMethod"] = new MLChar("", "");
            unitsStructure["FlowSubData_PrfHeader_2_Blanking"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_2_PulseLength"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_2_CellSize"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_3_PingMethod"] = new MLChar("", "");
            unitsStructure["FlowSubData_PrfHeader_3_Blanking"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_3_PulseLength"] = new MLChar("", ProfileDepthUnits.ConversionString);
            unitsStructure["FlowSubData_PrfHeader_3_CellSize"] = new MLChar("", ProfileDepthUnits.ConversionString);
            // Profile amplitude is unitless, while profile velocities and velocity std carry the
            // velocity unit.
            unitsStructure["Profile_0_Amp"] = new MLChar("", "");
            unitsStructure["Profile_0_VelStd"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_0_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_1_Amp"] = new MLChar("", "");
            unitsStructure["Profile_1_VelStd"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_1_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_X_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_X1_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_X2_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            unitsStructure["Profile_Y_Vel"] = new MLChar("", VelocityUnits.ConversionString);
            // Cell locations are labelled with the millimetre profile unit, matching the header
            // values Export builds them from.
            unitsStructure["Profile_Cell_Location"] = new MLChar("", ProfileDepthUnits.ConversionString);

            return unitsStructure;
        }
        #endregion
    }
}
