/*
 * Backs a two-chart beam-check view, with one chart for per-beam SNR and one for amplitude, fed
 * either live from a connected instrument or from a recorded file. The constructor picks the mode.
 * With a connection, it sends a ping configuration and starts a DispatcherTimer whose ticks read
 * pings, accumulate them into shared ping data, optionally record them, and request the next ping.
 * With only a file path, it opens a data session and redraws through UpdateChart whenever the
 * selected sample, averaging mode or beam visibility changes. Both paths end by assigning the
 * BeamData array, whose setter asks the graphs on both plotters to refresh once the view has
 * supplied them through SetChart and SetChart2.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.UI.Utilities;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Common;
using System.IO;
using System.Collections.Generic;
using Components3;
using Taltevan.C3;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.UI.Utilities.D3;
using System.Linq;

namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// Only one of the live and file modes is active per instance. The timer is null in file mode
    /// and the data session is null in live mode, and most members branch on that.
    /// </summary>
    public sealed class BeamCheckViewModel : ControlModelBase, IDisposable
    {
        #region Data Members

        /// <summary>
        /// Format codes passed with every field read from the file's setup and info structures: the
        /// first for fields cast to double, the second for the cell count cast to int.
        /// </summary>
        private const byte FieldFormat64 = 12;
        private const byte FieldFormat32 = 7;

        /// <summary>
        /// Seconds between timer ticks, chosen from the serial baud rate in the constructor; it is
        /// also the base of the five-second no-reply timeout in DispatcherTimerTick.
        /// </summary>
        private readonly double _timeBetweenPingsInSeconds;
        /// <summary>
        /// Created only in live mode; while it is null, Start, Stop and Pause do nothing.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer;
        /// <summary>
        /// Time of the last successful read. It starts at DateTime.MinValue, so a tick without data
        /// before any ping has arrived requests a ping immediately.
        /// </summary>
        private DateTime _lastPingReceivedTime;

        /// <summary>
        /// Identifier sent with the next ping request; incremented after each request.
        /// </summary>
        private int _nextPingId;

        /// <summary>
        /// Per-beam geometry and system info. It is replaced by the client's info when a live tick
        /// reports new info, and created and read from the file's structures in file mode;
        /// UpdateChart returns while it is null.
        /// </summary>
        private MiniPingInfo _pingInfo;
        /// <summary>
        /// Accumulator shared by live ticks and UpdateChart; Reset clears it, and Accumulate or
        /// AverageData fill its per-beam amplitudes and stats (noiseLevel, ampMin, ampMax).
        /// </summary>
        private readonly MiniPingData _pingData = new MiniPingData();
        private MiniPingWriter _miniPingWriter;

        /// <summary>
        /// Visibility flag per beam index 0 to 4, backing the five visibility properties; all beams
        /// start visible.
        /// </summary>
        private readonly bool[] _isBeamDisplayed = new[] {true, true, true, true, true};
        private Averaging _averaging;
        private BeamCheckXAxis _beamCheckXAxis;
        /// <summary>
        /// Latest per-beam plot input in five slots, where a null slot means that beam is hidden or
        /// was not filled.
        /// </summary>
        private BeamData[] _beamData;
        /// <summary>
        /// Open recorded-file session in file mode; stays null in live mode, which makes
        /// UpdateChart return at once.
        /// </summary>
        private YdfDataSession _dataSession;
        /// <summary>
        /// Table holding the samples to plot: table 2 when the file has more than two tables,
        /// otherwise table 0.
        /// </summary>
        private YdfTable _beamCheckTable;
        private string _xAxisDisplayName;
        private string _yAxisDisplayName;

        private string _xAxisDisplayName2;
        private string _yAxisDisplayName2;
        private string _iqSerialNumber;
        private string _startTime;
        private string _averagedPings;
        private string _recordedPings;
        private string _currentPing;
        private bool _isBeamCheckRunning;
        private bool _isStartButtonVisible;
        private bool _isSelectRangeButtonVisible;
        private bool _isSliderControlVisible;
        private bool _isOpenBeamCheckFileButtonVisible;
        private bool _isSideLooking;
        private bool _isDiagnosticData;
        /// <summary>
        /// True until the first live tick with at least one accumulated ping rebuilds the graph
        /// layers; then cleared so that rebuild happens once.
        /// </summary>
        private bool _updateRealTimeBeamCheckChart;
        private int _currentSample;
        private int _minSample;
        private int _maxSample;
        private int _noiseVb;
        private int _noiseBeam1;
        private int _noiseBeam2;
        private int _maxAmp;
        private int _maxSnr;
        private int _minSnr;
        private int _chart1row;
        private int _chart1col;
        private int _chart1rowSpan;
        private int _chart1colSpan;
        private int _chart2row;
        private int _chart2col;
        private int _chart2rowSpan;
        private int _chart2colSpan;
        private double _cellBegin;
        private double _cellEnd;
        private double _cellSize;
        private int _cellCount;
        private double _blankingDistance;

        /// <summary>
        /// Range axis maximum in display units, set together with MaxRangeSnr and MaxRangeAmp in
        /// the constructor.
        /// </summary>
        private double _defaultMaxRange;
        /// <summary>
        /// Per-beam slope in SNR = (amplitude - noise) * scale + offset. For instrument versions
        /// 2208 and up, it is replaced from device or file info when the stored scale's magnitude
        /// exceeds 0.0001; otherwise it stays at 0.14.
        /// </summary>
        private readonly double[] SNR_SCALE_SL3G = new[] { .14, .14, .14, .14, .14 };
        /// <summary>
        /// Per-beam SNR offset, zero unless replaced together with the scale above.
        /// </summary>
        private readonly double[] SNR_OFFSET_SL3G = new double[5];
        /// <summary>
        /// Amplitude conversion (raw + ampOffset) / ampScale. It stays the identity for versions
        /// 2208 and up, and becomes 1.1982 and 62.25 below that, so a raw 100 turns into about
        /// 135.4.
        /// </summary>
        private double ampScale = 1;
        private double ampOffset;
        private DateTime _sampleTime;
        /// <summary>
        /// Row count of the file's sample table; stays 0 in live mode, so the slider maximum is 0
        /// there.
        /// </summary>
        public uint SampleCount;
        /// <summary>
        /// 1-based inclusive range of samples averaged in file mode when averaging is enabled; the
        /// constructor sets it to the whole file.
        /// </summary>
        public uint FirstAverageSample;
        public uint LastAverageSample;
        private bool _disposed;

        #endregion

        #region Construction

        /// <summary>
        /// Sets the SNR-style chart defaults first, then configures the live or file branch. It
        /// throws InvalidOperationException when the context has neither a connection nor a file
        /// path. It throws IOException when the file cannot be opened, and
        /// InvalidOperationException when the file has no samples.
        /// </summary>
        public BeamCheckViewModel(IResolver resolver)
            : base(resolver)
        {
            AppContext = Resolver.Resolve<AppContextModel>();
            // Default axes put SNR or amplitude on X and range on Y; each branch below may swap
            // them.
            YAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
            XAxisDisplayName = Lang.Parameter_Snrdb;
            YAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
            XAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;
            // Setting BeamCheckXAxis calls RecreateLayers, which returns at once here because no
            // plotter has been assigned yet.
            BeamCheckXAxis = BeamCheckXAxis.SNR;
            IsSideLooking = false;
            Chart1Row = 1;
            Chart1RowSpan = 2;
            Chart1Col = 0;
            Chart1ColSpan = 1;
            Chart2Row = 1;
            Chart2RowSpan = 2;
            Chart2Col = 1;
            Chart2ColSpan = 1;
            _noiseVb = 0;
            _noiseBeam1 = 0;
            _noiseBeam2 = 0;
            _maxAmp = 1000;
            _maxSnr = 100;
            MinRangeSnr = 0;
            MinSnr = 0;
            MinRangeAmp = 0;
            UseAutoScaleYSnr = true;
            UseAutoScaleZSnr = true;
            UseAutoScaleYAmp = true;
            UseAutoScaleZAmp = true;

            _updateRealTimeBeamCheckChart = true;
            IsOpenBeamCheckFileButtonVisible = false;

            // Live mode; a connection takes precedence when a file path is also present.
            if(AppContext.Connection != null)
            {
                // BeamMask 0x0F + (1 << 4) equals 0x1F, setting the low five bits; only beams 0, 1
                // and 4 get explicit blank, pulse and range settings below.
                var miniPingConfig = new MiniPingConfig { BeamMask = 0x0F + (1 << 4), FlushTxBeforePing = 0, F0divider = 128, Use16bitData = 0, UseSineCosine = 0 };
                _isSideLooking = false;

                var instrument = AppContext.Connection.DeviceInfo.DeviceConfiguration.InstrumentName;
                IqSerialNumber = AppContext.Connection.DeviceInfo.DeviceConfiguration.SerialNumber.ToString();
                // Default frequency value. It is replaced only for side-looking devices, by beam
                // 0's system frequency divided by 1000. It selects the beam 4 settings and the
                // range axis maximum below.
                float freq = 3000;

                // Side-looking devices get range on the X axis and the two charts stacked in rows
                // 0 and 1, each spanning both grid columns; the cell geometry is converted to
                // display depth units.
                if (AppContext.Connection.DeviceInfo.DeviceConfiguration.IsSideLooking)
                {
                    freq = (float) (AppContext.Connection.DeviceInfo.DeviceConfiguration.BeamInfo[0].SystemFrequency/1000);

                    CellBegin =
                        PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                            AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration
                                .SideLookingCellBegin);
                    CellEnd =
                        PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                            AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration
                                .SideLookingCellEnd);
                    CellSize =
                        PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                            AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration
                                .SideLookingCellSize);
                    CellCount =
                        AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration
                            .SideLookingNumberOfCells;
                    BlankingDistance =
                        PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                            AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration
                                .SideLookingBlankingDistance);
                    // Only the side-looking branch keeps the device's channel shape; other live
                    // devices leave ChannelShapeConfiguration null.
                    ChannelShapeConfiguration =
                        AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration;
                    IsSideLooking = true;

                    XAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    YAxisDisplayName = Lang.Parameter_Snrdb;
                    XAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    YAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;
                    BeamCheckXAxis = BeamCheckXAxis.Range;

                    Chart1Row = 0;
                    Chart1RowSpan = 1;
                    Chart1Col = 0;
                    Chart1ColSpan = 2;
                    Chart2Row = 1;
                    Chart2RowSpan = 1;
                    Chart2Col = 0;
                    Chart2ColSpan = 2;
                }
                else
                {
                    YAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    XAxisDisplayName = Lang.Parameter_Snrdb;
                    YAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    XAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;
                    BeamCheckXAxis = BeamCheckXAxis.SNR;

                    Chart1Row = 0;
                    Chart1RowSpan = 2;
                    Chart1Col = 0;
                    Chart1ColSpan = 1;
                    Chart2Row = 0;
                    Chart2RowSpan = 2;
                    Chart2Col = 1;
                    Chart2ColSpan = 1;
                }

                // Beams 0 and 1 are sized from the device's minimum blank distance and cell size,
                // scaled by 100 for the InCm fields. With a minimum cell size of 0.05, the pulse
                // length is 20 and the range 720.
                var minBt = (float)AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance * 100.0f;
                var minSlc = (float)
                    AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinCellSize *
                    2.0f * 2.0f * 100;//*2: beam test is sound2, standard is sound1 // 2 for 1.0MHz data
                var minSlr = (float)
                    AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinCellSize *
                    2.0f * 72.0f * 100;

                // Beam 4 settings by frequency: 4/5/500 at 3000 and above, and 10/5/1000 below
                // 3000. Below 1500, both ifs run and the second wins, so a frequency of 1000 ends
                // at 20/20/1800.
                var noise = 500.0f;
                var bt = 4.0f;
                var plb = 5.0f;
                if (freq < 3000.0f)
                {
                    bt = 10.0f;
                    plb = 5.0f;
                    noise = 1000.0f;
                }
                if (freq < 1500.0f)
                {
                    bt = 20.0f;
                    plb = 20.0f;
                    noise = 1800.0f;
                }

                // Range axis maximum is ConvertFromBaseUnit(24.2) below 3000 and
                // ConvertFromBaseUnit(6.6) otherwise; both charts and the default share the
                // result.
                MaxRangeSnr = freq < 3000.0f ? PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(22 * 1.1) : PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6 * 1.1);
                MaxRangeAmp = MaxRangeSnr;
                _defaultMaxRange = MaxRangeSnr;

                // Beams 2 and 3 get no explicit blank, pulse or range settings here.
                var b0 = miniPingConfig.get_BeamConfig(0); b0.BlankLengthInCm = minBt; b0.PulseLengthInCm = minSlc; b0.RangeInCm = minSlr; b0.ReceiverAttenuation = false;
                var b1 = miniPingConfig.get_BeamConfig(1); b1.BlankLengthInCm = minBt; b1.PulseLengthInCm = minSlc; b1.RangeInCm = minSlr; b1.ReceiverAttenuation = false;
                var b4 = miniPingConfig.get_BeamConfig(4); b4.BlankLengthInCm = bt; b4.PulseLengthInCm = plb; b4.RangeInCm = noise; b4.ReceiverAttenuation = false;

                // Versions 2208 and up carry per-beam SNR calibration. A scale with magnitude at
                // or below 0.0001 counts as absent, and that beam keeps the default 0.14 and 0.
                // Earlier versions instead get the amplitude conversion constants.
                if (AppContext.Connection.DeviceInfo.DeviceConfiguration.InstrumentVersion >= 2208)
                {
                    for(int i = 0; i < 5; i++)
                    {
                        var beamInfoSnrScale = AppContext.Connection.DeviceInfo.DeviceConfiguration.BeamInfo[i].SnrScale;
                        var beamInfoSnrOffset = AppContext.Connection.DeviceInfo.DeviceConfiguration.BeamInfo[i].SnrOffset;

                        if (Math.Abs(beamInfoSnrScale) > 0.0001)
                        {
                            SNR_SCALE_SL3G[i] = beamInfoSnrScale;
                            SNR_OFFSET_SL3G[i] = beamInfoSnrOffset;
                        }
                    }
                }
                else
                {
                    ampScale = 1.1982;
                    ampOffset = 62.25;
                }

                // The prestart configuration goes out before the timer starts, so every ping
                // request from a tick follows it.
                AppContext.Connection.RealTimeSession.miniPingClient.SendPrestart(miniPingConfig);

                var s = DateTime.Now;
                var dateTimeLocal = s.ToLocalTime();
                StartTime = dateTimeLocal.ToString();
                SampleTime = dateTimeLocal;

                // DispatcherTimer raises Tick on the dispatcher thread, so the handler sets bound
                // properties directly.
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += DispatcherTimerTick;

                // Above 50000 baud ticks every 0.5 s, and above 10000 every 1 s; anything else
                // gets 2.5 s. So 115200 gives 0.5, 19200 gives 1 and 9600 gives 2.5.
                var baudRate = AppContext.Connection.ComPort.BaudRate;
                if (baudRate > 50000) { _timeBetweenPingsInSeconds = 0.5; }
                else if (baudRate > 10000) { _timeBetweenPingsInSeconds = 1; }
                else { _timeBetweenPingsInSeconds = 2.5; }

                _dispatcherTimer.Interval = TimeSpan.FromSeconds(_timeBetweenPingsInSeconds);
                _dispatcherTimer.Start();

                // The timer was just started, so running is true and the Start button hidden.
                IsBeamCheckRunning = _dispatcherTimer.IsEnabled;
                IsStartButtonVisible = !IsBeamCheckRunning;
                IsSelectRangeButtonVisible = false;
                IsSliderControlVisible = false;
                AveragedPings = Lang.BeamCheck_Averaging;
                RecordedPings = Lang.BeamCheck_RecordFile;

                CurrentSample = 1;
                MinSample = 1;
                // SampleCount is still 0 here, so MaxSample is 0 in live mode.
                MaxSample = (int)SampleCount;
                CurrentPing = string.Format(Lang.BeamCheck_PingNumber, CurrentSample);

                IsOpenBeamCheckFileButtonVisible = false;
                // _dataSession is null in live mode, so this call returns before drawing; live
                // charts are filled by DispatcherTimerTick.
                UpdateChart();
            }
            else if (AppContext.FilePath != null)
            {
                _dataSession = new YdfDataSession();

                try
                {
                    // Opens the file with a 2 MiB buffer. A false return and any exception both
                    // surface as an IOException carrying the no-samples message.
                    if (!_dataSession.OpenDirectFile(AppContext.FilePath, 2*1024*1024, null))
                    {
                        throw new IOException();
                    }
                }
                catch (Exception)
                {
                    throw new IOException(Lang.Common_NoDiagnosticSamples);
                }

                var iqSetup = _dataSession.SensorInfo.get_Structures("IQSetup");
                _pingInfo = new MiniPingInfo();
                var sensorInfo = _dataSession.SensorInfo;
                // A workspace file path derived from the data file, when the file exists, supplies
                // the channel shape; otherwise the shape is built from the file's IQSetup
                // structure.
                var workspacefilepath = GlobalUtilities.GetWorkspaceFilePath(AppContext.FilePath);
                var blankingdistance = 0.0;

                if (File.Exists(workspacefilepath))
                {
                    var mywp = new Talrarel.BusinessLogic.Devices.WorkspaceFile(workspacefilepath);
                    ChannelShapeConfiguration = mywp.ChannelShapeConfiguration;

                    CellBegin = ChannelShapeConfiguration.SideLookingCellBegin;
                    CellEnd = ChannelShapeConfiguration.SideLookingCellEnd;
                    CellSize = ChannelShapeConfiguration.SideLookingCellSize;
                    // blankingdistance takes the max cell size value, which later decides between
                    // the two range axis maxima; BlankingDistance is read separately.
                    blankingdistance = ChannelShapeConfiguration.SideLookingMaxCellSize;
                    BlankingDistance = ChannelShapeConfiguration.SideLookingBlankingDistance;
                    CellCount = ChannelShapeConfiguration.SideLookingNumberOfCells;

                    // Values are converted to display depth units only after all have been read in
                    // base units.
                    CellBegin = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellBegin);
                    CellEnd = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellEnd);
                    CellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellSize);
                    BlankingDistance = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(BlankingDistance);
                }
                else
                {
                    // The shape is built from IQSetup and the file's instrument version; the
                    // individual values below are then read from the same structure.
                    ChannelShapeConfiguration = new ChannelShapeConfiguration(iqSetup, sensorInfo.SystemInfo.InstrumentVersion);

                    // IQSetup values are read in mm and divided by 10 and then by 100, that is by
                    // 1000, so a stored 2500 becomes 2.5 before the display conversion.
                    CellBegin = (double)iqSetup.Get("flowSetup.sideLookingCellBegin", "mm",
                        FieldFormat64) / 10.0 / 100.0;
                    CellEnd = (double)iqSetup.Get("flowSetup.sideLookingCellEnd", "mm", FieldFormat64) /
                              10.0 / 100.0;
                    CellSize = (double)iqSetup.Get("advancedSetup.SLcellSize", "mm", FieldFormat64) /
                               10.0 / 100.0;
                    blankingdistance = (double)iqSetup.Get("advancedSetup.SLmaxCellSize", "mm", FieldFormat64) / 10.0 / 100.0;
                    BlankingDistance = (double)iqSetup.Get("advancedSetup.SLblankingDistance", "mm", FieldFormat64) / 10.0 / 100.0;
                    CellCount = (int)iqSetup.Get("advancedSetup.SLcellCount", "", FieldFormat32);

                    CellBegin = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellBegin);
                    CellEnd = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellEnd);
                    CellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(CellSize);
                    BlankingDistance = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(BlankingDistance);
                }

                IqSerialNumber = _dataSession.SensorInfo.SystemInfo.SerialNumber.ToString();

                StartTime = _dataSession.FileStartTime.ToString();

                // get dsp version

                if (_dataSession.SensorInfo.SystemInfo.InstrumentVersion >= 2208)
                {
                    // Per-beam calibration is read from the Info structure by keys built as
                    // beamInfo[i].snrScale and beamInfo[i].snrOffset. The index is formatted with
                    // the invariant culture so the key does not vary with locale. The 0.0001
                    // threshold works as in live mode.
                    var info = _dataSession.SensorInfo.get_Structures("Info");

                    for(int i = 0; i < 5; i++)
                    {
                        var beamInfoSnrScale = (double)info.Get("beamInfo[" + i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "].snrScale", "", FieldFormat64);
                        var beamInfoSnrOffset = (double)info.Get("beamInfo[" + i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "].snrOffset", "", FieldFormat64);

                        if (Math.Abs(beamInfoSnrScale) > 0.0001)
                        {
                            SNR_SCALE_SL3G[i] = beamInfoSnrScale;
                            SNR_OFFSET_SL3G[i] = beamInfoSnrOffset;
                        }
                    }
                }
                else
                {
                    ampScale = 1.1982;
                    ampOffset = 62.25;
                }

                // Reset first, so only the azimuth test below can mark a file as side-looking.
                IsSideLooking = false;

                // Stays 0 unless the file has at most two tables and beam 2's azimuth is readable.
                // Files with more than two tables therefore always pass the side-looking test
                // below.
                var az = 0.0;

                // With more than two tables, table 2 is plotted. Otherwise table 0 is used, and
                // ping info is loaded from the MiniPingInfo3 and MiniPingSysInfo structures.
                if (_dataSession.TableCount > 2)
                {
                    _beamCheckTable = _dataSession.get_Tables(2);
                }
                else
                {
                    _beamCheckTable = _dataSession.get_Tables(0);
                    _pingInfo.ReadFromStructure(sensorInfo.get_Structures("MiniPingInfo3"),
                        sensorInfo.get_Structures("MiniPingSysInfo"));
                    // Any failure reading beam 2's azimuth falls back to 0.
                    try
                    {
                        az = _pingInfo.SysInfo.BeamAzimuth[2];
                    }
                    catch (Exception)
                    {
                        az = 0;
                    }
                }

                // The SampleNumber column's row count bounds the slider and sets the default
                // averaging range.
                var sampleNumberColumn = _beamCheckTable.GetColumn("SampleNumber");
                SampleCount = sampleNumberColumn.Count;
                FirstAverageSample = 1;
                LastAverageSample = SampleCount;

                int maxRange = 3000;
                // A file counts as side-looking when |sin(az)| is below sin(20°), about 0.342. An
                // az of 0.3 rad (sine about 0.296) qualifies; 0.5 rad (sine about 0.479) does not.
                if (Math.Abs(Math.Sin(az)) < Math.Sin(20*(Math.PI/180)))
                {
                    IsSideLooking = true;
                }
                    if (IsSideLooking)
                    {
                        // A max cell size of 1.9 or more lowers maxRange to 1500, which selects
                        // the larger axis maximum below.
                        if(blankingdistance >= 1.9)
                        {
                            maxRange = 1500;
                        }

                    XAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    YAxisDisplayName = Lang.Parameter_Snrdb;
                    XAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    YAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;
                    BeamCheckXAxis = BeamCheckXAxis.Range;

                    Chart1Row = 0;
                    Chart1RowSpan = 1;
                    Chart1Col = 0;
                    Chart1ColSpan = 2;
                    Chart2Row = 1;
                    Chart2RowSpan = 1;
                    Chart2Col = 0;
                    Chart2ColSpan = 2;
                }
                else
                {
                    YAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    XAxisDisplayName = Lang.Parameter_Snrdb;
                    YAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
                    XAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;
                    BeamCheckXAxis = BeamCheckXAxis.SNR;

                    Chart1Row = 0;
                    Chart1RowSpan = 2;
                    Chart1Col = 0;
                    Chart1ColSpan = 1;
                    Chart2Row = 0;
                    Chart2RowSpan = 2;
                    Chart2Col = 1;
                    Chart2ColSpan = 1;
                }

                // maxRange 1500 gives ConvertFromBaseUnit(24.2); the default 3000 gives
                // ConvertFromBaseUnit(6.6).
                MaxRangeSnr = maxRange < 3000 ? 
                    PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(22 * 1.1) :
                    PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6 * 1.1);
                MaxRangeAmp = MaxRangeSnr;
                _defaultMaxRange = MaxRangeSnr;

                // File mode has no live run; enabled averaging shows the range selector, and
                // otherwise the per-sample slider is shown.
                IsStartButtonVisible = false;
                IsSelectRangeButtonVisible = Averaging == Averaging.Enabled;
                IsSliderControlVisible = Averaging == Averaging.Disabled;
                
                IsOpenBeamCheckFileButtonVisible = true;
                AveragedPings = Lang.BeamCheck_Averaging;
                RecordedPings = Lang.BeamCheck_RecordFile;

                // An empty table releases the table and session and then throws, so a constructed
                // file-mode instance always has at least one sample.
                if(SampleCount > 0)
                {
                    CurrentSample = 1;

                    DateTime tempTime;

                    // FileStartTime is read again under a catch that falls back to the current
                    // time; UpdateChart then overwrites it with the first row's own time.
                    try
                    {
                        tempTime = _dataSession.FileStartTime;
                    }
                    catch
                    {
                        tempTime = DateTime.Now;
                    }
                    SampleTime = tempTime;
                    MinSample = 1;
                    MaxSample = (int)SampleCount;
                    CurrentPing = string.Format(Lang.BeamCheck_PingNumber, CurrentSample);
                    AppContext.OpenFileOrConnectionDescription = AppContext.FilePath;
                
                    UpdateChart();
                }
                else
                {
                    _beamCheckTable.Unload();
                    _dataSession.Close();
                    throw new InvalidOperationException(Lang.Common_NoDiagnosticSamples);
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        #endregion

        #region Dyanmic Data Display Graph

        /// <summary>
        /// Resolved once in the constructor. Its Connection or FilePath decides the mode, and its
        /// Connection is used by recording, ticks and Dispose.
        /// </summary>
        public AppContextModel AppContext { get; private set; }

        /// <summary>
        /// Plotters supplied by the view through SetChart and SetChart2; while they are null, layer
        /// rebuilds and refreshes are skipped.
        /// </summary>
        public ChartPlotter Chart { get; private set; }
        public ChartPlotter Chart2 { get; private set; }

        /// <summary>
        /// Time of the shown data: the selected row's time in file mode, the tick time in live
        /// mode.
        /// </summary>
        public DateTime SampleTime
        {
            get { return _sampleTime; }
            private set
            {
                if (_sampleTime == value)
                    return;
                _sampleTime = value;
                NotifyPropertyChanged("SampleTime");
            }
        }

        /// <summary>
        /// The setter compares references, and every producer builds a new array, so each
        /// assignment schedules a graph refresh.
        /// </summary>
        public BeamData[] BeamData
        {
            get { return _beamData; }
            private set
            {
                if (Equals(_beamData, value))
                    return;
                _beamData = value;
                ScheduleRefreshChart();
            }
        }

        /// <summary>
        /// Axis limits and auto-scale flags as plain auto-properties; changing them raises no
        /// change notification and triggers no redraw.
        /// </summary>
        public double MaxRangeSnr { get; set; }
        public double MinRangeSnr { get; set; }
        public double MaxRangeAmp { get; set; }
        public double MinRangeAmp { get; set; }

        public int MinAmp { get; set; }

        public bool UseAutoScaleZSnr { get; set; }
        public bool UseAutoScaleYSnr { get; set; }
        public bool UseAutoScaleZAmp { get; set; }
        public bool UseAutoScaleYAmp { get; set; }

        /// <summary>
        /// Set from the device, the workspace file or the file's IQSetup; left null for live
        /// devices that are not side-looking.
        /// </summary>
        public ChannelShapeConfiguration ChannelShapeConfiguration { get; set; }

        /// <summary>
        /// Changing this raises no change notification.
        /// </summary>
        public double DefaultMaxRange
        {
            get { return _defaultMaxRange; }
            set
            {
                if(value == _defaultMaxRange)
                return;
                _defaultMaxRange = value;
             }
        }

        /// <summary>
        /// Cell geometry in display depth units, set only by the constructor and never announced
        /// through change notification.
        /// </summary>
        public double CellBegin
        {
            get { return _cellBegin; }
            private set
            {
                if(_cellBegin == value)
                    return;
                _cellBegin = value;
            }
        }

        public double CellSize
        {
            get { return _cellSize; }
            private set
            {
                if (_cellSize == value)
                    return;
                _cellSize = value;
            }
        }

        public int CellCount
        {
           get { return _cellCount; }
            private set
            {
                if (_cellCount == value)
                    return;
                _cellCount = value;
            }
        }

        public double BlankingDistance
        {
            get { return _blankingDistance; }
            private set
            {
                if (_blankingDistance == value)
                    return;
                _blankingDistance = value;
            }
        }

        public double CellEnd
        {
            get { return _cellEnd; }
            private set
            {
                if (_cellEnd == value)
                    return;
                _cellEnd = value;
            }
        }

        /// <summary>
        /// Axis captions; the constructor swaps X and Y between range and SNR or amplitude
        /// depending on side-looking.
        /// </summary>
        public string YAxisDisplayName
        {
            get { return _yAxisDisplayName; }
            set
            {
                if (_yAxisDisplayName == value)
                    return;
                _yAxisDisplayName = value;
                NotifyPropertyChanged("YAxisDisplayName");
            }
        }

        public string XAxisDisplayName
        {
            get { return _xAxisDisplayName; }
            set
            {
                if (_xAxisDisplayName == value)
                    return;
                _xAxisDisplayName = value;
                NotifyPropertyChanged("XAxisDisplayName");
            }
        }

        public string YAxisDisplayName2
        {
            get { return _yAxisDisplayName2; }
            set
            {
                if (_yAxisDisplayName2 == value)
                    return;
                _yAxisDisplayName2 = value;
                NotifyPropertyChanged("YAxisDisplayName2");
            }
        }

        public string XAxisDisplayName2
        {
            get { return _xAxisDisplayName2; }
            set
            {
                if (_xAxisDisplayName2 == value)
                    return;
                _xAxisDisplayName2 = value;
                NotifyPropertyChanged("XAxisDisplayName2");
            }
        }

        public string IqSerialNumber
        {
            get { return _iqSerialNumber; }
            set
            {
                if (_iqSerialNumber == value)
                    return;
                _iqSerialNumber = value;
                NotifyPropertyChanged("IqSerialNumber");
            }
        }

        /// <summary>
        /// do not translate
        /// </summary>
        public string StartTime
        {
            get { return _startTime; }
            set
            {
                if (_startTime == value)
                    return;
                _startTime = value;
                NotifyPropertyChanged("StartTime");
            }
        }

        public string AveragedPings
        {
            get { return _averagedPings; }
            set
            {
                if (_averagedPings == value)
                    return;
                _averagedPings = value;
                NotifyPropertyChanged("AveragedPings");
            }
        }

        public string RecordedPings
        {
            get { return _recordedPings; }
            set
            {
                if (_recordedPings == value)
                    return;
                _recordedPings = value;
                NotifyPropertyChanged("RecordedPings");
            }
        }

        public string CurrentPing
        {
            get { return _currentPing; }
            set
            {
                if (_currentPing == value)
                    return;
                _currentPing = value;
                NotifyPropertyChanged("CurrentPing");
            }
        }

        /// <summary>
        /// Visibility toggles redraw immediately only in file mode; in live mode the next tick
        /// builds BeamData with the new flag.
        /// </summary>
        public bool IsBeam0Displayed
        {
            get { return _isBeamDisplayed[0]; }
            set
            {
                if (_isBeamDisplayed[0] == value)
                    return;
                _isBeamDisplayed[0] = value;
                NotifyPropertyChanged("IsBeam0Displayed");
                if (AppContext.FilePath != null)
                    UpdateChart();
            }
        }

        public bool IsBeam1Displayed
        {
            get { return _isBeamDisplayed[1]; }
            set
            {
                if (_isBeamDisplayed[1] == value)
                    return;
                _isBeamDisplayed[1] = value;
                NotifyPropertyChanged("IsBeam1Displayed");
                if (AppContext.FilePath != null)
                    UpdateChart();
            }
        }

        /// <summary>
        /// Backs beam index 2, the same way the other visibility properties back their indexes.
        /// </summary>
        public bool IsBeam2Shown
        {
            get { return _isBeamDisplayed[2]; }
            set
            {
                if (_isBeamDisplayed[2] == value)
                    return;
                _isBeamDisplayed[2] = value;
                NotifyPropertyChanged("IsBeam2Shown");
                if (AppContext.FilePath != null)
                    UpdateChart();
            }
        }

        public bool IsBeam3Displayed
        {
            get { return _isBeamDisplayed[3]; }
            set
            {
                if (_isBeamDisplayed[3] == value)
                    return;
                _isBeamDisplayed[3] = value;
                NotifyPropertyChanged("IsBeam3Displayed");
                if (AppContext.FilePath != null)
                    UpdateChart();
            }
        }

        public bool IsBeam4Displayed
        {
            get { return _isBeamDisplayed[4]; }
            set
            {
                if (_isBeamDisplayed[4] == value)
                    return;
                _isBeamDisplayed[4] = value;
                NotifyPropertyChanged("IsBeam4Displayed");
                if (AppContext.FilePath != null)
                    UpdateChart();
            }
        }

        public bool IsBeamCheckRunning
        {
            get
            {
                return _isBeamCheckRunning;
            }
            set
            {
                if (_isBeamCheckRunning == value)
                    return;
                _isBeamCheckRunning = value;
                NotifyPropertyChanged("IsBeamCheckRunning");
            }
        }

        /// <summary>
        /// Set by UpdateChart: true for the diagnostic path, taken when the file has other than
        /// exactly one table.
        /// </summary>
        public bool IsDiagnosticData
        {
            get
            {
                return _isDiagnosticData;
            }
            set
            {
                if (_isDiagnosticData == value)
                    return;
                _isDiagnosticData = value;
                NotifyPropertyChanged("IsDiagnosticData");
            }
        }

        public bool IsStartButtonVisible
        {
            get
            {
                return _isStartButtonVisible;
            }
            set
            {
                if (_isStartButtonVisible == value)
                    return;
                _isStartButtonVisible = value;
                NotifyPropertyChanged("IsStartButtonVisible");
            }
        }

        public bool IsOpenBeamCheckFileButtonVisible
        {
            get { return _isOpenBeamCheckFileButtonVisible; }
            set
            {
                if (_isOpenBeamCheckFileButtonVisible == value)
                    return;
                _isOpenBeamCheckFileButtonVisible = value;
                NotifyPropertyChanged("IsOpenBeamCheckFileButtonVisible");
            }
        }

        public bool IsSelectRangeButtonVisible
        {
            get
            {
                return _isSelectRangeButtonVisible;
            }
            set
            {
                if (_isSelectRangeButtonVisible == value)
                    return;
                _isSelectRangeButtonVisible = value;
                NotifyPropertyChanged("IsSelectRangeButtonVisible");
            }
        }


        public bool IsSliderControlVisible
        {
            get
            {
                return _isSliderControlVisible;
            }
            set
            {
                if (_isSliderControlVisible == value)
                    return;
                _isSliderControlVisible = value;
                NotifyPropertyChanged("IsSliderControlVisible");
            }
        }

        /// <summary>
        /// 1-based sample index into the file tables. Each change updates the ping caption and
        /// redraws through UpdateChart, which reads row CurrentSample - 1.
        /// </summary>
        public int CurrentSample
        {
            get
            {
                return _currentSample;
            }
            set
            {
                if (_currentSample == value)
                    return;
                _currentSample = value;
                NotifyPropertyChanged("CurrentSample");
                // The caption follows every sample change, including the initial assignments in
                // the constructor.
                CurrentPing = string.Format(Lang.BeamCheck_PingNumber, CurrentSample);
                UpdateChart();
            }
        }

        public int MinSample
        {
            get
            {
                return _minSample;
            }
            set
            {
                if (_minSample == value)
                    return;
                _minSample = value;
                NotifyPropertyChanged("MinSample");
            }
        }

        public int MaxSample
        {
            get
            {
                return _maxSample;
            }
            set
            {
                if (_maxSample == value)
                    return;
                _maxSample = value;
                NotifyPropertyChanged("MaxSample");
            }
        }

        /// <summary>
        /// Switching to Disabled restores the plain averaging caption. In file mode, each change
        /// redraws the chart and swaps the visibility of the range button and the slider.
        /// UpdateChart forces Disabled for diagnostic files.
        /// </summary>
        public Averaging Averaging
        {
            get { return _averaging; }
            set
            {
                if (_averaging == value)
                    return;
                _averaging = value;
                NotifyPropertyChanged("Averaging");
                if(_averaging == Averaging.Disabled)
                    AveragedPings = Lang.BeamCheck_Averaging;
                if(AppContext.FilePath != null)
                {
                    UpdateChart();
                    IsSelectRangeButtonVisible = _averaging == Averaging.Enabled;
                    IsSliderControlVisible = _averaging == Averaging.Disabled;
                }
            }
        }

        /// <summary>
        /// Each change rebuilds the graph layers; the rebuild adds an SNR graph and an amplitude
        /// graph whatever this value is.
        /// </summary>
        public BeamCheckXAxis BeamCheckXAxis
        {
            get { return _beamCheckXAxis; }
            set
            {
                if (_beamCheckXAxis == value)
                    return;
                _beamCheckXAxis = value;
                NotifyPropertyChanged("BeamCheckXAxis");
                RecreateLayers();
            }
        }

        /// <summary>
        /// Grid placement of the first chart. Side-looking stacks the charts in rows 0 and 1 across
        /// two columns; otherwise they sit in columns 0 and 1 across two rows.
        /// </summary>
        public int Chart1Row
        {
            get
            {
                return _chart1row;
            }
            set
            {
                if (_chart1row == value)
                    return;
                _chart1row = value;
                NotifyPropertyChanged("Chart1Row");
            }
        }

        public int Chart2Row
        {
            get
            {
                return _chart2row;
            }
            set
            {
                if (_chart2row == value)
                    return;
                _chart2row = value;
                NotifyPropertyChanged("Chart2Row");
            }
        }

        public int Chart1Col
        {
            get
            {
                return _chart1col;
            }
            set
            {
                if (_chart1col == value)
                    return;
                _chart1col = value;
                NotifyPropertyChanged("Chart1Col");
            }
        }

        public int Chart2Col
        {
            get
            {
                return _chart2col;
            }
            set
            {
                if (_chart2col == value)
                    return;
                _chart2col = value;
                NotifyPropertyChanged("Chart2Col");
            }
        }

        public int Chart1RowSpan
        {
            get
            {
                return _chart1rowSpan;
            }
            set
            {
                if (_chart1rowSpan == value)
                    return;
                _chart1rowSpan = value;
                NotifyPropertyChanged("Chart1RowSpan");
            }
        }

        public int Chart2RowSpan
        {
            get
            {
                return _chart2rowSpan;
            }
            set
            {
                if (_chart2rowSpan == value)
                    return;
                _chart2rowSpan = value;
                NotifyPropertyChanged("Chart2RowSpan");
            }
        }

        public int Chart1ColSpan
        {
            get
            {
                return _chart1colSpan;
            }
            set
            {
                if (_chart1colSpan == value)
                    return;
                _chart1colSpan = value;
                NotifyPropertyChanged("Chart1ColSpan");
            }
        }

        public int Chart2ColSpan
        {
            get
            {
                return _chart2colSpan;
            }
            set
            {
                if (_chart2colSpan == value)
                    return;
                _chart2colSpan = value;
                NotifyPropertyChanged("Chart2ColSpan");
            }
        }

        /// <summary>
        /// Shown noise levels: NoiseVb comes from beam index 4, NoiseBeam1 from index 0 and
        /// NoiseBeam2 from index 1.
        /// </summary>
        public int NoiseVb
        {
            get
            {
                return _noiseVb;
            }
            set
            {
                if (_noiseVb == value)
                    return;
                _noiseVb = value;
                NotifyPropertyChanged("NoiseVb");
            }
        }

        public int NoiseBeam1
        {
            get
            {
                return _noiseBeam1;
            }
            set
            {
                if (_noiseBeam1 == value)
                    return;
                _noiseBeam1 = value;
                NotifyPropertyChanged("NoiseBeam1");
            }
        }

        public int NoiseBeam2
        {
            get
            {
                return _noiseBeam2;
            }
            set
            {
                if (_noiseBeam2 == value)
                    return;
                _noiseBeam2 = value;
                NotifyPropertyChanged("NoiseBeam2");
            }
        }

        /// <summary>
        /// Amplitude and SNR axis limits, recomputed by UpdateChart and by each live tick from the
        /// current data with headroom.
        /// </summary>
        public int MaxAmp
        {
            get
            {
                return _maxAmp;
            }
            set
            {
                if (_maxAmp == value)
                    return;
                _maxAmp = value;
                NotifyPropertyChanged("MaxAmp");
            }
        }

        public int MaxSnr
        {
            get
            {
                return _maxSnr;
            }
            set
            {
                if (_maxSnr == value)
                    return;
                _maxSnr = value;
                NotifyPropertyChanged("MaxSnr");
            }
        }

        public int MinSnr
        {
            get
            {
                return _minSnr;
            }
            set
            {
                    if (_minSnr == value)
                        return;
                    _minSnr = value;
                NotifyPropertyChanged("MinSnr");
            }
        }


        /// <summary>
        /// Starts the beam check
        /// </summary>
        public void Start()
        {
            // Resumes ticking in live mode; file mode has no timer and ignores the call.
            // Accumulated pings are kept, so an averaging run paused with Pause continues.
            if (_dispatcherTimer != null && !_dispatcherTimer.IsEnabled)
            {
                _dispatcherTimer.Start();
                IsBeamCheckRunning = true;
                IsStartButtonVisible = false;
                IsOpenBeamCheckFileButtonVisible = false;
            }
        }

        /// <summary>
        /// Stops the beam check
        /// </summary>
        public void Stop()
        {
            // Unlike Pause, Stop also clears the accumulated pings, so averaging restarts on the
            // next Start, and it shows the open-file button again.
            if (_dispatcherTimer != null && _dispatcherTimer.IsEnabled)
            {
                _dispatcherTimer.Stop();
                _pingData.Reset();
                IsBeamCheckRunning = false;
                IsStartButtonVisible = true;
                IsOpenBeamCheckFileButtonVisible = true;
            }
        }

        /// <summary>
        /// Pause the beam check
        /// </summary>
        public void Pause()
        {
            // Keeps the accumulated pings and leaves the open-file button as it is.
            if (_dispatcherTimer != null && _dispatcherTimer.IsEnabled)
            {
                _dispatcherTimer.Stop();
                IsBeamCheckRunning = false;
                IsStartButtonVisible = true;
            }
        }

        /// <summary>
        /// Start recording pings for beam check
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool StartRecording(string filePath)
        {
            // When a writer exists, it is closed and started again on the new path through the
            // same instance, without the .bng check that a first recording gets.
            if (_miniPingWriter != null)
            {
                StopRecording();
                // Needs live mode, since the file is started from the connection's ping client and
                // sensor info.
                if (!_miniPingWriter.StartFile(filePath, AppContext.Connection.RealTimeSession.miniPingClient, AppContext.Connection.RealTimeSession.sensorInfo))
                    return false;
                StartTime = DateTime.Now.ToLocalTime().ToString();
                return true;
            }

            // The first recording requires a path ending in .bng; otherwise false is returned and
            // no writer is created.
            if (!filePath.EndsWith(".bng"))
                return false;
            _miniPingWriter = new MiniPingWriter();
            if (!_miniPingWriter.StartFile(filePath, AppContext.Connection.RealTimeSession.miniPingClient, AppContext.Connection.RealTimeSession.sensorInfo))
                return false;
            StartTime = DateTime.Now.ToLocalTime().ToString();
            return true;
        }

        /// <summary>
        /// Stops recording pings for beam cehck
        /// </summary>
        /// <returns></returns>
        public bool StopRecording()
        {
            // Returns true in every case; closes the file if it is open and resets the recording
            // caption.
            if (_miniPingWriter != null)
            {
                if (_miniPingWriter.IsOpen)
                    _miniPingWriter.CloseFile();
                if (_miniPingWriter.IsOpen)
                    _miniPingWriter = null;
                RecordedPings = Lang.BeamCheck_RecordFile;
            }
            return true;
        }

        /// <summary>
        /// Passing null detaches the plotter, and assigning a second one without detaching first
        /// throws. A new plotter gets its graph layers at once.
        /// </summary>
        public void SetChart(ChartPlotter chart)
        {
            if (chart == null)
            {
                Chart = null;
                return;
            }
            if (Chart != null)
                throw new InvalidOperationException("MapControlModel.Chart already assigned.");
            Chart = chart;
            RecreateLayers();
        }

        /// <summary>
        /// Same contract as SetChart for the amplitude plotter; the refresh at the end of
        /// RecreateLayers only runs once both are set.
        /// </summary>
        public void SetChart2(ChartPlotter chart)
        {
            if (chart == null)
            {
                Chart2 = null;
                return;
            }
            if (Chart2 != null)
                throw new InvalidOperationException("MapControlModel.Chart2 already assigned.");
            Chart2 = chart;
            RecreateLayers();
        }

        /// <summary>
        /// Recomputes BeamData and the axis limits for the selected file sample or averaged range.
        /// It draws only in file mode, because it returns when there is no data session. A file
        /// with exactly one table goes through the ping accumulator; any other table count takes
        /// the diagnostic path, using signal strength and the noise table.
        /// </summary>
        public void UpdateChart()
        {
            // True on the ping-accumulator path; false switches the beam loop below to diagnostic
            // geometry and noise.
            bool calculateVb = true;

            // Cleared first so each call shows only the selected sample or range rather than
            // adding to earlier data.
            _pingData.Reset();

            if (_pingData.PingsAccumulated > 0)
                return;

                if (_dataSession == null)
                    return;

            if (_pingInfo == null)
                return;

            int beamCount = 5;

            System.Windows.Point[][] diagnosticSignalStrengthOutputPre175dsp = null;
            BeamCheckDataPerBeam[] beamCheckData = null;

            if (_dataSession.TableCount == 1)
            {
                IsDiagnosticData = false;
                // Averaging passes a zero-based start and a count, so samples 3 to 7 become start
                // 2 and count 5; otherwise only row CurrentSample - 1 is accumulated.
                if (Averaging == Averaging.Enabled)
                    _pingData.AverageData(_pingInfo, _beamCheckTable, FirstAverageSample - 1, LastAverageSample - FirstAverageSample + 1);
                else
                    _pingData.Accumulate(_pingInfo, _beamCheckTable.get_Samples((uint)(CurrentSample - 1)));

                // The shown time is the slider row's time, even when a range is averaged.
                var t = (DateTime)(((YdfColumn)_beamCheckTable.GetColumn("SampleTime"))[(uint)(CurrentSample-1)]);
                SampleTime = t;

                // The amplitude axis maximum is 110% of the largest converted ampMax over beams 0,
                // 1 and 4; beams 2 and 3 are not considered.
                MaxAmp = (int)(1.1 * Math.Max(Math.Max(ConvertAmp(_pingData.Stats[0].ampMax), ConvertAmp(_pingData.Stats[1].ampMax)), ConvertAmp(_pingData.Stats[4].ampMax)));

                // SNR = (converted amplitude - noise) * scale + offset. A converted 135.4 with
                // noise 35.4, scale 0.14 and offset 0 gives 14.
                var beam0Max = (ConvertAmp(_pingData.Stats[0].ampMax) - _pingData.Stats[0].noiseLevel) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];

                var beam1Max = (ConvertAmp(_pingData.Stats[1].ampMax) - _pingData.Stats[1].noiseLevel) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];

                var beam4Max = (ConvertAmp(_pingData.Stats[4].ampMax) - _pingData.Stats[4].noiseLevel) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];

                var beam0Min = (ConvertAmp(_pingData.Stats[0].ampMin) - _pingData.Stats[0].noiseLevel) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];

                var beam1Min = (ConvertAmp(_pingData.Stats[1].ampMin) - _pingData.Stats[1].noiseLevel) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];

                var beam4Min = (ConvertAmp(_pingData.Stats[4].ampMin) - _pingData.Stats[4].noiseLevel) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];

                // The SNR maximum is 150% of the largest beam maximum. The minimum is widened by
                // 10% when negative and pulled in by 10% otherwise, so -10 becomes -11 and 20
                // becomes 18. A maximum below 1 is replaced with 5.
                MaxSnr = (int)Math.Round(1.5 * Math.Max(Math.Max(beam0Max, beam1Max), beam4Max));
                MinSnr = (int)Math.Round(Math.Min(Math.Min(beam0Min, beam1Min), beam4Min));
                if (MinSnr < 0)
                {
                    MinSnr = (int)Math.Round(1.1 * MinSnr);
                }
                else
                {
                    MinSnr = (int)Math.Round(0.9 * MinSnr);
                }
                if (MaxSnr < 1)
                    MaxSnr = 5;
            }
            else
            {
                // Diagnostic path; averaging is forced off. If it was Enabled, the Averaging
                // setter runs UpdateChart once more before this call continues.
                calculateVb = false;
                Averaging = Averaging.Disabled;
                IsDiagnosticData = true;

                var diagnosticTable = _dataSession.get_Tables("Diagnostic");

                // Three beams for instrument version 2207 and up, two before. Indexes 0 and 1 are
                // always present, which the [1] lookups below rely on.
                beamCount = (_dataSession.SensorInfo.SystemInfo.InstrumentVersion >= 2207) ? 3 : 2;

                // One BeamCheckDataPerBeam per beam for the current row, loading only the signal
                // strength field.
                beamCheckData = Enumerable.Range(0, beamCount).Select(i =>
                    new BeamCheckDataPerBeam(diagnosticTable, CurrentSample - 1,
                        i,
                        ProfileFields.GetSingleFieldToLoad(ProfileFields.SignalStrength)) ).ToArray();

                var t = (DateTime)(((YdfColumn) diagnosticTable.GetColumn("SubSampleTime"))[(uint)(CurrentSample - 1)]);
                SampleTime = t;

                 
                // Each cell of each beam becomes a point of (signal strength, cell depth). Max and
                // Min throw on an empty sequence, so each beam needs at least one cell.
                diagnosticSignalStrengthOutputPre175dsp = beamCheckData.Select(
                                b => b.FieldValues[ProfileFields.SignalStrength.FieldIndex].Select(
                                            (v, vi) => new System.Windows.Point(v, b.GetCellDepth(vi))).ToArray()).
                                            ToArray();

                // A NaN extreme yields 0 instead of a converted amplitude.
                var maxb0 = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[0].Max(p => p.X)) ? ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[0].Max(p => p.X)) : 0;
                var maxb1 = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[1].Max(p => p.X)) ? ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[1].Max(p => p.X)) : 0;
                var minb0 = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[0].Min(p => p.X)) ? ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[0].Min(p => p.X)) : 0;
                var minb1 = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[1].Min(p => p.X)) ? ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[1].Min(p => p.X)) : 0;

                MaxAmp = (int)(1.1 * Math.Max(maxb0, maxb1));

                AppContext.OpenFileOrConnectionDescription = AppContext.FilePath;

                // A zero cell size on beam 0 or 1 is copied from the other; when both are zero,
                // both stay zero.
                if (beamCheckData[0].CellSize == 0)
                    beamCheckData[0].CellSize = beamCheckData[1].CellSize;

                if (beamCheckData[1].CellSize == 0)
                    beamCheckData[1].CellSize = beamCheckData[0].CellSize;

                                // get noise
                var t1 = _dataSession.get_Tables(0);

                // Table 0's SampleTime column and its NoiseLevel columns for beams 0, 1 and 4 are
                // read whole; the loop below picks the row matching the diagnostic sample.
                var sampletimeColumn = t1.GetColumn("SampleTime", 0);
                var sampletimeData = (Double[])sampletimeColumn.ReadSafeArray(0, sampletimeColumn.Count, "");

                var b0ColumnColumn = t1.GetColumn("NoiseLevel", 0);
                var b0Data = (Double[])b0ColumnColumn.ReadSafeArray(0, b0ColumnColumn.Count, "");

                var b1ColumnColumn = t1.GetColumn("NoiseLevel", 1);
                var b1Data = (Double[])b1ColumnColumn.ReadSafeArray(0, b1ColumnColumn.Count, "");

                var vbColumn = t1.GetColumn("NoiseLevel", 4);
                var vbData = (Double[])vbColumn.ReadSafeArray(0, vbColumn.Count, "");

                var sampleTime = beamCheckData[0].SampleTime;

                var basetime = new DateTime(2000, 1, 1, 0, 0, 0);

                // Picks the last row whose time is at or before the sample's time. Row times are
                // values divided by 1,000,000 and added as seconds to a fixed base, and NaN or
                // infinite times map to the base itself. Rows 1e6, 2e6 and 3e6 with a sample 2.5 s
                // after the base select index 1; with no match, index 0 stays.
                var noiseIndex = 0;
                var cTime = basetime;
                for(int j = 0; j < sampletimeColumn.Count; j++)
                {
                    if(GlobalUtilities.IsNaNOrInfinity(sampletimeData[j]))
                    {
                        cTime = basetime;
                    }
                    else
                    {
                        cTime = basetime.AddSeconds(sampletimeData[j]/1000000);
                    }
                    if(sampleTime >= cTime)
                    {
                        noiseIndex = j;
                    }
                }

                // Noise values are truncated to int before they feed the SNR limits and the
                // BeamData noise.
                NoiseBeam1 = (int)b0Data[noiseIndex];
                NoiseBeam2 = (int)b1Data[noiseIndex];
                NoiseVb = (int)vbData[noiseIndex];
                var beam0Max = (maxb0 - NoiseBeam1) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                var beam1Max = (maxb1 - NoiseBeam2) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];

                var beam4Max = 0.0;
                var beam4Min = 0.0;

                // The third diagnostic beam uses beam 4's SNR calibration and the NoiseVb value.
                // With two beams, its extremes stay 0 and still take part in the minimum and
                // maximum.
                if (beamCount > 2)
                {
                    beam4Max = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[2].Max(p => p.X)) ? (ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[2].Max(p => p.X)) - NoiseVb) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4] : 0;
                    beam4Min = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[2].Min(p => p.X)) ? (ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[2].Min(p => p.X)) - NoiseVb) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4] : 0;

                    var maxAmp = !double.IsNaN(diagnosticSignalStrengthOutputPre175dsp[2].Max(p => p.X)) ? ConvertAmp(diagnosticSignalStrengthOutputPre175dsp[2].Max(p => p.X)) : 0;

                    // The larger of the current MaxAmp and beam 2's converted maximum is
                    // multiplied by 1.1.
                    MaxAmp = (int)(1.1 * Math.Max(MaxAmp, maxAmp));

                }

                MaxSnr = (int)Math.Round(1.1 * Math.Max(Math.Max(beam0Max, beam1Max), beam4Max));

                var beam0Min = (minb0 - NoiseBeam1) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                var beam1Min = (minb1 - NoiseBeam2) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];

                // Same limit rules as the ping path: a 150% maximum, a minimum widened or pulled
                // in by 10%, and a maximum below 1 replaced with 5.
                MaxSnr = (int)Math.Round(1.5 * Math.Max(Math.Max(beam0Max, beam1Max), beam4Max));
                MinSnr = (int)Math.Round(Math.Min(Math.Min(beam0Min, beam1Min), beam4Min));
                if (MinSnr < 0)
                {
                    MinSnr = (int)Math.Round(1.1 * MinSnr);
                }
                else
                {
                    MinSnr = (int)Math.Round(0.9 * MinSnr);
                }
                if (MaxSnr < 1)
                    MaxSnr = 5;

            }


            /* AMPLITUDE INFO */
            var info = new MiniPingBeamInfo();

            float[] amplitudes = null;
            float azimuth = 0;
            float elevation = 0;
            double offsetCm = 0f;
            double scaleCm = 0;
            float slope = 0;
            float slopeOffset = 0;
            float noiseLevel = 0;
            // Five slots, so slot 4 exists even when fewer beams are iterated; slots not filled
            // stay null.
            var temp = new BeamData[5];

            // Hidden beams get a null slot.
            for (int i = 0; i < beamCount; i++)
            {
                if (_isBeamDisplayed[i])
                {
                    if(calculateVb)
                    {
                        // Ping-path geometry: the beam's range offset and scale are converted to
                        // display units and multiplied by cos(elevation); at 25° that factor is
                        // about 0.906.
                        info = _pingInfo.get_BeamInfo((uint)i);
                        amplitudes = ConvertAmpArray(_pingData.Amplitude((uint)i));
                        azimuth = _pingInfo.SysInfo.get_BeamAzimuth((uint)i);
                        elevation = _pingInfo.SysInfo.get_BeamElevation((uint)i);
                        var CosElevation = Math.Cos(elevation);
                        offsetCm = CosElevation * PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(info.RangeOffsetM);
                        scaleCm = CosElevation * PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(info.RangeScaleM);
                        slope = (float)SNR_SCALE_SL3G[i];
                        slopeOffset = (float)SNR_OFFSET_SL3G[i];
                        noiseLevel = (float)_pingData.Stats[(uint) i].noiseLevel;

                        // Noise captions come from the accumulated stats of beams 0, 1 and 4.
                        if (i == 0)
                            NoiseBeam1 = (int)_pingData.Stats[0].noiseLevel;
                        if (i == 1)
                            NoiseBeam2 = (int)_pingData.Stats[1].noiseLevel;
                        if (i == 4)
                            NoiseVb = (int)_pingData.Stats[4].noiseLevel;
                    }
                    else
                    {
                        // Diagnostic path: a fixed elevation of 25°, in radians, and azimuth 0.
                        // The range offset is blanking distance plus one cell size, and the scale
                        // is the cell size.
                        amplitudes = GetAmpData(diagnosticSignalStrengthOutputPre175dsp, i);
                        azimuth = 0;
                        elevation = 25 * (float)Math.PI / 180;
                        offsetCm = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                            beamCheckData[i].BlankingDistance + beamCheckData[i].CellSize);
                        scaleCm =
                            PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(
                                beamCheckData[i].CellSize);
                        slope = (float)SNR_SCALE_SL3G[i];
                        slopeOffset = (float)SNR_OFFSET_SL3G[i];
                        // For version 2207 and up, this noise is replaced below with the
                        // noise-table values.
                        noiseLevel = (float)_pingData.Stats[(uint)i].noiseLevel;
                    }
                    temp[i] = new BeamData(amplitudes, elevation, azimuth, offsetCm, scaleCm, slopeOffset, slope, noiseLevel);
                }
                else
                {
                    temp[i] = null;
                }
            }
               
                // For diagnostic files of version 2207 and up, beam 2's data is also shown in slot
                // 4 with azimuth and angle zeroed, and noise comes from the noise table. Slots 2
                // and 4 then hold the same object, so the zeroed angles apply to both.
                if (_dataSession.SensorInfo.SystemInfo.InstrumentVersion >= 2207)
                {
                    if (!calculateVb)
                    {
                        if (temp[2] != null && _isBeamDisplayed[4])
                        {
                            temp[4] = temp[2];
                            temp[4].BeamAzimuth = 0;
                            temp[4].BeamAngle = 0;
                        }
                        if (temp[0] != null)
                            temp[0].Noise = NoiseBeam1;
                        if (temp[1] != null)
                            temp[1].Noise = NoiseBeam2;
                        if (temp[4] != null)
                            temp[4].Noise = NoiseVb;
                    }
                }

                    // A new array always triggers a graph refresh through the setter.
                    BeamData = temp;

            // update average counter
            AveragedPings = Averaging == Averaging.Enabled ? string.Format(Lang.BeamCheck_AveragingCount, _pingData.PingsAccumulated) : Lang.BeamCheck_Averaging;
        }

        /// <summary>
        /// Converts one beam's signal strengths to floats with (x + ampOffset) / ampScale, writing
        /// 0 for NaN; the depth part of each point is dropped.
        /// </summary>
        private float[] GetAmpData(System.Windows.Point[][] inputAmp, int beam)
        {
            var temp = new float[inputAmp[beam].Length];

            for (var i = 0; i < inputAmp[beam].Length; i++)
            {
                if (MathHelper.IsNaN(inputAmp[beam][i].X))
                {
                    temp[i] = 0;
                }
                else
                {
                    temp[i] = (float) ((inputAmp[beam][i].X + ampOffset)/ampScale);
                }
            }
            return temp;
        }

        /// <summary>
        /// Same conversion for double arrays; each result passes through float before it is stored.
        /// </summary>
        private double[] ConvertAmpArray(double[] inputAmpArray)
        {
            var temp = new double[inputAmpArray.Length];

            for (int i = 0; i < inputAmpArray.Length; i++)
            {
                if (MathHelper.IsNaN(inputAmpArray[i]))
                {
                    temp[i] = 0;
                }
                else
                {
                    temp[i] = (float) ((inputAmpArray[i] + ampOffset)/ampScale);
                }
            }
            return temp;
        }

        /// <summary>
        /// Scalar conversion without NaN handling, so NaN in gives NaN out.
        /// </summary>
        private double ConvertAmp(double inputAmp)
        {
            return ((inputAmp + ampOffset)/ampScale);
        }

        private float ConvertAmp(float inputAmp)
        {
            return (inputAmp + (float)ampOffset)/(float)ampScale;
        }


        /// <summary>
        /// Float overload used for live and averaged amplitudes, with NaN mapped to 0.
        /// </summary>
        private float[] ConvertAmpArray(float[] inputAmpArray)
        {
            var temp = new float[inputAmpArray.Length];

                for (int i = 0; i < inputAmpArray.Length; i++)
                {
                    if (float.IsNaN(inputAmpArray[i]))
                    {
                        temp[i] = 0;
                    }
                    else
                    {
                        temp[i] = (float) ((inputAmpArray[i] + ampOffset)/ampScale);
                    }
                }
            return temp;
        }

        /// <summary>
        /// Removes every custom graph from each plotter, then adds a fresh SNR graph to the first
        /// and an amplitude graph to the second. It returns early without Chart, and without Chart2
        /// it returns before scheduling a refresh.
        /// </summary>
        private void RecreateLayers()
        {
            if (Chart == null)
                return;
            foreach (var graph in Chart.Children.OfType<ICustomGraph>().ToList())
                Chart.Children.Remove((IPlotterElement)graph);
            Chart.Children.Add(new BeamCheckGraph(this, BeamCheckXAxis.SNR));
            if (Chart2 == null)
                return;
            foreach (var graph in Chart2.Children.OfType<ICustomGraph>().ToList())
                Chart2.Children.Remove((IPlotterElement)graph);
            Chart2.Children.Add(new BeamCheckGraph(this, BeamCheckXAxis.Amplitude));
            ScheduleRefreshChart();
        }

        /// <summary>
        /// Rebuilds only the first plotter's graph, without scheduling a refresh.
        /// </summary>
        public void RecreateChart1()
        {
            if(Chart == null)
                return;
            foreach (var graph in Chart.Children.OfType<ICustomGraph>().ToList())
                Chart.Children.Remove((IPlotterElement)graph);
            Chart.Children.Add(new BeamCheckGraph(this, BeamCheckXAxis.SNR));
        }

        public void RecreateChart2()
        {
            if(Chart2 == null)
                return;
            foreach (var graph in Chart2.Children.OfType<ICustomGraph>().ToList())
                Chart2.Children.Remove((IPlotterElement)graph);
            Chart2.Children.Add(new BeamCheckGraph(this, BeamCheckXAxis.Amplitude));
        }

        /// <summary>
        /// Asks every custom graph to refresh; while Chart is unassigned, it does nothing for
        /// either plotter.
        /// </summary>
        public void ScheduleRefreshChart()
        {
            if (Chart == null)
                return;
            foreach (var graph in Chart.Children.OfType<ICustomGraph>())
                graph.ScheduleRefreshGraph();
            if (Chart2 == null)
                return;
            foreach (var graph in Chart2.Children.OfType<ICustomGraph>())
                graph.ScheduleRefreshGraph();
        }

        /// <summary>
        /// One live polling step. It reads whatever the client has and rebuilds BeamData from the
        /// accumulator after a successful read. It requests the next ping when a read succeeded or
        /// the reply is overdue.
        /// </summary>
        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            bool findNewInfo;
            bool readOk;
            // ReadTick reports whether new info arrived and whether a ping was read.
            AppContext.Connection.RealTimeSession.miniPingClient.ReadTick(out findNewInfo, out readOk);

            // New info replaces the geometry and discards pings accumulated under the old info.
            if (findNewInfo)
            {
                _pingInfo = AppContext.Connection.RealTimeSession.miniPingClient.Info;
                _pingData.Reset();
            }

            var newPingRequest = false;
            // With no read for longer than the interval plus 5 s, a ping is requested again; at a
            // 0.5 s interval that is 5.5 s. Otherwise, a tick without data just waits.
            if (!readOk && (DateTime.Now > _lastPingReceivedTime.AddSeconds(_timeBetweenPingsInSeconds + 5)))
            {
                // should resend config
                newPingRequest = true;
            }
            else if (readOk)
            {
                _lastPingReceivedTime = DateTime.Now;
                if (_pingInfo != null)
                {
                    // Each read ping is written while a recording is open, and the caption shows
                    // the writer's count.
                    if (_miniPingWriter != null && _miniPingWriter.IsOpen)
                    {
                        _miniPingWriter.WritePing(AppContext.Connection.RealTimeSession.miniPingClient);
                        RecordedPings = String.Format(Lang.BeamCheck_RecordingCount,
                            _miniPingWriter.PingCount);
                    }
                    // Without averaging, the accumulator is cleared so only this ping is shown;
                    // with averaging, the caption counts the ping about to be added.
                    if(Averaging == Averaging.Disabled)
                        _pingData.Reset();
                    else
                        AveragedPings = String.Format(Lang.BeamCheck_AveragingCount, _pingData.PingsAccumulated + 1);

                    _pingData.Accumulate(AppContext.Connection.RealTimeSession.miniPingClient);

                    // Live limits use raw stats without the amplitude conversion. MaxAmp is 110%
                    // of the largest ampMax over beams 0, 1 and 4. MaxSnr is 110% of (MaxAmp -
                    // mean noise of beams 0 and 1) times their mean SNR scale, so 1100, noise 100
                    // and scale 0.14 give 154.
                    MaxAmp = (int)(1.1 * Math.Max(Math.Max(_pingData.Stats[0].ampMax, _pingData.Stats[1].ampMax), _pingData.Stats[4].ampMax));

                    var avg = (_pingData.Stats[0].noiseLevel + _pingData.Stats[1].noiseLevel)/2;
                    MaxSnr = (int)Math.Round(1.1 * ((MaxAmp - avg) * ((SNR_SCALE_SL3G[0] + SNR_SCALE_SL3G[1])/2) ));

                    NoiseBeam1 = (int)_pingData.Stats[0].noiseLevel;
                    NoiseBeam2 = (int)_pingData.Stats[1].noiseLevel;
                    NoiseVb = (int)_pingData.Stats[4].noiseLevel;

                    var temp = new BeamData[5];
                    var pingClient = AppContext.Connection.RealTimeSession.miniPingClient;

                    // The beam count comes from the client and must not exceed five, the size of
                    // temp and of the visibility array.
                    for (int i = 0; i < pingClient.SysInfo.BeamCount; i++)
                    {
                        var info = pingClient.Info.get_BeamInfo((uint) i);
                        if (_isBeamDisplayed[i])
                        {
                            var amplitudes = _pingData.Amplitude((uint) i);
                            var elevation = pingClient.Info.SysInfo.get_BeamElevation((uint) i);
                            var azimuth = pingClient.Info.SysInfo.get_BeamAzimuth((uint) i);
                            // Unlike the file path, live offsets and scales are not multiplied by
                            // cos(elevation).
                            var offsetCm = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(info.RangeOffsetM);
                            var scaleCm = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(info.RangeScaleM);
                            var slope = SNR_SCALE_SL3G[i];
                            var slopeOffset = SNR_OFFSET_SL3G[i];
                            double noiseLevel = _pingData.Stats[(uint) i].noiseLevel;
                            temp[i] = new BeamData(amplitudes, elevation, azimuth, offsetCm, scaleCm, slopeOffset, slope, noiseLevel);
                        }
                        else
                        {
                            temp[i] = null;
                        }
                    }
                    BeamData = temp;
                }
                // A successful read always asks for the next ping, even when no info has been
                // received yet.
                newPingRequest = true;
            }

            // The shown time is the tick time, whether or not a ping arrived.
            SampleTime = DateTime.Now;

            // Layers are rebuilt once, on the first tick that has accumulated data.
            if (_updateRealTimeBeamCheckChart && _pingData.PingsAccumulated >= 1)
            {
                RecreateLayers();
                _updateRealTimeBeamCheckChart = false;
            }


            // Ping ids rise by one per request sent.
            if (newPingRequest)
            {
                AppContext.Connection.RealTimeSession.miniPingClient.SendPingRequest((uint) _nextPingId);
                _nextPingId++;
            }
        }

        /// <summary>
        /// Holds the constructor's side-looking decision, from the device flag or from beam 2's
        /// azimuth in a file.
        /// </summary>
        public bool IsSideLooking
        {
            get
            {
                return _isSideLooking;
            }
            set
            {
                if(_isSideLooking == value)
                    return;
                _isSideLooking = value;
                NotifyPropertyChanged("IsSideLooking");
            }
        }

        #endregion

        #region Clean

        /// <summary>
        /// Runs once. Live mode stops the timer and sends a stop to the ping client. An open
        /// recording is closed, and file mode unloads the table and closes the session.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_dispatcherTimer != null)
            {
                if (_dispatcherTimer.IsEnabled)
                    _dispatcherTimer.Stop();
                AppContext.Connection.RealTimeSession.miniPingClient.SendStop();
            }
            if (_miniPingWriter != null)
            {
                StopRecording();
            }
            if (_beamCheckTable != null)
            {
                _beamCheckTable.Unload();
                _dataSession.Close();
            }
        }
        #endregion
    }
}
