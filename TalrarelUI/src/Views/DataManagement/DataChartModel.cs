/*
 * Holds the display state of one chart in the data management view: visibility, x-axis mode,
 * automatic or manual scaling per side, manual and automatic Y and Z ranges, colors with their
 * list indices, a beam number and an array of line flags. The constructor takes its starting
 * values from the caller, looks up each color by its index in CommonColorList, and builds left and
 * right GraphConfigurationControlModel instances that are handed this chart as their owner. Most
 * setters ignore a value equal to the current one and otherwise raise NotifyPropertyChanged with
 * the property name. The automatic range setters store their value without notifying. Changing
 * visibility can make the owning DataManagementViewModel re-evaluate which fields need reading
 * from disk.
 */
using System;
using System.Drawing;
using System.Globalization;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// Model for a single chart, owned by a DataManagementViewModel and shared with its two graph
    /// configurations, which receive this instance when they are created.
    /// </summary>
    public sealed class DataChartModel : ControlModelBase
    {
        private bool _isVisible;
        private bool _isSampleNumberXAxis;

        /// <summary>
        /// All four scaling flags are set to true in the constructor, so a new chart starts in
        /// automatic mode on both sides for both axis and color scaling.
        /// </summary>
        private bool _useAutomaticLeftScaling;
        private bool _useAutomaticRightScaling;
        private bool _useAutomaticLeftColorScaling;
        private bool _useAutomaticRightColorScaling;

        /// <summary>
        /// Manual bounds are nullable and the constructor never assigns them, so they stay null
        /// until something sets a value through the public properties.
        /// </summary>
        private double? _leftYMin;
        private double? _leftYMax;
        private double? _leftZMin;
        private double? _leftZMax;

        private double? _rightYMin;
        private double? _rightYMax;
        private double? _rightZMin;
        private double? _rigthZMax;

        /// <summary>
        /// Automatic bounds are plain doubles that start at zero; their setters raise no change
        /// notification, unlike the manual bounds.
        /// </summary>
        private double _leftYAutoMin;
        private double _leftYAutoMax;
        private double _leftZAutoMin;
        private double _leftZAutoMax;

        private double _rightYAutoMin;
        private double _rightYAutoMax;
        private double _rightZAutoMin;
        private double _rigthZAutoMax;

        /// <summary>
        /// Each color is kept alongside its index in CommonColorList below; the constructor derives
        /// every color from the index passed in for it.
        /// </summary>
        private Color _colorMapMaxColor;
        private Color _colorMapMinColor;
        private Color _colorLeftParameter;
        private Color _colorRightParameter;

        private int _colorMapMaxColorIndex;
        private int _colorMapMinColorIndex;
        private int _colorLeftIndex;
        private int _colorRightIndex;
        private int _beamNumber;

        /// <summary>
        /// One flag per line, 128 in all, each false by default.
        /// </summary>
        private bool[] _lineOnOff = new bool[128];

        /// <summary>
        /// The base class gets the owning view model's Resolver, so every chart shares the resolver
        /// of the view model that created it.
        /// </summary>
        public DataChartModel(DataManagementViewModel dataManagementViewModel, int chartIndex,
            DisplayField displayFieldLeft, DisplayField displayFieldRight, bool isVisible,
            int minColorIndex, int maxColorIndex, int beamNumber, int leftParameterColorIndex,
            int rightParameterColorIndex)
            : base(dataManagementViewModel.Resolver)
        {
            DataManagementViewModel = dataManagementViewModel;
            ChartIndex = chartIndex;
            // The index is zero-based but the shown name is one-based, so chartIndex 0 yields the
            // localized chart label followed by " 1", with digits formatted invariantly.
            ChartName = Lang.DataManagement_Chart + " " + (chartIndex + 1).ToString(NumberFormatInfo.InvariantInfo);

            // The x-axis mode is copied once from the view model; later changes to either side are
            // not carried over by this class.
            _isSampleNumberXAxis = DataManagementViewModel.IsSampleNumberXAxis;
            _isVisible = isVisible;

            _useAutomaticLeftScaling = true;
            _useAutomaticRightScaling = true;
            _useAutomaticRightColorScaling = true;
            _useAutomaticLeftColorScaling = true;

            _colorMapMinColor = CommonColorList.GetColorByIndex(minColorIndex);
            _colorMapMaxColor = CommonColorList.GetColorByIndex(maxColorIndex);
            _colorLeftParameter = CommonColorList.GetColorByIndex(leftParameterColorIndex);
            _colorRightParameter = CommonColorList.GetColorByIndex(rightParameterColorIndex);

            _colorMapMaxColorIndex = maxColorIndex;
            _colorMapMinColorIndex = minColorIndex;
            _colorLeftIndex = leftParameterColorIndex;
            _colorRightIndex = rightParameterColorIndex;

            _beamNumber = beamNumber;
            _lineOnOff = LineOnOff;

            // Both configurations get this chart as owner; they must exist before IsVisible is
            // set, because its setter reads their DisplayField.
            LeftGraphConfiguration = new GraphConfigurationControlModel(this, displayFieldLeft);
            RightGraphConfiguration = new GraphConfigurationControlModel(this, displayFieldRight);
        }

        public DataManagementViewModel DataManagementViewModel { get; private set; }

        public int ChartIndex { get; private set; }

        public String ChartName { get; private set; }

        public GraphConfigurationControlModel LeftGraphConfiguration { get; private set; }

        public GraphConfigurationControlModel RightGraphConfiguration { get; private set; }

        /// <summary>
        /// Visibility also decides which fields the owning view model has to load, so a change here
        /// can reach beyond this chart.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Returning early on an unchanged value also skips the caching update, so setting
                // the same visibility again causes no disk work.
                if (_isVisible == value) { return; }
                _isVisible = value;
                NotifyPropertyChanged("IsVisible");
                //Need to update the fields being plotted, as empty fields can mean we only plot 1 or 2 
                //fields.  So this will determine if each field must be read from disk or can remain cached.
                if(LeftGraphConfiguration.DisplayField.FieldType != FieldType.System 
                    || RightGraphConfiguration.DisplayField.FieldType != FieldType.System)
                    DataManagementViewModel.UpdateFieldCachingRequirements();
            }
        }

        public bool IsSampleNumberXAxis
        {
            get { return _isSampleNumberXAxis; }
            set
            {
                if (_isSampleNumberXAxis == value) { return; }
                _isSampleNumberXAxis = value;
                NotifyPropertyChanged("IsSampleNumberXAxis");
            }
        }

        public bool UseAutomaticLeftScaling
        {
            get { return _useAutomaticLeftScaling; }
            set
            {
                if (_useAutomaticLeftScaling == value) { return; }
                _useAutomaticLeftScaling = value;
                NotifyPropertyChanged("UseAutomaticLeftScaling");
            }
        }

        public bool UseAutomaticLeftColorScaling
        {
            get { return _useAutomaticLeftColorScaling; }
            set
            {
                if (_useAutomaticLeftColorScaling == value) { return; }
                _useAutomaticLeftColorScaling = value;
                NotifyPropertyChanged("UseAutomaticLeftColorScaling");
            }
        }

        public bool UseAutomaticRightScaling
        {
            get { return _useAutomaticRightScaling; }
            set
            {
                if (_useAutomaticRightScaling == value) { return; }
                _useAutomaticRightScaling = value;
                NotifyPropertyChanged("UseAutomaticRightScaling");
            }
        }

        public bool UseAutomaticRightColorScaling
        {
            get { return _useAutomaticRightColorScaling; }
            set
            {
                if (_useAutomaticRightColorScaling == value) { return; }
                _useAutomaticRightColorScaling = value;
                NotifyPropertyChanged("UseAutomaticRightColorScaling");
            }
        }

        /// <summary>
        /// Comparison of nullable doubles counts two nulls as equal and null as different from any
        /// number, so clearing a bound from 0 to null still raises a notification.
        /// </summary>
        public double? LeftYMin
        {
            get { return _leftYMin; }
            set
            {
                if (_leftYMin == value) { return; }
                _leftYMin = value;
                NotifyPropertyChanged("LeftYMin");
            }
        }

        public double? LeftYMax
        {
            get { return _leftYMax; }
            set
            {
                if (_leftYMax == value) { return; }
                _leftYMax = value;
                NotifyPropertyChanged("LeftYMax");
            }
        }

        public double? LeftZMin
        {
            get { return _leftZMin; }
            set
            {
                if (_leftZMin == value) { return; }
                _leftZMin = value;
                NotifyPropertyChanged("LeftZMin");
            }
        }

        public double? LeftZMax
        {
            get { return _leftZMax; }
            set
            {
                if (_leftZMax == value) { return; }
                _leftZMax = value;
                NotifyPropertyChanged("LeftZMax");
            }
        }

        public double? RightYMin
        {
            get { return _rightYMin; }
            set
            {
                if (_rightYMin == value) { return; }
                _rightYMin = value;
                NotifyPropertyChanged("RightYMin");
            }
        }

        public double? RightYMax
        {
            get { return _rightYMax; }
            set
            {
                if (_rightYMax == value) { return; }
                _rightYMax = value;
                NotifyPropertyChanged("RightYMax");
            }
        }

        public double? RightZMin
        {
            get { return _rightZMin; }
            set
            {
                if (_rightZMin == value) { return; }
                _rightZMin = value;
                NotifyPropertyChanged("RightZMin");
            }
        }

        public double? RightZMax
        {
            get { return _rigthZMax; }
            set
            {
                if (_rigthZMax == value) { return; }
                _rigthZMax = value;
                NotifyPropertyChanged("RightZMax");
            }
        }

        /// <summary>
        /// No notification is raised here, so a bound view sees a new automatic bound only when it
        /// reads the property again for another reason.
        /// </summary>
        public double LeftYAutoMin
        {
            get { return _leftYAutoMin; }
            set
            {
                // Because NaN never equals itself, assigning NaN always passes this check and
                // overwrites the field.
                if (_leftYAutoMin == value) { return; }
                _leftYAutoMin = value;
            }
        }

        public double LeftYAutoMax
        {
            get { return _leftYAutoMax; }
            set
            {
                if (_leftYAutoMax == value) { return; }
                _leftYAutoMax = value;
            }
        }

        public double LeftZAutoMin
        {
            get { return _leftZAutoMin; }
            set
            {
                if (_leftZAutoMin == value) { return; }
                _leftZAutoMin = value;
            }
        }

        public double LeftZAutoMax
        {
            get { return _leftZAutoMax; }
            set
            {
                if (_leftZAutoMax == value) { return; }
                _leftZAutoMax = value;
            }
        }

        public double RightYAutoMin
        {
            get { return _rightYAutoMin; }
            set
            {
                if (_rightYAutoMin == value) { return; }
                _rightYAutoMin = value;
            }
        }

        public double RightYAutoMax
        {
            get { return _rightYAutoMax; }
            set
            {
                if (_rightYAutoMax == value) { return; }
                _rightYAutoMax = value;
            }
        }

        /// <summary>
        /// Stored silently like the other automatic bounds; the manual RightZMin above is the
        /// notifying counterpart.
        /// </summary>
        public double RightZAutoMin
        {
            get { return _rightZAutoMin; }
            set
            {
                if (_rightZAutoMin == value) {
                    return;
                }
                _rightZAutoMin = value;
            }
        }

        public double RightZAutoMax
        {
            get { return _rigthZAutoMax; }
            set
            {
                if (_rigthZAutoMax == value) {
                    return;
                }
                _rigthZAutoMax = value;
            }
        }

        /// <summary>
        /// Setting a color does not update its matching index property; index and color are stored
        /// independently.
        /// </summary>
        public Color ColorMapMaxColor
        {
            get { return _colorMapMaxColor; }
            set
            {
                // System.Drawing.Color equality also compares whether a color is named, so a named
                // color and an unnamed one with the same ARGB count as different and trigger a
                // notification.
                if (_colorMapMaxColor == value) { return; }
                _colorMapMaxColor = value;
                NotifyPropertyChanged("ColorMapMaxColor");
            }
        }

        public Color ColorMapMinColor
        {
            get { return _colorMapMinColor; }
            set
            {
                if (_colorMapMinColor == value) { return; }
                _colorMapMinColor = value;
                NotifyPropertyChanged("ColorMapMinColor");
            }
        }

        public Color ColorRightParameter
        {
            get { return _colorRightParameter; }
            set
            {
                if (_colorRightParameter == value) { return; }
                _colorRightParameter = value;
                NotifyPropertyChanged("ColorRightParameter");
            }
        }

        public Color ColorLeftParameter
        {
            get { return _colorLeftParameter; }
            set
            {
                if (_colorLeftParameter == value) { return; }
                _colorLeftParameter = value;
                NotifyPropertyChanged("ColorLeftParameter");
            }
        }

        /// <summary>
        /// Only the index changes here; ColorLeftParameter keeps its previous color unless it is
        /// set separately.
        /// </summary>
        public int ColorLeftIndex
        {
            get { return _colorLeftIndex; }
            set
            {
                if (_colorLeftIndex == value) { return; }
                _colorLeftIndex = value;
                NotifyPropertyChanged("ColorLeftIndex");
            }
        }

        public int ColorRightIndex
        {
            get { return _colorRightIndex; }
            set
            {
                if (_colorRightIndex == value) { return; }
                _colorRightIndex = value;
                NotifyPropertyChanged("ColorRightIndex");
            }
        }

        /// <summary>
        /// Unlike the minimum index setter, this one leaves ColorMapMaxColor as it was.
        /// </summary>
        public int ColorMapMaxColorIndex
        {
            get { return _colorMapMaxColorIndex; }
            set
            {
                if (_colorMapMaxColorIndex == value) { return; }
                _colorMapMaxColorIndex = value;
                NotifyPropertyChanged("ColorMapMaxColorIndex");
            }
        }

        /// <summary>
        /// Setting the minimum index also recomputes ColorMapMinColor from the shared color list,
        /// so both properties stay in step.
        /// </summary>
        public int ColorMapMinColorIndex
        {
            get { return _colorMapMinColorIndex; }
            set
            {
                if (_colorMapMinColorIndex == value) { return; }
                _colorMapMinColorIndex = value;
                NotifyPropertyChanged("ColorMapMinColorIndex");
                var colorList = CommonColorList.CommonColors;
                // The list is walked with an enumerator rather than an indexer, advancing one step
                // per position up to and including the target.
                var colorListEn = colorList.GetEnumerator();
                // Moving index plus one times lands on the element at that zero-based position:
                // for index 2 the loop calls MoveNext three times and stops on the third color.
                for (var i = 0; i <= _colorMapMinColorIndex; i++) { colorListEn.MoveNext(); }
                var c = colorListEn.Current;
                // The color is rebuilt from its components, giving an unnamed color; assigning it
                // through the property raises a second notification, for ColorMapMinColor, after
                // the one for the index.
                ColorMapMinColor = Color.FromArgb(c.A, c.R, c.G, c.B);
            }
        } 

        public int BeamNumber
        {
            get { return _beamNumber; }
            set
            {
                if (_beamNumber == value) { return; }
                _beamNumber = value;
                NotifyPropertyChanged("BeamNumber");
            }
        }

        /// <summary>
        /// The setter compares references, so changing entries of the current array raises no
        /// notification; only assigning a different array instance does.
        /// </summary>
        public bool[] LineOnOff
        {
            get { return _lineOnOff; }
            set
            {
                if (_lineOnOff == value) { return; }
                _lineOnOff = value;
                NotifyPropertyChanged("LineOnOff");
            }
        }
    }
}
