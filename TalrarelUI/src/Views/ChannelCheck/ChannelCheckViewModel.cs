/*
 * Backs a channel check screen that reads recorded data files and turns each selected file's
 * per-beam amplitude profile into ChannelCheckBeamData for two charts, one plotted by SNR and one
 * by amplitude. The constructor records the files in LoadedFilesDictionary and
 * AppContext.FileNames. Setting CurrentSample then drives UpdateChartsAndData, which opens each
 * checked file, derives cell geometry, ping delays and SNR calibration, and calls UpdateChart to
 * build the beam records. Beam toggles, the sample slider and the file checkboxes all feed into
 * that same reload. Nothing is drawn until SetChart and SetChart2 supply the plotters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Talrarel.BusinessLogic;
using Components3;
using Taltevan.C3;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Microsoft.Research.DynamicDataDisplay;
using Talrarel.UI.Utilities.D3;
using Talrarel.UI.Views;
using Talrarel.UI.Views.BeamCheck;
using Talrarel.BusinessLogic.Devices;

namespace Talrarel.UI.Views.ChannelCheck
{
    /// <summary>
    /// Provides the data and chart state for the channel check view
    /// </summary>
    public sealed class ChannelCheckViewModel : ControlModelBase, IDisposable
    {
        private readonly double _timeBetweenPingsInSeconds;
        private readonly DispatcherTimer _dispatcherTimer;
        private DateTime _lastPingReceivedTime;
        private int _nextPingId;
        /// <summary>
        /// Accumulator for mini-ping amplitudes and per-beam statistics. UpdateChart resets it
        /// before every rebuild, and Stop resets it too.
        /// </summary>
        private readonly MiniPingData _pingData = new MiniPingData();
        private MiniPingInfo _pingInfo;
        private MiniPingWriter _miniPingWriter;
        /// <summary>
        /// Display flags indexed by beam, with beams 0 and 1 shown at start. IsBeam2Displayed and
        /// IsBeam4Displayed always write indices 2 and 4 together, so a single toggle covers the
        /// beam drawn as index 2 in diagnostic files and as index 4 in mini-ping files.
        /// </summary>
        private readonly bool[] _isBeamDisplayed = { true, true, false, false, false };
        Averaging _averaging;
        private ChannelCheckAxisLabelEnum _channelCheckXAxisLabel;
        /// <summary>
        /// Per-beam SNR calibration, applied as snr = (amplitude − noise) × scale + offset. Every
        /// beam starts at scale 0.14 and offset 0. A beam's values are replaced when a file's Info
        /// structure supplies a usable scale. These are instance fields, so values loaded from one
        /// file carry over to later files that do not supply their own.
        /// </summary>
        private double[] SNR_SCALE_SL3G = { .14, .14, .14, .14, .14 };
        private double[] SNR_OFFSET_SL3G = { 0, 0, 0, 0, 0 };
        

        private List<ChannelCheckBeamData> _beamData;
        private YdfDataSession _dataSession;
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
        private bool _updateRealTimeBeamCheckChart;
        /// <summary>
        /// Starts at 0 so the constructor's assignment of 1 counts as a change, which fires the
        /// setter and the first load.
        /// </summary>
        private int _currentSample = 0;
        private int _minSample = 0;
        private int _maxSample = 0;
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
        private double _defaultMaxRange;
        /// <summary>
        /// Factors used by every ConvertAmp overload as (raw + ampOffset) / ampScale. The
        /// constructor replaces these initial values; with its figures a raw 100 becomes (100 +
        /// 62.25) / 1.1982 ≈ 135.4.
        /// </summary>
        private double ampScale=1.0;
        private double ampOffset=0;
        private DateTime _sampleTime;
        /// <summary>
        /// SampleCount only grows: UpdateChartsAndData keeps the larger of its old value and each
        /// file's SampleNumber column count, so with several files it reflects the longest one.
        /// FirstAverageSample and LastAverageSample are 1-based bounds for mini-ping averaging.
        /// </summary>
        public uint SampleCount;
        public uint FirstAverageSample;
        public uint LastAverageSample;
        private bool _disposed;


        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelCheckViewModel" /> class.
        /// </summary>
        public ChannelCheckViewModel(IResolver resolver) : base(resolver)
        {
            
            // Resolved first because the file path and file list read below come from this
            // context.
            AppContext = Resolver.Resolve<AppContextModel>();
            
            // Both charts share a range X axis labelled in the current depth unit. The first
            // chart's Y axis is SNR in dB and the second's is amplitude counts.
            XAxisDisplayName = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
            YAxisDisplayName = Lang.Parameter_Snrdb; 
            XAxisDisplayName2 = Lang.Enum_BeamCheckXAxis_Range + " (" + PresentationConstants.DisplayUnits.DepthUnits.Abbreviation + ")";
            YAxisDisplayName2 = Lang.Parameter_AmplitudeCounts;

            ChannelCheckXAxisLabel = ChannelCheckAxisLabelEnum.SNR;

            IsSideLooking = true;
            IsOpenBeamCheckFileButtonVisible = false;
            IsStartButtonVisible = false;
            IsSelectRangeButtonVisible = false;
            IsSliderControlVisible = true;
            IsOpenBeamCheckFileButtonVisible = true;
            _updateRealTimeBeamCheckChart = true;
            AveragedPings = Lang.BeamCheck_Averaging;
            RecordedPings = Lang.BeamCheck_RecordFile;

            // Chart 1 sits in row 0 and chart 2 in row 1, each spanning two columns.
            Chart1Row = 0;
            Chart1RowSpan = 1;
            Chart1Col = 0;
            Chart1ColSpan = 2;

            Chart2Row = 1;
            Chart2RowSpan = 1;
            Chart2Col = 0;
            Chart2ColSpan = 2;

            // Starting noise and range values, used until UpdateChart computes them from file
            // data.
            _noiseVb = 0;
            _noiseBeam1 = 0;
            _noiseBeam2 = 0;
            _maxAmp = 100;
            _maxSnr = 10;

            MinRangeSnr = 0.0;
            MinSnr = 0;

            MinRangeAmp = 0.0;

            UseAutoScaleYSnr = true;
            UseAutoScaleZSnr = true;
            UseAutoScaleYAmp = true;
            UseAutoScaleZAmp = true;

            IqSerialNumber = " ";
            StartTime = " ";

            BeamData = new List<ChannelCheckBeamData>();
            LoadedFilesDictionary = new Dictionary<string, bool>();

            // These replace the field initializers and are the factors every amplitude conversion
            // uses from here on.
            ampScale = 1.1982;
            ampOffset = 62.25;

            // from IPC file
            if (AppContext.FilePath != null)
            {
                // Collects the paths to load. With no FileNames list, only a single FilePath
                // ending in .sl or .bng is taken, compared case-insensitively. With a list, every
                // name is taken without an extension check.
                List<string> tempFilePaths = new List<string>();
                if (AppContext.FileNames == null)
                {
                    if ((Path.GetExtension(AppContext.FilePath).ToLower() == ".SL".ToLower()) || (Path.GetExtension(AppContext.FilePath).ToLower() == ".BNG".ToLower()))
                    {
                        tempFilePaths.Add(AppContext.FilePath);

                        // Keys come from the bare file name. Dictionary.Add throws
                        // ArgumentException on a repeated key, so two paths with the same file
                        // name in different folders cannot both be registered.
                        string tempFileName = ConvertToUsableFileName(AppContext.FilePath);
                        LoadedFilesDictionary.Add(tempFileName, true); // add dictionary for BeamCheck.C3files
                    }
                }
                else
                {
                    foreach (string f in AppContext.FileNames)
                    {
                        tempFilePaths.Add(f);
                        string tempFileName = ConvertToUsableFileName(f);
                        LoadedFilesDictionary.Add(tempFileName, true); // add dictionary for BeamCheck.C3files
                    }
                }
                // When nothing qualified, the title is shown and FilePath cleared. UpdateChart
                // then finds no data session, so it only resets the ping accumulator.
                if (tempFilePaths.Count < 1)
                {
                    AppContext.OpenFileOrConnectionDescription = Lang.ChannelCheck_Title;
                    AppContext.FilePath = null;
                    
                    UpdateChart(Lang.ChannelCheck_Title);
                }

                // FileNames is replaced by the collected list, which may be empty. Moving
                // CurrentSample from 0 to 1 runs its setter, which calls UpdateChartsAndData and
                // performs the first load.
                AppContext.FileNames = tempFilePaths.ToArray();
                CurrentSample = 1;                                       
            }

        }

        /// <summary>
        /// Defines the current context of the app
        /// </summary>
        public AppContextModel AppContext { get; private set; }

        /// <summary>
        /// Provides a convenient interface to the graph
        /// </summary>
        public ChartPlotter Chart { get; private set; }

        /// <summary>
        /// Provides a convenient interface to the graph
        /// </summary>
        public ChartPlotter Chart2 { get; private set; }

        /// <summary>
        /// Time of the displayed sample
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
        /// Beam data loaded from the selected files.
        /// </summary>
        public List<ChannelCheckBeamData> BeamData
        {
            // Raises no change notification, unlike most properties here. UpdateChart swaps in a
            // filtered copy and then appends the new records to it.
            get { return _beamData; }
            set
            {
                if (_beamData == value)
                    return;

                _beamData = value;
            }
        }

        public Grid FileSelectionGrid { get; private set; }

        /// <summary>
        /// Dictionary file name, IsFileLoaded through dictionary setup
        /// </summary>
        public Dictionary<string, bool> LoadedFilesDictionary
        {
            // Maps a ConvertToUsableFileName key to whether that file is checked.
            // UpdateChartsAndData loads only true entries, and HandleUnchecked keeps at least one
            // entry true.
            get;
            set;
        }

        /// <summary>
        /// Maximum range of visible graph to end up at when zooming in
        /// </summary>
        public double MaxRangeSnr { get; set; }

        /// <summary>
        /// Minimum range of visible graph to end up at when zooming in
        /// </summary>
        public double MinRangeSnr { get; set; }

        /// <summary>
        /// Maximum range of visible amplitude graph to end up at when zooming in
        /// </summary>
        public double MaxRangeAmp { get; set; }

        /// <summary>
        /// Minimum range of visible amplitude graph to end up at when zooming in
        /// </summary>
        public double MinRangeAmp { get; set; }

        /// <summary>
        /// automatically sets Z scale if true
        /// </summary>
        public bool UseAutoScaleZSnr
        {
            get;
            set;
        }

        /// <summary>
        /// automatically sets Y scale if true
        /// </summary>
        public bool UseAutoScaleYSnr
        {
            get;
            set;
        }

        /// <summary>
        /// automatically sets Z scale if true
        /// </summary>
        public bool UseAutoScaleZAmp
        {
            get;
            set;
        }

        /// <summary>
        /// automatically sets Y scale if true
        /// </summary>
        public bool UseAutoScaleYAmp
        {
            get;
            set;
        }

        public int MinAmp
        {
            get;
            set;
        }

        /// <summary>
        /// Taken from the workspace file beside the data when one exists; otherwise it is built
        /// from the file's IQSetup structure.
        /// </summary>
        public ChannelShapeConfiguration ChannelShapeConfiguration { get; set; }

        /// <summary>
        /// SystemFrequency is reset to 3000 at the start of every reload and drops to 1500 only
        /// when a file's maximum cell size selects it. The ping delays are held in display depth
        /// units.
        /// </summary>
        public double SystemFrequency { get; set; }
        public double PingDelayBeam1 { get; set; }
        public double PingDelayBeam2 { get; set; }
        /// <summary>
        /// These averages stay NaN unless a diagnostic file's FlowData pitch, roll and depth
        /// columns are read successfully.
        /// </summary>
        public double AverageDepth { get; set; }
        public double AveragePitch { get; set; }
        public double AverageRoll { get; set; }



        /// <summary>
        /// Default maximum distance for the bins, dependant on the 
        /// IQ configuration
        /// </summary>
        public double DefaultMaxRange
        {
            get { return _defaultMaxRange; }
            set
            {
                if (value == _defaultMaxRange)
                    return;

                _defaultMaxRange = value;
            }
        }

        /// <summary>
        /// Cell geometry in display depth units, filled per file by UpdateChartsAndData and copied
        /// into each ChannelCheckBeamData. None of these setters raises a notification.
        /// </summary>
        public double CellBegin
        {
            get { return _cellBegin; }
            private set
            {
                if (_cellBegin == value)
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
        /// Friendly name of the display unit for the source field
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

        /// <summary>
        /// Friendly name of the display unit for the source field
        /// </summary>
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

        /// <summary>
        /// Friendly name of the display unit for the source field
        /// </summary>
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

        /// <summary>
        /// Friendly name of the display unit for the source field
        /// </summary>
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

        /// <summary>
        /// Provides a string describing how many samples are being averaged
        /// </summary>
        public string AveragedPings
        {
            get
            {
                return _averagedPings;
            }
            set
            {
                if (_averagedPings == value)
                    return;

                _averagedPings = value;
                NotifyPropertyChanged("AveragedPings");
            }
        }

        /// <summary>
        /// Provides a string describing how many samples are being recorded
        /// </summary>
        public string RecordedPings
        {
            get
            {
                return _recordedPings;
            }
            set
            {
                if (_recordedPings == value)
                    return;

                _recordedPings = value;
                NotifyPropertyChanged("RecordedPings");
            }
        }

        /// <summary>
        /// provides a string describing the ping number being displayed
        /// </summary>
        public string CurrentPing
        {
            get
            {
                return _currentPing;
            }
            set
            {
                if (_currentPing == value)
                    return;

                _currentPing = value;
                NotifyPropertyChanged("CurrentPing");
            }
        }

        /// <summary>
        /// Provides a bindable display setting for beam 0.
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
                // Any beam toggle reloads every checked file, because beam records are built only
                // for beams whose flag is set at load time.
                UpdateChartsAndData();
            }
        }
        /// <summary>
        /// Provides a bindable display setting for beam 1.
        /// </summary>
        public bool IsBeam1Displayed
        {
            get { return _isBeamDisplayed[1]; }
            set
            {
                if (_isBeamDisplayed[1] == value)
                    return;

                _isBeamDisplayed[1] = value;
                NotifyPropertyChanged("IsBeam1Displayed");
                UpdateChartsAndData();
            }
        }

        /// <summary>
        /// Provides a bindable display setting for beam 2.
        /// </summary>
        public bool IsBeam2Displayed
        {
            get { return _isBeamDisplayed[2]; }
            set
            {
                if (_isBeamDisplayed[2] == value)
                    return;

                _isBeamDisplayed[2] = value;
                // Index 4 follows index 2 so the beam drawn as index 2 in diagnostic files and as
                // index 4 in mini-ping files share one toggle.
                _isBeamDisplayed[4] = value;
                NotifyPropertyChanged("IsBeam2Displayed");
                UpdateChartsAndData();
            }
        }

        /// <summary>
        /// Provides a bindable display setting for beam 3.
        /// </summary>
        public bool IsBeam3Displayed
        {
            get { return _isBeamDisplayed[3]; }
            set
            {
                if (_isBeamDisplayed[3] == value)
                    return;

                _isBeamDisplayed[3] = value;
                NotifyPropertyChanged("IsBeam3Displayed");
                UpdateChartsAndData();
            }
        }

        /// <summary>
        /// Provides a bindable display setting for beam 4.
        /// </summary>
        public bool IsBeam4Displayed
        {
            get { return _isBeamDisplayed[4]; }
            set
            {
                if (_isBeamDisplayed[4] == value)
                    return;

                // The guard tests index 4, but both indices are written so the pair stays equal.
                _isBeamDisplayed[2] = value;
                _isBeamDisplayed[4] = value;
                NotifyPropertyChanged("IsBeam4Displayed");
                UpdateChartsAndData();
            }
        }

        public bool IsBeamCheckRunning
        {
            get { return _isBeamCheckRunning; }
            set
            {
                if (_isBeamCheckRunning == value)
                    return;

                _isBeamCheckRunning = value;
                NotifyPropertyChanged("IsBeamCheckRunning");
            }
        }

        public bool IsDiagnosticData
        {
            get { return _isDiagnosticData; }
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
            get { return _isStartButtonVisible; }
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
            get { return _isSelectRangeButtonVisible; }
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
            get { return _isSliderControlVisible; }
            set
            {
                if (_isSliderControlVisible == value)
                    return;

                _isSliderControlVisible = value;
                NotifyPropertyChanged("IsSliderControlVisible");
            }
        }

        /// <summary>
        /// Provides a bindable display setting for the sample being displayed.
        /// </summary>
        public int CurrentSample
        {
            get { return _currentSample; }
            set
            {
                if (_currentSample == value)
                    return;

                _currentSample = value;
                NotifyPropertyChanged("CurrentSample");
                // Each change rebuilds the ping label and then reopens and reparses every checked
                // file from disk. UpdateChart can itself assign this property, which re-enters the
                // same path.
                CurrentPing = String.Format(Lang.BeamCheck_PingNumber, CurrentSample);

                UpdateChartsAndData();
            }
        }

        /// <summary>
        /// provides a bindable display setting to display the Min Sample Count.
        /// </summary>
        public int MinSample
        {
            get { return _minSample; }
            set
            {
                if (_minSample == value)
                    return;

                _minSample = value;
                NotifyPropertyChanged("MinSample");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display Max Sample Count.
        /// </summary>
        public int MaxSample
        {
            get { return _maxSample; }
            set
            {
                if (_maxSample == value)
                    return;

                // Math.Max means MaxSample never decreases. Assigning a smaller value leaves the
                // old maximum but still raises the notification: 120 followed by 80 leaves 120.
                _maxSample = Math.Max(_maxSample, value);
                NotifyPropertyChanged("MaxSample");
            }
        }

        /// <summary>
        /// Defines what method of accumulation we will use for pings.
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

                // Turning averaging off restores the default averaging caption.
                if (_averaging == Averaging.Disabled)
                {
                    AveragedPings = Lang.BeamCheck_Averaging;
                }
            }
        }


        /// <summary>
        /// Provides a bindable setting for the X axis label of the channel check chart.
        /// </summary>
        public ChannelCheckAxisLabelEnum ChannelCheckXAxisLabel
        {
            get { return _channelCheckXAxisLabel; }
            set
            {
                if (_channelCheckXAxisLabel == value)
                    return;

                _channelCheckXAxisLabel = value;
                NotifyPropertyChanged("ChannelCheckXAxisLabel");
                // RecreateLayers always adds one SNR graph and one amplitude graph, whatever value
                // is chosen here. The change therefore results in fresh graphs and a scheduled
                // repaint.
                RecreateLayers();
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the first Channel Check chart (Row).
        /// </summary>
        public int Chart1Row
        {
            get { return _chart1row; }
            set
            {
                if (_chart1row == value)
                    return;

                _chart1row = value;
                NotifyPropertyChanged("Chart1Row");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the second Channel Check chart (Row).
        /// </summary>
        public int Chart2Row
        {
            get { return _chart2row; }
            set
            {
                if (_chart2row == value)
                    return;

                _chart2row = value;
                NotifyPropertyChanged("Chart2Row");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the first Channel Check chart (Col).
        /// </summary>
        public int Chart1Col
        {
            get { return _chart1col; }
            set
            {
                if (_chart1col == value)
                    return;

                _chart1col = value;
                NotifyPropertyChanged("Chart1Col");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the second Channel Check chart (Col).
        /// </summary>
        public int Chart2Col
        {
            get { return _chart2col; }
            set
            {
                if (_chart2col == value)
                    return;

                _chart2col = value;
                NotifyPropertyChanged("Chart2Col");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the first Channel Check chart (RowSpan).
        /// </summary>
        public int Chart1RowSpan
        {
            get { return _chart1rowSpan; }
            set
            {
                if (_chart1rowSpan == value)
                    return;

                _chart1rowSpan = value;
                NotifyPropertyChanged("Chart1RowSpan");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the Second Channel Check chart (RowSpan).
        /// </summary>
        public int Chart2RowSpan
        {
            get { return _chart2rowSpan; }
            set
            {
                if (_chart2rowSpan == value)
                    return;

                _chart2rowSpan = value;
                NotifyPropertyChanged("Chart2RowSpan");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the first Channel Check chart (ColSpan).
        /// </summary>
        public int Chart1ColSpan
        {
            get { return _chart1colSpan; }
            set
            {
                if (_chart1colSpan == value)
                    return;

                _chart1colSpan = value;
                NotifyPropertyChanged("Chart1ColSpan");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display relative size of the Second Channel Check chart (ColSpan).
        /// </summary>
        public int Chart2ColSpan
        {
            get { return _chart2colSpan; }
            set
            {
                if (_chart2colSpan == value)
                    return;

                _chart2colSpan = value;
                NotifyPropertyChanged("Chart2ColSpan");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display noise level for Vertical Beam.
        /// </summary>
        public int NoiseVb
        {
            get { return _noiseVb; }
            set
            {
                if (_noiseVb == value)
                    return;

                _noiseVb = value;
                NotifyPropertyChanged("NoiseVb");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display noise level for Beam 0.
        /// </summary>
        public int NoiseBeam1
        {
            get { return _noiseBeam1; }
            set
            {
                if (_noiseBeam1 == value)
                    return;

                _noiseBeam1 = value;
                NotifyPropertyChanged("NoiseBeam1");
            }
        }

        /// <summary>
        /// Provides a bindable display setting to display noise level for Beam 1.
        /// </summary>
        public int NoiseBeam2
        {
            get { return _noiseBeam2; }
            set
            {
                if (_noiseBeam2 == value)
                    return;

                _noiseBeam2 = value;
                NotifyPropertyChanged("NoiseBeam2");
            }
        }

        /// <summary>
        /// Provides a bindable display setting of Max Amplitude.
        /// </summary>
        public int MaxAmp
        {
            get { return _maxAmp; }
            set
            {
                if (_maxAmp == value)
                    return;

                _maxAmp = value;
                NotifyPropertyChanged("MaxAmp");
            }
        }

        /// <summary>
        /// Provides a bindable display setting of Max SNR.
        /// </summary>
        public int MaxSnr
        {
            get { return _maxSnr; }
            set
            {
                if (_maxSnr == value)
                    return;
                
                // Keeps the larger of the old and new values, so later passes through UpdateChart
                // can raise the SNR ceiling but never lower it. The fallback of 5 for results
                // below 1 takes effect only while the stored value is smaller.
                _maxSnr = Math.Max(_maxSnr, value);
                NotifyPropertyChanged("MaxSnr");
            }
        }


        /// <summary>
        /// Provides a bindable display setting of Min Snr
        /// </summary>
        public int MinSnr
        {
            get { return _minSnr; }
            set
            {
                if (_minSnr == value)
                    return;

                _minSnr = value;
                NotifyPropertyChanged("MinSnr");
            }
        }

        /// <summary>
        /// Udates channel check charts and data
        /// </summary>
        public void UpdateChartsAndData()
        {
            #region Set DefaultFrequency
            // The frequency returns to 3000 before each pass, so a file reports 1500 only when its
            // own maximum cell size selects it. maxCellSize stays 0 until a file supplies it.
            SystemFrequency = 3000;
            double maxCellSize = 0;
            #endregion
            // Nothing is loaded while no file list exists, for example before the constructor has
            // stored one.
            if (AppContext.FileNames == null)
                return;

            foreach (string fileName in AppContext.FileNames)
            {
                string newFile = ConvertToUsableFileName(fileName);
                // The indexer throws KeyNotFoundException for a name with no dictionary entry. The
                // constructor adds an entry for every name it stores, which keeps the two
                // collections in step.
                if (LoadedFilesDictionary[newFile])
                {
                    if (File.Exists(fileName))
                    {
                        // Each file gets a fresh session. A false result or any exception from
                        // OpenDirectFile surfaces as an IOException carrying the localized
                        // no-diagnostic-samples text, which ends the whole reload.
                        _dataSession = new YdfDataSessionClass();
                        try
                        {
                            if (!_dataSession.OpenDirectFile(fileName, 0x200000, null)) //2MB
                            {
                                throw new IOException(); // reserve for unable to open file exception
                            }
                        }
                        catch (Exception)
                        {
                            throw new IOException(Lang.Common_NoDiagnosticSamples);
                        }
                        // FilePath is pointed at the file being processed, because
                        // GetWorkspaceFilePath below derives the workspace location from it.
                        AppContext.FilePath = fileName;
                        AppContext.OpenFileOrConnectionDescription = fileName;

                        // IQSetup is read up front because the fallback geometry branch and the
                        // ChannelShapeConfiguration constructor both need it.
                        YtsFixedValue flowSetupStructures = _dataSession.SensorInfo.Structures["IQSetup"];
                        IqSerialNumber = _dataSession.SensorInfo.SystemInfo.SerialNumber.ToString();
                        StartTime = _dataSession.FileStartTime.ToString();

                        // Files with more than two tables use table 2 for samples and fold its
                        // SampleNumber count into SampleCount. Smaller files use table 0 and take
                        // their mini-ping layout from the MiniPingInfo3 and MiniPingSysInfo
                        // structures.
                        if (_dataSession.TableCount > 2)
                        {
                            _beamCheckTable = _dataSession.Tables[2];
                            YdfColumn sampleColumn = _beamCheckTable.GetColumn("SampleNumber");
                            SampleCount = Math.Max(SampleCount, sampleColumn.Count);
                        }
                        else
                        {
                            _beamCheckTable = _dataSession.Tables[0];
                            _pingInfo = new MiniPingInfoClass();
                            YssSensorInfo sensorInfo = _dataSession.SensorInfo;
                            _pingInfo.ReadFromStructure(sensorInfo.Structures["MiniPingInfo3"], sensorInfo.Structures["MiniPingSysInfo"]);
                            
                        }



                        // Get channelShapeConfiguration from ipc;
                        string workspaceFilePath = GlobalUtilities.GetWorkspaceFilePath(AppContext.FilePath);
                        // A workspace file beside the data supplies side-looking cell geometry
                        // directly in base units. Otherwise the same quantities are read from
                        // IQSetup.
                        if (File.Exists(workspaceFilePath))
                        {
                            var _workspaceFile = new WorkspaceFile(workspaceFilePath);
                            ChannelShapeConfiguration = _workspaceFile.ChannelShapeConfiguration;

                            CellBegin = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ChannelShapeConfiguration.SideLookingCellBegin);
                            CellEnd = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ChannelShapeConfiguration.SideLookingCellEnd);
                            CellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ChannelShapeConfiguration.SideLookingCellSize);
                            maxCellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ChannelShapeConfiguration.SideLookingMaxCellSize);
                            BlankingDistance = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(ChannelShapeConfiguration.SideLookingBlankingDistance);
                            CellCount = ChannelShapeConfiguration.SideLookingNumberOfCells;
                        }
                        else
                        {
                            // If we don't have the channel shape configuration from the ipc (if we are using an iqdata file?) let's create it here to get the data
                            YssSensorInfo sensorInfo = _dataSession.SensorInfo;
                            ChannelShapeConfiguration =
                                    new ChannelShapeConfiguration(flowSetupStructures, sensorInfo.SystemInfo.InstrumentVersion);

                            // Each raw value is divided by 10 and then by 100 before unit
                            // conversion. For example, a raw 2500 gives 2500 / 10 / 100 = 2.5 base
                            // units, which is then passed to ConvertFromBaseUnit.
                            CellBegin = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)flowSetupStructures.Get("flowSetup.sideLookingCellBegin", "mm", 12) / 10.0 / 100.0);
                            CellEnd = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)flowSetupStructures.Get("flowSetup.sideLookingCellEnd", "mm", 12) / 10.0 / 100.0);
                            CellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)flowSetupStructures.Get("advancedSetup.SLcellSize", "mm", 12) / 10.0 / 100.0);
                            maxCellSize = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)flowSetupStructures.Get("advancedSetup.SLmaxCellSize", "mm", 12) / 10.0 / 100.0);
                            BlankingDistance = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)flowSetupStructures.Get("advancedSetup.SLblankingDistance", "mm", 12) / 10.0 / 100.0);
                            CellCount = (int)flowSetupStructures.Get("advancedSetup.SLcellCount", "", 7);
                        }

                        // A maximum cell size of at least 1.9 base units selects 1500 with delays
                        // of 22, and smaller sizes keep 3000 with delays of 6. Both sides of the
                        // comparison are in display units.
                        if (maxCellSize >= PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(1.9))
                        {
                            SystemFrequency = 1500;
                            PingDelayBeam1 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(22);
                            PingDelayBeam2 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(22);
                        }
                        else
                        {
                            PingDelayBeam1 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6);
                            PingDelayBeam2 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6);

                        }

                        #region SL3G

                        // For every file, the Info structure's per-beam pingDelay divided by 100
                        // replaces the delays chosen above, so only SystemFrequency survives from
                        // that branch. For example, a raw 2200 gives 22 base units.
                        YtsFixedValue infoStructures = _dataSession.SensorInfo.Structures["Info"];
                        PingDelayBeam1 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)infoStructures.Get("beamInfo[0].pingDelay", "", 12 ) / 100.0);
                        PingDelayBeam2 = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit((double)infoStructures.Get("beamInfo[1].pingDelay", "", 12 ) / 100.0);

                        // Instruments reporting version 2208 or later carry snrScale and snrOffset
                        // for all five beams. A scale whose magnitude is at or below 0.0001 is
                        // ignored, and that beam keeps its previous scale and offset.
                        if (_dataSession.SensorInfo.SystemInfo.InstrumentVersion >= 2208)
                        {
                            for (int beam = 0; beam < 5; beam++)
                            {
                                double tempScale = (double)infoStructures.Get("beamInfo[" + beam.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "].snrScale", "", 12);
                                double tempOffset = (double)infoStructures.Get("beamInfo[" + beam.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "].snrOffset", "", 12);

                                if (Math.Abs(tempScale) > 0.0001)
                                {
                                    SNR_SCALE_SL3G[beam] = tempScale;
                                    SNR_OFFSET_SL3G[beam] = tempOffset;

                                }
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        // A file missing from disk is skipped without stopping the others. Records
                        // it produced earlier stay in BeamData.
                        AppContext.OpenFileOrConnectionDescription = Lang.ChannelCheck_Title; // reserve for opening directions
                        continue;
                    }


                    // The range ceiling depends only on SystemFrequency: below 3000 it is 24.2
                    // base units, otherwise 6.6. The result is converted to display units and
                    // shared by both charts.
                    if (SystemFrequency < 3000.0)
                    {
                        MaxRangeSnr = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(24.200000000000003);
                    }
                    else
                    {
                        MaxRangeSnr = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(6.6000000000000005);
                    }
                    MaxRangeAmp = MaxRangeSnr;
                    _defaultMaxRange = MaxRangeSnr;

                    // Reading FileStartTime can throw; when it does, the current time is shown
                    // instead.
                    DateTime fileStartTime = new DateTime();
                    try
                    {
                        fileStartTime = _dataSession.FileStartTime;
                    }
                    catch
                    {
                        fileStartTime = DateTime.Now;
                    }
                    SampleTime = fileStartTime;

                    // The slider runs from 1 to SampleCount. Because MaxSample never shrinks,
                    // loading a shorter file after a longer one keeps the longer bound.
                    MinSample = 1;
                    MaxSample = (int)SampleCount;
                    CurrentPing = String.Format(Lang.BeamCheck_PingNumber, CurrentSample);
                    // Averaging covers samples 1 through SampleCount; UpdateChart turns the
                    // 1-based start into a 0-based row.
                    FirstAverageSample = 1;
                    LastAverageSample = SampleCount;

                    // A fresh ping info exists before UpdateChart runs. UpdateChart returns early
                    // when it is null, and its mini-ping branch refills it from the file.
                    _pingInfo = new MiniPingInfoClass();

                    CurrentPing = String.Format(Lang.BeamCheck_PingNumber, CurrentSample);

                    // UpdateChart must run while the session and table are still open. Only after
                    // it returns are the table unloaded and the session closed.
                    UpdateChart(fileName);
                    ScheduleRefreshChart();
                    _beamCheckTable.Unload();
                    _dataSession.Close();
                }
            }

        }

        /// <summary>
        /// Starts requesting mini pings and refreshing the display.
        /// </summary>
        public void Start()
        {
            // Start, Stop and Pause do nothing without a timer. Start also ignores a timer that is
            // already running, and Stop and Pause ignore one that is already stopped.
            if (((_dispatcherTimer) == (null)) || (_dispatcherTimer.IsEnabled))
                return;

            _dispatcherTimer.Start();
            IsBeamCheckRunning = true;

            IsStartButtonVisible = false;
            IsOpenBeamCheckFileButtonVisible = false;
        }

        /// <summary>
        /// Stops requesting mini pings.
        /// </summary>
        public void Stop()
        {
            if (((_dispatcherTimer) == (null)) || (_dispatcherTimer.IsEnabled == false))
                return;

            // Stop differs from Pause by discarding accumulated ping data and showing the
            // open-file button again.
            _dispatcherTimer.Stop();

            _pingData.Reset();
            IsBeamCheckRunning = false;
            IsStartButtonVisible = true;
            IsOpenBeamCheckFileButtonVisible = true;
        }

        public void Pause()
        {
            if (((_dispatcherTimer) == (null)) || (_dispatcherTimer.IsEnabled == false))
                return;

            _dispatcherTimer.Stop();
            IsBeamCheckRunning = false;
            IsStartButtonVisible = true;
        }

        /// <summary>
        /// Starts recording
        /// </summary>
        public bool StartRecording(string filePath)
        {
            // When a writer already exists, any open recording is closed first and the same writer
            // is restarted without checking the extension. A first recording requires the path to
            // end in .bng; EndsWith here compares case-sensitively, so .BNG is refused.
            if (_miniPingWriter != null)
            {
                StopRecording();

                if (!_miniPingWriter.StartFile(filePath, AppContext.Connection.RealTimeSession.miniPingClient, AppContext.Connection.RealTimeSession.sensorInfo))
                {
                    return false;
                }
                // StartTime is overwritten with the local time when recording begins, replacing
                // any file start time shown.
                StartTime = DateTime.Now.ToLocalTime().ToString();
                return true;
            }
            else
            {
                if (!filePath.EndsWith(".bng"))
                {
                    return false;
                } //File named incorrectly. Add bng extension
                _miniPingWriter = new MiniPingWriterClass();
                if (!_miniPingWriter.StartFile(filePath, AppContext.Connection.RealTimeSession.miniPingClient, AppContext.Connection.RealTimeSession.sensorInfo)) 
                {
                    return false;
                }
                StartTime = DateTime.Now.ToLocalTime().ToString();
                return true;
            }    
        }

        /// <summary>
        /// Stops recording
        /// </summary>
        public bool StopRecording()
        {
            // Does nothing without a writer and always returns true. The writer is closed if open.
            // The reference is dropped only when it still reports open after CloseFile, so a
            // closed writer is kept for StartRecording to reuse.
            if(_miniPingWriter != null) {
                if (_miniPingWriter.IsOpen)
                {
                    _miniPingWriter.CloseFile();
                }

                if (_miniPingWriter.IsOpen)
                {
                    _miniPingWriter = null;
                }

                RecordedPings = Lang.BeamCheck_RecordFile;
            }
            return true;    
        }

        /// <summary>
        /// Sets the filSelection grid if file was loaded
        /// </summary>
        public void SetFileSelectionGrid(Grid grid)
        {
            // A null grid clears the reference without touching any rows. Otherwise one row of
            // controls is added per dictionary entry at row i + 1, leaving row 0 as it is. Columns
            // 0 to 12 hold the checkbox, file name, serial number, frequency, range offset, range
            // scale, pulse length, both ping delays, sample-rate mode, depth, pitch and roll.
            if (grid == null)
            {
                FileSelectionGrid = null;
                return;
            }
            else
            {
                FileSelectionGrid = grid;
                FileSelectionGrid.Margin = new Thickness(10);
                FileSelectionGrid.ShowGridLines = true;

                if (LoadedFilesDictionary != null)
                {
                    // ElementAt(i) walks the dictionary from its start on every call, so the rows
                    // follow the dictionary's enumeration order.
                    for (int i = 0; i < LoadedFilesDictionary.Count; i++)
                    {
                        RowDefinition rowDefinition = new RowDefinition();
                        FileSelectionGrid.RowDefinitions.Add(rowDefinition);

                        CheckBox fileSelectionCheckbox = new CheckBox();
                        Grid.SetRow(fileSelectionCheckbox, i+1);
                        Grid.SetColumn(fileSelectionCheckbox, 0);
                        // The checkbox carries the dictionary key in Tag so the handlers can
                        // update the right entry. IsChecked is set before the handlers are
                        // attached, so the initial value does not trigger a reload.
                        fileSelectionCheckbox.Tag = LoadedFilesDictionary.ElementAt(i).Key;
                        fileSelectionCheckbox.IsChecked = LoadedFilesDictionary.ElementAt(i).Value;
                        fileSelectionCheckbox.Unchecked += HandleUnchecked;
                        fileSelectionCheckbox.Checked += HandleCheck;
                        fileSelectionCheckbox.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
     
                        TextBlock newFileName = new TextBlock();
                        // The visible name is the key turned back by
                        // ConvertUsableFileNameBackToOriginal, so it shows the file name without
                        // its folder.
                        newFileName.Text = ConvertUsableFileNameBackToOriginal(LoadedFilesDictionary.ElementAt(i).Key);
                        newFileName.TextAlignment = TextAlignment.Left;
                        newFileName.MinWidth = 25; //random #
                        newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                        Grid.SetRow(newFileName, i+1);
                        Grid.SetColumn(newFileName, 1);


                        FileSelectionGrid.Children.Add(fileSelectionCheckbox);
                        FileSelectionGrid.Children.Add(newFileName);

                        if (BeamData != null)
                        {
                            string dictionaryFileName = ConvertUsableFileNameBackToOriginal(LoadedFilesDictionary.ElementAt(i).Key);

                            // Matching is by substring of each record's stored path, and the first
                            // hit is used. When no record matches, the row shows only the checkbox
                            // and the name.
                            ChannelCheckBeamData beamData = BeamData.Find(bd => bd.FileName.Contains(dictionaryFileName));

                            if (beamData != null)
                            {
                                // create grid with beamdata at beamdata.c3headsN
                                newFileName = new TextBlock();
                                newFileName.Text = beamData.SerialNumber;
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 2);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.SystemFrequency).ToString();
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 3);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                // Range offset and scale are passed through ConvertFromBaseUnit
                                // here and shown with two decimals.
                                newFileName.Text = (PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(beamData.RangeOffset)).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 4);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(beamData.RangeScale)).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 5);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.PulseLength).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 6);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.PingDelayBeam1).ToString();
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 7);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.PingDelayBeam2).ToString();
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 8);
                                FileSelectionGrid.Children.Add(newFileName);

                                // The mode stays Custom unless the frequency is within 1 of 1500
                                // or 3000 and both delays are within 0.010 of the pair checked for
                                // it. For example, frequency 1500.4 with delays 40.005 and 39.998
                                // gives Reduced, while delays of 22 and 40 stay Custom.
                                IqSampleRateMode iqSampleRateMode = IqSampleRateMode.Custom;

                                if (Math.Abs(beamData.SystemFrequency - 1500.0) < 1.0)
                                {
                                    if ((Math.Abs(beamData.PingDelayBeam1 - 22) < .010) && (Math.Abs(beamData.PingDelayBeam2 - 22) < .010))
                                    {
                                        iqSampleRateMode = IqSampleRateMode.Default;
                                    }
                                    if ((Math.Abs(beamData.PingDelayBeam1 - 40) < .010) && (Math.Abs(beamData.PingDelayBeam2 - 40) < .010))
                                    {
                                        iqSampleRateMode = IqSampleRateMode.Reduced;
                                    }
                                }

                                if (Math.Abs(beamData.SystemFrequency - 3000.0) < 1.0)
                                {
                                    if ((Math.Abs(beamData.PingDelayBeam1 - 6) < .010) && (Math.Abs(beamData.PingDelayBeam2 - 6) < .010))
                                    {
                                        iqSampleRateMode = IqSampleRateMode.Default;
                                    }
                                    if ((Math.Abs(beamData.PingDelayBeam1 - 12) < .010) && (Math.Abs(beamData.PingDelayBeam2 - 12) < .010))
                                    {
                                        iqSampleRateMode = IqSampleRateMode.Reduced;
                                    }
                                }

                                newFileName = new TextBlock();
                                newFileName.Text = IqSampleRateModeTranslator.Translate(iqSampleRateMode);
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 9);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.AverageDepth).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 10);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.AveragePitch).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 11);
                                FileSelectionGrid.Children.Add(newFileName);

                                newFileName = new TextBlock();
                                newFileName.Text = (beamData.AverageRoll).ToString("F2");
                                newFileName.TextAlignment = TextAlignment.Center;
                                newFileName.MinWidth = 25; //random #
                                newFileName.Margin = new Thickness(3); //random # but matching margin in resource file (poc)
                                Grid.SetRow(newFileName, i + 1);
                                Grid.SetColumn(newFileName, 12);
                                FileSelectionGrid.Children.Add(newFileName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// handles file selection from file list
        /// </summary>
        void HandleUnchecked(object sender, RoutedEventArgs e)
        {
            // Refuses to leave every file unchecked: if no true entry remains, the entry and the
            // box are set back. Re-checking the box raises Checked, so HandleCheck reloads once
            // and this handler then reloads again.
            CheckBox fileCheckBox = (CheckBox)sender;
            LoadedFilesDictionary[(string)fileCheckBox.Tag] = false;
            if (!LoadedFilesDictionary.ContainsValue(true))
            {
                LoadedFilesDictionary[(string)fileCheckBox.Tag] = true;
                fileCheckBox.IsChecked = true;
            }
            UpdateChartsAndData();
        }

        /// <summary>
        /// handles file selection from file list
        /// </summary>
        void HandleCheck(object sender, RoutedEventArgs e)
        {
            CheckBox fileCheckBox = (CheckBox)sender;
            // Marks the file for loading and reloads every checked file.
            LoadedFilesDictionary[(string)fileCheckBox.Tag] = true;
            UpdateChartsAndData();
        }

        /// <summary>
        /// Provides a reference to the rendered chart.
        /// </summary>
        public void SetChart(ChartPlotter chart)
        {
            // Null detaches the plotter. Assigning a second non-null chart without detaching first
            // throws. Layers are rebuilt at once, and SetChart2 rebuilds them again, because
            // RecreateLayers needs Chart before it touches Chart2.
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
        /// Provides a reference to the rendered chart.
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
        /// Updates the beam data with the newly loaded file data
        /// </summary>
        public void UpdateChart(string fileName)
        {
            // Without a data session, only the accumulator is cleared.
            if (_dataSession == null)
            {
                _pingData.Reset();

                return;
            }

            // After Reset, either a non-zero PingsAccumulated or a missing ping info ends the
            // method before any beam record is built.
            if (_pingData != null)
            {
                _pingData.Reset();
                if (_pingData.PingsAccumulated > 0)
                    return;
                if (_pingInfo == null)
                    return;

            }

            // Records for this same path are dropped before new ones are added, so reloading a
            // file replaces its beams rather than duplicating them. Records from other files stay.
            if (BeamData.Count > 0)
            {
                List<ChannelCheckBeamData> tempNewBeamData = new List<ChannelCheckBeamData>();
                foreach (ChannelCheckBeamData data in BeamData)
                {
                    if (data.FileName != fileName)
                        tempNewBeamData.Add(data);
                }
                BeamData = tempNewBeamData;

            }

            // noDiag selects the single-table mini-ping path. beams starts at 5 there and drops to
            // 2 or 3 for diagnostic files. The averages start as NaN, so a failed read shows as
            // NaN.
            bool noDiag = true;
            int beams = 5;
            Point[][] figures = null;
            BeamCheckDataPerBeam[] newData = null;
            MiniPingConfig miniPingConfig = new MiniPingConfigClass();
            AverageDepth = Double.NaN;
            AveragePitch = Double.NaN;
            AverageRoll = Double.NaN;

            // A single-table file holds mini pings: the ping layout and configuration come from
            // the sensor structures. Averaging is set to Enabled just before the check, so pings
            // from FirstAverageSample to the end of the table are averaged. For example,
            // FirstAverageSample 1 over 50 samples averages rows 0 through 49.
            if (_dataSession.TableCount == 1)
            {
                IsDiagnosticData = false;
                Averaging = Averaging.Enabled;
                _pingInfo = new MiniPingInfoClass();
                YssSensorInfo sensorInfo = _dataSession.SensorInfo;
                _pingInfo.ReadFromStructure(sensorInfo.Structures["MiniPingInfo3"], sensorInfo.Structures["MiniPingSysInfo"]);
                miniPingConfig.ReadFromStructure(sensorInfo.Structures["MiniPingConfig3"]);

                if (Averaging == Averaging.Enabled)
                {
                    _pingData.AverageData(_pingInfo, _beamCheckTable, FirstAverageSample - 1, _beamCheckTable.SampleCount - FirstAverageSample + 1);
                }
                else
                {
                    _pingData.Accumulate(_pingInfo, _beamCheckTable.get_Samples((uint)CurrentSample - 1));
                }
                var sampleTime = (DateTime)(_beamCheckTable.GetColumn("SampleTime"))[(uint)CurrentSample - (uint)1];

                // The amplitude ceiling is 10% above the largest converted peak among beams 0, 1
                // and 4.
                MaxAmp = (int)(1.1 * Math.Max(Math.Max(ConvertAmp(_pingData.Stats[0].ampMax), ConvertAmp(_pingData.Stats[1].ampMax)), ConvertAmp(_pingData.Stats[4].ampMax)));
                
                // SNR per beam is (converted amplitude − noise level) × scale + offset. For
                // example, a converted peak of 135.4 with noise 40, scale 0.14 and offset 0 gives
                // 13.36.
                double maxSnr1 = (ConvertAmp(_pingData.Stats[0].ampMax) - _pingData.Stats[(uint)0].noiseLevel) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                double maxSnr2 = (ConvertAmp(_pingData.Stats[1].ampMax) - _pingData.Stats[(uint)1].noiseLevel) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];
                double maxSnr3 = (ConvertAmp(_pingData.Stats[4].ampMax) - _pingData.Stats[(uint)4].noiseLevel) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];
                double minSnr1 = (ConvertAmp(_pingData.Stats[0].ampMin) - _pingData.Stats[(uint)0].noiseLevel) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                double minSnr2 = (ConvertAmp(_pingData.Stats[1].ampMin) - _pingData.Stats[(uint)1].noiseLevel) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];
                double minSnr3 = (ConvertAmp(_pingData.Stats[4].ampMin) - _pingData.Stats[(uint)4].noiseLevel) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];

                // The SNR range is padded: the maximum by 2% and the minimum by 10% away from
                // zero. A minimum of −10 becomes −11 and a minimum of 10 becomes 9. A maximum
                // under 1 falls back to 5, subject to the MaxSnr setter keeping any larger earlier
                // value.
                MaxSnr = (int)Math.Round(1.02 * Math.Max(Math.Max(maxSnr1, maxSnr2), maxSnr3));
                MinSnr = (int)Math.Round(Math.Min(Math.Min(minSnr1, minSnr2), minSnr3));
                if (MinSnr < 0)
                {
                    MinSnr = (int)Math.Round(1.1 * MinSnr);
                }
                else
                {
                    MinSnr = (int)Math.Round(0.9 * MinSnr);
                }
                if (MaxSnr < 1)
                {
                    MaxSnr = 5;
                }
            }
            else
            {
                // Files with more than one table are read as diagnostic data from the Diagnostic
                // and FlowData tables. A Diagnostic table with no samples ends the method with
                // nothing added.
                noDiag = false;
                miniPingConfig = null;
                Averaging = Averaging.Enabled;
                IsDiagnosticData = true;
                YdfTable diagnosticTable = _dataSession.Tables["Diagnostic"];
                YdfTable flowTable = _dataSession.Tables["FlowData"];


                if (diagnosticTable.SampleCount <= 0) return;

                // Pitch, roll and depth are averaged over the whole flow table. A failure shows
                // its message and leaves the NaN values in place.
                try
                {
                    YdfColumn pitchColumn = flowTable.GetColumn("Pitch");
                    double[] tempPitch = (double[]) pitchColumn.ReadSafeArray(0, pitchColumn.Count, "");
                    YdfColumn rollColumn = flowTable.GetColumn("Roll");
                    double[] tempRoll = (double[]) rollColumn.ReadSafeArray(0, rollColumn.Count, "");
                    YdfColumn depthColumn = flowTable.GetColumn("Depth");
                    double[] tempDepth = (double[]) depthColumn.ReadSafeArray(0, depthColumn.Count, "");

                    AveragePitch = tempPitch.Average();
                    AverageRoll = tempRoll.Average();
                    AverageDepth = tempDepth.Average();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }

                // Instrument version 2207 or later adds a third diagnostic beam.
                if (_dataSession.SensorInfo.SystemInfo.InstrumentVersion >= 2207)
                {
                    beams = 3;
                }
                else
                {
                    beams = 2;
                }

                // Assigning CurrentSample here goes through its setter and re-enters
                // UpdateChartsAndData before this call continues. A sample past the end of the
                // table returns without building any records.
                if (CurrentSample < 1)
                {
                    CurrentSample = 1;
                }
                if (CurrentSample > diagnosticTable.SampleCount)
                {
                    return;
                }

                // Builds one BeamCheckDataPerBeam per beam from 0-based row CurrentSample − 1,
                // loading only the signal strength field.
                newData = (from i in Enumerable.Range(0, beams)
                			                 select new BeamCheckDataPerBeam(diagnosticTable, CurrentSample - 1, i,
                			                                                 ProfileFields.GetSingleFieldToLoad(
                			                               ProfileFields.SignalStrength))). // get the Amplitude data
                			ToArray();

                // Beams 0 and 1 must both have cells; otherwise nothing is built for this file.
                if ((newData[0].CellCount <= 0) || (newData[1].CellCount <= 0))
                {
                    return;
                }

                DateTime sampleTime = (DateTime)(diagnosticTable.GetColumn("SubSampleTime"))[(uint)CurrentSample - (uint)1];
                SampleTime = sampleTime;

                // Each figure pairs a raw signal-strength value (X) with its cell depth (Y), one
                // point per cell.
                figures = newData.Select((b, bi) => b.FieldValues[ProfileFields.SignalStrength.FieldIndex].Select(
                    (v, vi) => new Point(v, b.GetCellDepth(vi))).ToArray()).ToArray();
                
                // Use this for setting the Axis scale
                // Doing this before we display anything to self check that we are getting good data for the axis line;
                // This way, the user will see the refreshed Axis line at the same time as the resulting figures;

                double maxDbA = Double.IsNaN(figures[0].Max(
                    p => p.X)) ? 0 : ConvertAmp(figures[0].Max(
                    p => p.X));
                // For each of these extremes, a NaN result becomes 0; any other result goes
                // through ConvertAmp, so MaxAmp and the SNR limits are in converted units.
                double maxDbB = Double.IsNaN(figures[1].Max(
                    p => p.X)) ? 0 : ConvertAmp(figures[1].Max(
                    p => p.X));
                double minDbA = Double.IsNaN(figures[0].Min(
                    p => p.X)) ? 0 : ConvertAmp(figures[0].Min(
                    p => p.X));
                double minDbB = Double.IsNaN(figures[1].Min(
                    p => p.X)) ? 0 : ConvertAmp(figures[1].Min(
                    p => p.X));
                // MaxAmp is 2% above the larger converted peak of beams 0 and 1. The third beam
                // may raise it further below.
                MaxAmp = (int)(1.02 * Math.Max(maxDbA, maxDbB));

                AppContext.OpenFileOrConnectionDescription = AppContext.FilePath;
                // add zero beam check
                if (newData[0].CellSize == 0) newData[0].CellSize = newData[1].CellSize;
                // A beam reporting zero cell size borrows the other beam's size. If both are zero,
                // both stay zero.
                if (newData[1].CellSize == 0) newData[1].CellSize = newData[0].CellSize;


                // Noise levels come from table 0, one NoiseLevel column per beam index, with
                // column 4 feeding NoiseVb.
                YdfTable dataTable = _dataSession.Tables[0];
                YdfColumn sampleTimeColumnSl = dataTable.GetColumn("SampleTime");
                double[] sampleTimesSl = (double[])sampleTimeColumnSl.ReadSafeArray(0, sampleTimeColumnSl.Count, "");

                YdfColumn noiseColumnBeam0 = dataTable.GetColumn("NoiseLevel", 0);
                double[] noiseLevelsBeam0 = (double[])noiseColumnBeam0.ReadSafeArray(0, noiseColumnBeam0.Count, "");
                YdfColumn noiseColumnBeam1 = dataTable.GetColumn("NoiseLevel", 1);
                double[] noiseLevelBeam1 = (double[])noiseColumnBeam1.ReadSafeArray(0, noiseColumnBeam1.Count, "");
                YdfColumn noiseColumnVb = dataTable.GetColumn("NoiseLevel", 4);
                double[] noiseLevelVb = (double[])noiseColumnVb.ReadSafeArray(0, noiseColumnVb.Count, "");

                // figure out which noise levels to use from the sampleTime of the diagnostic/range data

                DateTime diagSampleTime = newData[0].SampleTime;
                // Sample times in table 0 are read as microsecond offsets added to a fixed base
                // DateTime. NaN or infinite offsets map to that base itself.
                DateTime dataSampleTime = new DateTime(2000, 1, 1, 0, 0, 0);
                int newSampleIndex = 0;
                DateTime sampleTimeSl = dataSampleTime;

                // Keeps the last row whose time is at or before the diagnostic sample time, and
                // defaults to row 0. For example, offsets of 0, 1 and 2 seconds with a diagnostic
                // time 1.5 s after the base pick row 1.
                for (int i = 0; i < sampleTimeColumnSl.Count; i++)
                {
                    if (GlobalUtilities.IsNaNOrInfinity(sampleTimesSl[i]))
                        sampleTimeSl = dataSampleTime;
                    else
                        sampleTimeSl = dataSampleTime.AddSeconds((sampleTimesSl[i] / 1000000));
                    if (diagSampleTime >= sampleTimeSl)
                    {
                        newSampleIndex = i;
                    }
                }

                // Noise levels are truncated to whole numbers on assignment, and those truncated
                // values feed the SNR figures below.
                NoiseBeam1 = (int)noiseLevelsBeam0[newSampleIndex];
                NoiseBeam2 = (int)noiseLevelBeam1[newSampleIndex];
                NoiseVb = (int)noiseLevelVb[newSampleIndex];

                // max SNR   
                double maxSnr1 = (maxDbA - NoiseBeam1) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                double maxSnr2 = (maxDbB - NoiseBeam2) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];
                double maxSnr3 = 0;

                double minSnr3 = 0;
                // The third beam's SNR uses the calibration in slot 4. MaxAmp is raised to 10%
                // above the larger of its current value and that beam's peak. Since MaxAmp already
                // holds 2% padding, a peak of 100 on beams 0 and 1 gives 102 and then 112.
                if (beams > 2)
                {
                    maxSnr3 = Double.IsNaN(figures[2].Max(p => p.X)) ? 0 :
                    (ConvertAmp(figures[2].Max(p => p.X)) - NoiseVb) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];
                    minSnr3 = Double.IsNaN(figures[2].Min(p => p.X)) ? 0 :
                        (ConvertAmp(figures[2].Min(p => p.X)) - NoiseVb) * SNR_SCALE_SL3G[4] + SNR_OFFSET_SL3G[4];
                    double maxDbVb = Double.IsNaN(figures[2].Max(p => p.X)) ? 0 : ConvertAmp(figures[2].Max(p => p.X));
                    MaxAmp = (int)(1.1 * Math.Max(MaxAmp, maxDbVb));
                }

                // IsBeam4Displayed decides whether the third beam widens the SNR range. With two
                // beams loaded, maxSnr3 and minSnr3 stay 0, and that 0 still enters the range when
                // the toggle is on.
                MaxSnr = (int)Math.Round(1.02 * Math.Max(Math.Max(maxSnr1, maxSnr2), maxSnr3));
                double minSnr1 = (minDbA - NoiseBeam1) * SNR_SCALE_SL3G[0] + SNR_OFFSET_SL3G[0];
                double minSnr2 = (minDbB - NoiseBeam2) * SNR_SCALE_SL3G[1] + SNR_OFFSET_SL3G[1];

                // min SNR
                if (IsBeam4Displayed)
                {
                    MaxSnr = (int)Math.Round(1.02 * Math.Max(Math.Max(maxSnr1, maxSnr2), maxSnr3));
                    MinSnr = (int)Math.Round(Math.Min(Math.Min(minSnr1, minSnr2), minSnr3));
                }
                else
                {
                    MaxSnr = (int)Math.Round(1.02 * Math.Max(maxSnr1, maxSnr2));
                    MinSnr = (int)Math.Round(Math.Min(minSnr1, minSnr2));
                }
                // Padding here is 2% in either direction: a minimum of −50 becomes −51 and a
                // minimum of 50 becomes 49.
                if (MinSnr < 0)
                {
                    MinSnr = (int)Math.Round(1.02 * MinSnr);
                }
                else
                {
                    MinSnr = (int)Math.Round(0.98 * MinSnr);
                }
                if (MaxSnr < 1)
                {
                    MaxSnr = 5;
                }
            }

            // Builds one ChannelCheckBeamData for each displayed beam below the beam count. Hidden
            // beams get null and are skipped when the records are appended.
            MiniPingBeamInfo beamInfo = new MiniPingBeamInfoClass();

            float[] convertedData = null;
            float convertedAzimuth = 0;
            float convertedElevation = 0;
            double convertedRangeOffset = 0.0;
            double convertedRangeScale = 0.0;
            double convertedPulseWidth = 0.0;
            float convertedSnrScale = 0;
            float convertedSnrOffset = 0;
            float convertedNoiseLevel = 0;
            ChannelCheckBeamData[] convertedBeamData = new ChannelCheckBeamData[5];
            double elevation = 0;
            for (int i = 0; i < beams; i++)
            {
                if (_isBeamDisplayed[i])
                {
                    // Mini-ping beams take their geometry from the ping info. Range offset and
                    // scale are multiplied by the cosine of the beam elevation, so an elevation of
                    // 0.436 rad scales them by about 0.906. Pulse width comes from beam 0's
                    // configuration in cm divided by 100, for every beam.
                    if (noDiag)
                    {
                        beamInfo = _pingInfo.get_BeamInfo((uint)i);
                        convertedData = ConvertAmpArray(_pingData.Amplitude((uint)i));
                        convertedAzimuth = _pingInfo.SysInfo.get_BeamAzimuth((uint)i);
                        convertedElevation = _pingInfo.SysInfo.get_BeamElevation((uint)i);
                        
                        elevation = Math.Cos(convertedElevation);
                        convertedRangeOffset = elevation * PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(beamInfo.RangeOffsetM);
                        convertedRangeScale = elevation * PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(beamInfo.RangeScaleM);
                        convertedPulseWidth = miniPingConfig.get_BeamConfig(0).PulseLengthInCm / 100.0;
                        convertedSnrScale = (float)SNR_SCALE_SL3G[i];
                        convertedSnrOffset = (float)SNR_OFFSET_SL3G[i];
                        convertedNoiseLevel = (float)_pingData.Stats[(uint)i].noiseLevel;
                        // For beams 0, 1 and 4 the noise level is truncated to a whole number;
                        // beams 2 and 3 keep the fractional value.
                        if (i == 0)
                        {
                            convertedNoiseLevel = (int)_pingData.Stats[0].noiseLevel;
                        }
                        if (i == 1)
                        {
                            convertedNoiseLevel = (int)_pingData.Stats[1].noiseLevel;
                        }
                        if (i == 4)
                        {
                            convertedNoiseLevel = (int)_pingData.Stats[4].noiseLevel;
                        }
                    }
                    else
                    {
                        // Diagnostic beams use fixed geometry: azimuth 0, elevation 25 degrees in
                        // radians (about 0.436), range offset of blanking distance plus one cell,
                        // and range scale of one cell. Beam index 2 takes its calibration from
                        // slot 4 and its noise from NoiseVb.
                        convertedData = GetAmpData(figures, i);
                        convertedAzimuth = 0.0f;
                        convertedElevation = (float)(25.0 * Math.PI / 180.0);    //deg to rad
                        convertedRangeOffset = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(newData[i].BlankingDistance + newData[i].CellSize);
                        convertedRangeScale = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(newData[i].CellSize);
                        convertedPulseWidth = PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(newData[i].PulseLength);
                        convertedSnrScale = (float)SNR_SCALE_SL3G[i == 2 ? 4 : i];
                        convertedSnrOffset = (float)SNR_OFFSET_SL3G[i == 2 ? 4 : i];
                        if (i == 0)
                        {
                            convertedNoiseLevel = NoiseBeam1;
                        }
                        if (i == 1)
                        {
                            convertedNoiseLevel = NoiseBeam2;
                        }
                        if (i == 2)
                        {
                            convertedNoiseLevel = NoiseVb;
                        }
                    }

                    // Each record also carries this file's serial number, start time, shared cell
                    // geometry, frequency, delays and averages, which SetFileSelectionGrid later
                    // shows per file.
                    convertedBeamData[i] = new ChannelCheckBeamData(fileName, IqSerialNumber, StartTime, i, convertedData, convertedElevation, convertedAzimuth,
                        convertedRangeOffset, convertedRangeScale, convertedSnrOffset, convertedSnrScale, convertedNoiseLevel,
                        CellSize, convertedPulseWidth, CellCount,
                        BlankingDistance, CellBegin, CellEnd, SystemFrequency, PingDelayBeam1, PingDelayBeam2,
                        AverageDepth, AveragePitch, AverageRoll);

                }
                else
                {
                    convertedBeamData[i] = null;
                }
            }
            // Only non-null slots are appended, so BeamData holds just the displayed beams, in
            // beam order.
            foreach (ChannelCheckBeamData convertedBeam in convertedBeamData)
            {
                if (convertedBeam != null)
                {
                    BeamData.Add(convertedBeam);
                }
            }
        }

        /// <summary>
        /// Converts a beam's raw X values with (x + ampOffset) / ampScale and writes 0 for NaN, so
        /// the array has no gaps. The depth values are not kept.
        /// </summary>
        private float[] GetAmpData(Point[][] inputAmp, int beam)
        {
            float[] tempAmpArray = new float[inputAmp[beam].Length];
            for (int i = 0; i < inputAmp[beam].Length; i++)
            {
                if (MathHelper.IsNaN(inputAmp[beam][i].X)) tempAmpArray[i] = 0;
                else
                {
                    tempAmpArray[i] = (float)((inputAmp[beam][i].X + ampOffset) / ampScale);
                }
            }
            return tempAmpArray;
        }

        /// <summary>
        /// Applies the same conversion to double input. Each result is narrowed to float before
        /// being stored, so it carries only single precision.
        /// </summary>
        private double[] ConvertAmpArray(double[] inputAmpArray)
        {
            double[] tempAmpArray = new double[inputAmpArray.Length];
            for (int i = 0; i < inputAmpArray.Length; i++)
            {
                if (MathHelper.IsNaN(inputAmpArray[i])) tempAmpArray[i] = 0;
                else
                {
                    tempAmpArray[i] = (float)((inputAmpArray[i] + ampOffset) / ampScale);
                }
            }
            return tempAmpArray;
        }

        /// <summary>
        /// Scalar form of the conversion; unlike the array forms, NaN passes straight through. For
        /// example, 0 gives 62.25 / 1.1982 ≈ 51.95.
        /// </summary>
        private double ConvertAmp(double inputAmp)
        {
            return (inputAmp + ampOffset) / ampScale;
        }

        private float ConvertAmp(float inputAmp)
        {
            return (inputAmp + (float)ampOffset) / (float)ampScale;
        }

        /// <summary>
        /// Float version of the array conversion, again mapping NaN to 0.
        /// </summary>
        private float[] ConvertAmpArray(float[] inputAmpArray)
        {
            float[] tempAmpArray = new float[inputAmpArray.Length];
            for (int i = 0; i < inputAmpArray.Length; i++)
            {
                if (Single.IsNaN(inputAmpArray[i])) tempAmpArray[i] = 0;
                else
                {
                    tempAmpArray[i] = (float)((inputAmpArray[i] + ampOffset) / ampScale);
                }
            }
            return tempAmpArray;
        }

        /// <summary>
        /// Clears the graph's existing elements and creates one to our needs.
        /// </summary>
        private void RecreateLayers()
        {
            // Only children implementing ICustomGraph are removed; other plotter children stay.
            // The ToList snapshot lets the loop remove items from the collection it reads. Without
            // Chart nothing happens. Without Chart2 the first chart is rebuilt but no repaint is
            // scheduled.
            if (Chart == null) return;
            foreach (ICustomGraph item in Chart.Children.OfType<ICustomGraph>().ToList())
            {
                Chart.Children.Remove(item);
            }

            Chart.Children.Add(new ChannelCheckGraph(this, ChannelCheckAxisLabelEnum.SNR));
            
            if (Chart2 == null) return;
            foreach (ICustomGraph item in Chart2.Children.OfType<ICustomGraph>().ToList())
            {
                Chart2.Children.Remove(item);
            }
            Chart2.Children.Add(new ChannelCheckGraph(this, ChannelCheckAxisLabelEnum.Amplitude));

            ScheduleRefreshChart();
        }

        public void RecreateChart1()
        {
            // Rebuilds only the SNR chart's graph and schedules no repaint; ScheduleRefreshChart
            // must follow if one is wanted.
            if (Chart == null) return;
            foreach (ICustomGraph item in Chart.Children.OfType<ICustomGraph>().ToList())
            {
                Chart.Children.Remove(item);
            }

            Chart.Children.Add(new ChannelCheckGraph(this, ChannelCheckAxisLabelEnum.SNR));
        }

        public void RecreateChart2()
        {
            // Rebuilds only the amplitude chart's graph, also without scheduling a repaint.
            if (Chart2 == null) return;
            foreach (ICustomGraph item in Chart2.Children.OfType<ICustomGraph>().ToList())
            {
                Chart2.Children.Remove(item);
            }
            Chart2.Children.Add(new ChannelCheckGraph(this, ChannelCheckAxisLabelEnum.Amplitude));
        }
        
        /// <summary>
        /// removes unusable characters like ' ' and '.' from the file name and prefixes it... Used for Dictionary.Key
        /// </summary>
        public string ConvertToUsableFileName(string fileName)
        {
            string newFileName;
            // Keeps only the file name, prefixes F and replaces spaces with three underscores and
            // dots with two. For example, "My file.sl" becomes "FMy___file__sl". Because the
            // folder is dropped, equal names from different folders produce the same key.
            newFileName = "F" + Path.GetFileName(fileName).Replace(" ","___").Replace(".","__");
            return newFileName;
        }
        /// <summary>
        /// replaces characters... indicates file origin for convertToUsableFileName
        /// </summary>
        public string ConvertUsableFileNameBackToOriginal(string usableFileName)
        {
            string converted;
            // Drops the first character and reverses the replacements, triple underscores before
            // double. "FMy___file__sl" returns "My file.sl". A name that already held a run of two
            // underscores comes back with a dot there.
            converted = usableFileName.Remove(0,1).Replace("___", " ").Replace("__", ".");
            return converted;
        }


        /// <summary>
        /// Schedules a repaint of every graph on both charts.
        /// </summary>
        public void ScheduleRefreshChart()
        {
            // Without Chart neither chart is refreshed, even if Chart2 is set.
            if (Chart == null)
                return;

            foreach (ICustomGraph graph in Chart.Children.OfType<ICustomGraph>())
            {
                graph.ScheduleRefreshGraph();
            }
           
            if (Chart2 == null)
                return;
            foreach (ICustomGraph graph in Chart2.Children.OfType<ICustomGraph>())
            {
                graph.ScheduleRefreshGraph();
            }
        }

        /// <summary>
        /// Identifies whether the displayed data is side looking
        /// </summary>
        public bool IsSideLooking
        {
            get { return _isSideLooking; }
            set
            {
                if (_isSideLooking == value)
                    return;

                _isSideLooking = value;
                NotifyPropertyChanged("IsSideLooking");
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Repeated calls do nothing after the first. The stop request goes to the real-time
            // mini-ping client only when a timer exists, and an active recording is closed through
            // StopRecording.
            if (_disposed)
                return;
            _disposed = true;

            if (_dispatcherTimer != null)
            {
                if (_dispatcherTimer.IsEnabled == true)
                    _dispatcherTimer.Stop();

                AppContext.Connection.RealTimeSession.miniPingClient.SendStop();
            }

            if (_miniPingWriter != null)
            {
                StopRecording();
            }
        }

        #endregion
    }
}
