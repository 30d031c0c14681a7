/*
 * Backs the data-management screen. It loads a files database on a background task, groups the
 * files into folders by site name, settings file name or serial number with an optional operator
 * filter, and tracks which files the user has selected. Selected files feed a throttled
 * DisplayDataSet rebuild, the data grid column lists, six charts restored from AppSettings, a
 * single-sample profile view and color-map arrays built from thinned-out profiles. Scan completion
 * is posted back to GlobalConstants.Dispatcher, and ScheduleUpdateDisplayDataSet must run on that
 * thread. Beam and velocity visibility flags are pushed into both the profile element models and
 * every chart's element models, so ProfileElementsVisibility and Charts must exist before those
 * flags are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.BusinessLogic.FileStorage;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Framework.UI.Collections;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using FileInfo = Talrarel.BusinessLogic.FileStorage.FileInfo;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// View model for the data-management view. Most setters here call NotifyPropertyChanged only
    /// when the stored value actually changes. The exceptions are noted on those setters, and the
    /// color-map properties never notify at all.
    /// </summary>
    public sealed class DataManagementViewModel : ControlModelBase
    {
        /// <summary>
        /// Throttle interval for DisplayDataSet rebuilds: after one rebuild, another immediate
        /// rebuild is allowed only once 1000 ms have passed. The same constant also serves as the
        /// sort key given to every non-system field in the SortedForDisplay lists.
        /// </summary>
        private const Int32 ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds = 1000;

        /// <summary>
        /// Built by ScheduleUpdateDisplayDataSet from SelectedFiles. The color-map builders and
        /// GetMaxDepth read its samples and field maxima.
        /// </summary>
        private DisplayDataSet _displayDataSet;
        /// <summary>
        /// Read from AppSettings when the view model is created. The property setter pushes later
        /// changes into every chart.
        /// </summary>
        private Boolean _isSampleNumberXAxis = AppSettings.DataManagementIsSampleNumberXAxis;
        /// <summary>
        /// True when at least one column of the main grid is selected. Kept in step by the
        /// DataGridFieldsAll ItemChanged handler.
        /// </summary>
        private Boolean _isTableVisible;
        /// <summary>
        /// One flag per non-system display field, indexed by DisplayField.FieldIndex. True means a
        /// selected grid column or a visible chart needs that field. UpdateFieldCachingRequirements
        /// swaps in a whole new array rather than editing this one.
        /// </summary>
        private Boolean[] _nonSystemFieldsNeededForDisplay = new Boolean[DisplayFields.AllDisplayFieldsNoSystemFields.Count];
        private DataDisplayOrganization _dataDisplayOrganization = AppSettings.DataManagementDisplayOrganization;
        /// <summary>
        /// Starts as an empty collection so that code looping over Folders works before any scan
        /// has finished.
        /// </summary>
        private ReadOnlyCollection<FolderModel> _folders = new ReadOnlyCollection<FolderModel>(new FolderModel[0]);
        /// <summary>
        /// Built from the database's operator names once the scan finishes. Checking or unchecking
        /// an item runs OperatorsItemChanged.
        /// </summary>
        private NotifyItemsChangedObservableCollection<OperatorModel> _operators = new NotifyItemsChangedObservableCollection<OperatorModel>();
        public NotifyItemsChangedObservableCollection<DataGridFieldModel> _dataGridFieldsAll = new NotifyItemsChangedObservableCollection<DataGridFieldModel>();
        public NotifyItemsChangedObservableCollection<DataGridFieldModel> _dataGridFieldsAllSl = new NotifyItemsChangedObservableCollection<DataGridFieldModel>();
        public NotifyItemsChangedObservableCollection<DataGridFieldModel> _dataGridFieldsSlFlowPack = new NotifyItemsChangedObservableCollection<DataGridFieldModel>();
        public NotifyItemsChangedObservableCollection<FileModel> _selectedFiles = new NotifyItemsChangedObservableCollection<FileModel>();
        /// <summary>
        /// True when no operator filter applies. RefreshFolders then takes every file in the
        /// database.
        /// </summary>
        private Boolean _areAllOperatorsSelected = true;
        private String _operatorsButtonText = Lang.DataManagement_OperatorsAll;
        /// <summary>
        /// Set to true on the dispatcher thread after a scan, and nothing in this class sets it
        /// back to false.
        /// </summary>
        private Boolean _isFileScanFinished;
        private Boolean _isLoadingColormapData;
        private Boolean _areSelectedFilesDisplayed;
        /// <summary>
        /// Assigned by a background scan task and null until then. Both folder-refresh methods
        /// return early while it is null.
        /// </summary>
        private FilesDatabase _filesDatabase;
        /// <summary>
        /// Sample picked for the profile view. Null means no profile is computed.
        /// </summary>
        private Nullable<DisplaySample> _selectedSample;
        /// <summary>
        /// The ProfileField setter maps null to the none field. The constructor copies the
        /// AppSettings value in directly.
        /// </summary>
        private ProfileDisplayField _profileField;
        private ReadOnlyCollection<ProfileElementVisibilityModel> _profileElementsVisibility;
        private ProfileDataModel _profileDataModel;
        /// <summary>
        /// Starts as the depth label. UpdateProfileChartVerticalLabel switches it to the Y-location
        /// label.
        /// </summary>
        public String _profileChartVerticalLabel = Lang.Parameter_Depth + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
        /// <summary>
        /// Upper bound on the number of columns in each color map. Longer data sets are thinned to
        /// every Nth sample; GetColorMapData shows the arithmetic.
        /// </summary>
        private Int32 MaxNumberOfColorMapProfiles = 100;

        /// <summary>
        /// Color-map arrays hold one entry per sampled profile, and each entry holds two per-cell
        /// arrays. GetColorMapData, GetSnrData and GetAmpData replace them.
        /// </summary>
        public Collection<Double[][]> _colorMapVelocityData;
        public Collection<Double[][]> _colorMapSnrData;
        public Collection<Double[][]> _colorMapAmpData;
        public Collection<Double[][]> _colorMapCellLocation;
        public Collection<Int32> _colorMapSampleNumber;
        public Collection<DateTime> _colorMapSampleTime;

        /// <summary>
        /// Bounds found by the color-map builders. Velocity bounds are magnitudes of two
        /// components, and direction bounds are degrees after the heading offset is applied.
        /// </summary>
        public double _colorMapDataMaxVelocity;
        public double _colorMapDataMinVelocity;
        public double _colorMapDataMaxRange;

        public double _snrColorMapDataMax;
        public double _snrColorMapDataMin;

        public double _ampColorMapDataMax;
        public double _ampColorMapDataMin;

        public double _dirColorMapDataMaxDeg;
        public double _dirColorMapDataMinDeg;

        /// <summary>
        /// Element visibility flags. The beam flags map to element indices 0 to 4, and the four
        /// velocity flags map to indices 0 to 3 of the velocity XZ field.
        /// </summary>
        private Boolean _isBeam0Displayed;
        private Boolean _isBeam1Displayed;
        private Boolean _isBeam2Displayed;
        private Boolean _isBeam3Displayed;
        private Boolean _isBeam4Displayed;
        private Boolean _isCenterXVelocityDisplayed;
        private Boolean _isVerticalZVelcoityDisplayed;
        private Boolean _isLeftSideXVelcoityDisplayed;
        private Boolean _isRightSideXVelocityDisplayed;

        /// <summary>
        /// IsPlusUser is set when the scan finishes. IsSL and IsIQ follow the IqType of the
        /// currently selected files.
        /// </summary>
        private Boolean _isPlusUser;
        private Boolean _isSL;
        private Boolean _isIQ;

        public DataManagementViewModel(IResolver resolver)
            : base(resolver)
        {
            // Resolved first because the scan choice, the service-mode gating of grid fields and
            // RefreshProfileData all read AppContext.
            AppContext = Resolver.Resolve<AppContextModel>();
            // Stays empty when FilePath is null, so the substring test below simply fails.
            String fileName = "";
            if (AppContext.FilePath != null)
            {
                fileName = AppContext.FilePath.ToLower();
            }
            // Database mode scans the downloaded-files folder, and a file path containing
            // "many_files" in any letter case also chooses it. Otherwise an empty database is
            // built and files arrive through selection.
            if (AppSettings.LastDataViewWasDatabase || fileName.Contains("many_files"))
            {
                StartScan();
                AreSelectedFilesDisplayed = false;
            }
            else
            {
                StartSelectedFilesScan();
                AreSelectedFilesDisplayed = true;
            }

            // Column i takes its visibility from DataManagementGridFieldsVisibility[i], so that
            // array must follow the order of AllDisplayFields. Fields whose FieldType number is at
            // or above ServiceMode stay hidden unless service mode is on, which relies on the
            // enum's numeric order.
            DataGridFieldsAll = new NotifyItemsChangedObservableCollection<DataGridFieldModel>(
                DisplayFields.AllDisplayFields.Select(
                    (f, index) => new DataGridFieldModel(this, f, AppSettings.DataManagementGridFieldsVisibility[index] && (AppContext.IsServiceModeEnabled || (Int32)f.FieldType < (Int32)FieldType.ServiceMode)))
                        .ToArray());
            // Any column change recomputes whether at least one column is selected, and that
            // result drives the table's visibility.
            DataGridFieldsAll.ItemChanged += (sender, e) =>
                {
                    IsTableVisible = DataGridFieldsAll.Any(f => f.IsSelected);
                };
            // Set through the field rather than the property, so no change notification is raised
            // during construction.
            _isTableVisible = DataGridFieldsAll.Any(f => f.IsSelected);
            // Replaced before its handler is attached, so the handler belongs to the same
            // collection the rest of the class uses.
            SelectedFiles = new NotifyItemsChangedObservableCollection<FileModel>();
            SelectedFiles.ItemChanged += (sender, e) =>
            {
                // Only a change of a file's DeviceFileData triggers a rebuild. Other property
                // changes on a file are ignored.
                if (e.PropertyName == "DeviceFileData")
                {
                    ScheduleUpdateDisplayDataSet();
                }
            };
            // The last-update time is still default(DateTime) here, so this first call rebuilds at
            // once instead of starting the timer.
            ScheduleUpdateDisplayDataSet();

            List<DataChartModel> charts = new List<DataChartModel>();
            // Six charts are created, each restored from position i of the per-chart AppSettings
            // arrays. Those arrays therefore need at least six entries.
            for (Int32 i = 0; i < 6; i++)
            {
                charts.Add(new DataChartModel(
                    this,
                    i,
                    AppSettings.DataManagementLeftGraphFields[i],
                    AppSettings.DataManagementRightGraphFields[i],
                    AppSettings.DataManagementChartVisibility[i],
                    AppSettings.DataManagementColorMapMinColorIndex[i],
                    AppSettings.DataManagementColorMapMaxColorIndex[i],
                    AppSettings.DataManagementColorMapBeamNumber[i],
                    AppSettings.DataManagementColorLeftParameterIndex[i],
                    AppSettings.DataManagementColorRightParameterIndex[i]));
            }
            Charts = new ReadOnlyCollection<DataChartModel>(charts);
            // Must run after Charts is assigned, because it walks every chart to find the fields
            // the charts plot.
            UpdateFieldCachingRequirements();

            // _profileField must be set before ResetProfileElementsVisibility, which sizes the
            // element list from its ElementNames.
            _profileField = AppSettings.DataManagementProfileField;
            ResetProfileElementsVisibility();
            // The beam and velocity flags start false, so setting them true runs each setter. This
            // pushes visibility into the profile elements and charts created just above.
            InitizializeBeamAndVelocityElementsVisibility();
            // No sample is selected yet, so this leaves ProfileDataModel null.
            RefreshProfileData();

            // The SL grid reads the same DataManagementGridFieldsVisibility array as the main grid,
            // at each field's position in AllDisplayFields.
            DataGridFieldsAllSl = new NotifyItemsChangedObservableCollection<DataGridFieldModel>(
                DisplayFields.SlDisplayFields.Select(
                    (f, index) => new DataGridFieldModel(this, f, AppSettings.DataManagementGridFieldsVisibility[DisplayFields.AllDisplayFields.IndexOf(f)] && (AppContext.IsServiceModeEnabled || (Int32)f.FieldType < (Int32)FieldType.ServiceMode)))
                        .ToArray());

            // Flow-pack columns do not read saved visibility. Each one is visible exactly when
            // service mode is on or its type is below ServiceMode.
            DataGridFieldsSlFlowPack = new NotifyItemsChangedObservableCollection<DataGridFieldModel>(
                DisplayFields.SlDisplayFieldsFlowPack.Select(
                    (f, index) => new DataGridFieldModel(this, f, AppContext.IsServiceModeEnabled || (Int32)f.FieldType < (Int32)FieldType.ServiceMode))
                        .ToArray());
        }

        public AppContextModel AppContext { get; private set; }

        /// <summary>
        /// Set only by StopScan and never reset here. The scan task reads it through the lambda
        /// passed to FilesDatabase.
        /// </summary>
        public Boolean IsFileScanCanceled { get; private set; }

        /// <summary>
        /// The setter notifies even when the value is unchanged. The constructor sets it once,
        /// after choosing the kind of scan.
        /// </summary>
        public Boolean AreSelectedFilesDisplayed
        {
            get
            {
                return _areSelectedFilesDisplayed;
            }
            set
            {
                _areSelectedFilesDisplayed = value;
                NotifyPropertyChanged("AreSelectedFilesDisplayed");
            }
        }

        /// <summary>
        /// Replaced as a whole when the scan finishes. OperatorsItemChanged is attached to the new
        /// collection at that point.
        /// </summary>
        public NotifyItemsChangedObservableCollection<OperatorModel> Operators
        {
            get
            {
                return _operators;
            }
            private set
            {
                if (_operators == value)
                {
                    return;
                }
                _operators = value;
                NotifyPropertyChanged("Operators");
            }
        }

        /// <summary>
        /// True when none or all operators are checked. OperatorsItemChanged computes it.
        /// </summary>
        public Boolean AreAllOperatorsSelected
        {
            get
            {
                return _areAllOperatorsSelected;
            }
            private set
            {
                if (_areAllOperatorsSelected == value)
                {
                    return;
                }
                _areAllOperatorsSelected = value;
                NotifyPropertyChanged("AreAllOperatorsSelected");
            }
        }

        public String OperatorsButtonText
        {
            get
            {
                return _operatorsButtonText;
            }
            private set
            {
                if (_operatorsButtonText == value)
                {
                    return;
                }
                _operatorsButtonText = value;
                NotifyPropertyChanged("OperatorsButtonText");
            }
        }

        /// <summary>
        /// Only updates the backing field. The ProfileChartVerticalLabel setter raises the
        /// notification.
        /// </summary>
        public void UpdateProfileChartVerticalLabel()
        {
            _profileChartVerticalLabel = Lang.Parameter_YLocation + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
        }

        public String ProfileChartVerticalLabel
        {
            get
            {
                return _profileChartVerticalLabel;
            }
            // Any assigned value is discarded: the setter switches the label to the Y-location
            // text and then notifies.
            set
            {
                UpdateProfileChartVerticalLabel();
                NotifyPropertyChanged("ProfileChartVerticalLabel");
            }
        }

        public ReadOnlyCollection<FolderModel> Folders
        {
            get
            {
                return _folders;
            }
            private set
            {
                if (_folders == value)
                {
                    return;
                }
                _folders = value;
                NotifyPropertyChanged("Folders");
            }
        }

        public NotifyItemsChangedObservableCollection<FileModel> SelectedFiles
        {
            get
            {
                return _selectedFiles;
            }
            private set
            {
                if (_selectedFiles == value)
                {
                    return;
                }
                _selectedFiles = value;
                NotifyPropertyChanged("SelectedFiles");
            }
        }

        /// <summary>
        /// The ItemChanged handler from the constructor is attached to the collection built there,
        /// not to one assigned later through this setter.
        /// </summary>
        public NotifyItemsChangedObservableCollection<DataGridFieldModel> DataGridFieldsAll
        {
            get
            {
                return _dataGridFieldsAll;
            }
            set
            {
                if (_dataGridFieldsAll == value)
                {
                    return;
                }
                _dataGridFieldsAll = value;
                NotifyPropertyChanged("DataGridFieldsAll");
            }
        }

        /// <summary>
        /// Unlike DataGridFieldsAll, this setter and the flow-pack setter raise no change
        /// notification.
        /// </summary>
        public NotifyItemsChangedObservableCollection<DataGridFieldModel> DataGridFieldsAllSl
        {
            get
            {
                return _dataGridFieldsAllSl;
            }
            set
            {
                if (_dataGridFieldsAllSl == value)
                {
                    return;
                }
                _dataGridFieldsAllSl = value;
            }
        }

        public NotifyItemsChangedObservableCollection<DataGridFieldModel> DataGridFieldsSlFlowPack
        {
            get
            {
                return _dataGridFieldsSlFlowPack;
            }
            set
            {
                if (_dataGridFieldsSlFlowPack == value)
                {
                    return;
                }
                _dataGridFieldsSlFlowPack = value;
            }
        }

        /// <summary>
        /// System fields sort by FieldIndex, while every other field gets the key 1000. Non-system
        /// fields therefore follow any system field whose index is lower, and ties are broken by
        /// DisplayName. Example: system fields with indexes 0 and 3 come first, then the remaining
        /// fields from A to Z.
        /// </summary>
        public IEnumerable<DataGridFieldModel> SortedForDisplayDataGridFieldsAll
        {
            get
            {
                return DataGridFieldsAll.OrderBy(f => f.DisplayField.FieldType == FieldType.System ? f.DisplayField.FieldIndex : ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds).ThenBy(f => f.DisplayField.DisplayName).ToArray();
            }
        }

        public IEnumerable<DataGridFieldModel> SortedForDisplayDataGridFieldsAllSl
        {
            get
            {
                return DataGridFieldsAllSl.OrderBy(f => f.DisplayField.FieldType == FieldType.System ? f.DisplayField.FieldIndex : ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds).ThenBy(f => f.DisplayField.DisplayName).ToArray();
            }
        }

        public IEnumerable<DataGridFieldModel> SortedForDisplayDataGridFieldsAllSlFlowPack
        {
            get
            {
                return DataGridFieldsSlFlowPack.OrderBy(f => f.DisplayField.FieldType == FieldType.System ? f.DisplayField.FieldIndex : ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds).ThenBy(f => f.DisplayField.DisplayName).ToArray();
            }
        }

        /// <summary>
        /// The sorted list restricted to fields with ShowInDataTable set.
        /// </summary>
        public IEnumerable<DataGridFieldModel> SortedForDisplayDataGridFieldsStandardAndElite
        {
            get
            {
                return SortedForDisplayDataGridFieldsAll.Where(f => f.DisplayField.ShowInDataTable).ToArray();
            }
        }

        /// <summary>
        /// Keeps fields whose FieldType number is at or below Standard, again relying on the enum's
        /// numeric order.
        /// </summary>
        public IEnumerable<DataGridFieldModel> SortedForDisplayDataGridFieldsStandard
        {
            get
            {
                return SortedForDisplayDataGridFieldsAll.Where(f => (Int32)f.DisplayField.FieldType <= (Int32)FieldType.Standard).ToArray();
            }
        }

        /// <summary>
        /// The color-map setters are private and raise no notification, so views read these
        /// properties after calling the matching Get method.
        /// </summary>
        public Collection<Double[][]> ColorMapVelocityData
        {
            get
            {
                return _colorMapVelocityData;
            }

            private set
            {
                _colorMapVelocityData = value;
            }
        }

        public Collection<Double[][]> ColorMapSnrData
        {
            get
            {
                return _colorMapSnrData;
            }

            private set
            {
                _colorMapSnrData = value;
            }
        }

        public Collection<Double[][]> ColorMapAmpData
        {
            get
            {
                return _colorMapAmpData;
            }

            private set
            {
                _colorMapAmpData = value;
            }
        }

        public Collection<Double[][]> ColorMapCellLocation
        {
            get
            {
                return _colorMapCellLocation;
            }

            private set
            {
                _colorMapCellLocation = value;
            }
        }

        public Collection<Int32> ColorMapSampleNumber
        {
            get
            {
                return _colorMapSampleNumber;
            }

            private set
            {
                _colorMapSampleNumber = value;
            }
        }

        public Collection<DateTime> ColorMapSampleTime
        {
            get
            {
                return _colorMapSampleTime;
            }

            private set
            {
                _colorMapSampleTime = value;
            }
        }

        /// <summary>
        /// The bound setters skip equal values but never notify.
        /// </summary>
        public Double SnrColorMapDataMax
        {
            get
            {
                return _snrColorMapDataMax;
            }

            private set
            {
                if (_snrColorMapDataMax == value)
                {
                    return;
                }

                _snrColorMapDataMax = value;
            }
        }

        public Double SnrColorMapDataMin
        {
            get
            {
                return _snrColorMapDataMin;
            }

            private set
            {
                if (_snrColorMapDataMin == value)
                {
                    return;
                }

                _snrColorMapDataMin = value;
            }
        }

        public Double AmpColorMapDataMax
        {
            get
            {
                return _ampColorMapDataMax;
            }

            private set
            {
                if (_ampColorMapDataMax == value)
                {
                    return;
                }

                _ampColorMapDataMax = value;
            }
        }

        public Double AmpColorMapDataMin
        {
            get
            {
                return _ampColorMapDataMin;
            }

            private set
            {
                if (_ampColorMapDataMin == value)
                {
                    return;
                }

                _ampColorMapDataMin = value;
            }
        }

        public Double ColorMapDataMaxVelocity
        {
            get
            {
                return _colorMapDataMaxVelocity;
            }

            private set
            {
                if (_colorMapDataMaxVelocity == value)
                {
                    return;
                }

                _colorMapDataMaxVelocity = value;
            }
        }

        /// <summary>
        /// Public setter. The color-map builders read this as their starting depth limit but never
        /// write back to it.
        /// </summary>
        public Double ColorMapDataMaxRange
        {
            get
            {
                return _colorMapDataMaxRange;
            }
            set
            {
                if (_colorMapDataMaxRange == value)
                {
                    return;
                }

                _colorMapDataMaxRange = value;
            }
        }

        public Double ColorMapDataMinVelocity
        {
            get
            {
                return _colorMapDataMinVelocity;
            }

            private set
            {
                if (_colorMapDataMinVelocity == value)
                {
                    return;
                }

                _colorMapDataMinVelocity = value;
            }
        }

        public Double DirColorMapDataMaxDeg
        {
            get
            {
                return _dirColorMapDataMaxDeg;
            }

            private set
            {
                if (_dirColorMapDataMaxDeg == value)
                {
                    return;
                }

                _dirColorMapDataMaxDeg = value;
            }
        }

        public Double DirColorMapDataMinDeg
        {
            get
            {
                return _dirColorMapDataMinDeg;
            }

            private set
            {
                if (_dirColorMapDataMinDeg == value)
                {
                    return;
                }

                _dirColorMapDataMinDeg = value;
            }
        }

        public Boolean IsPlusUser
        {
            get
            {
                return _isPlusUser;
            }
            set
            {
                if (_isPlusUser == value)
                {
                    return;
                }
                _isPlusUser = value;
                NotifyPropertyChanged("IsPlusUser");
            }
        }

        public Boolean IsSL
        {
            get
            {
                return _isSL;
            }
            set
            {
                if (_isSL == value)
                {
                    return;
                }
                _isSL = value;
                NotifyPropertyChanged("IsSL");
            }
        }

        public Boolean IsIQ
        {
            get
            {
                return _isIQ;
            }
            set
            {
                if (_isIQ == value)
                {
                    return;
                }
                _isIQ = value;
                NotifyPropertyChanged("IsIQ");
            }
        }

        public DisplayDataSet DisplayDataSet
        {
            get
            {
                return _displayDataSet;
            }
            set
            {
                if (_displayDataSet == value)
                {
                    return;
                }
                _displayDataSet = value;
                NotifyPropertyChanged("DisplayDataSet");
            }
        }

        /// <summary>
        /// On a change, the new axis mode is copied into each chart, so all charts follow the value
        /// set here.
        /// </summary>
        public Boolean IsSampleNumberXAxis
        {
            get
            {
                return _isSampleNumberXAxis;
            }
            set
            {
                if (_isSampleNumberXAxis == value)
                {
                    return;
                }
                _isSampleNumberXAxis = value;
                NotifyPropertyChanged("IsSampleNumberXAxis");
                foreach (DataChartModel chart in Charts)
                {
                    chart.IsSampleNumberXAxis = _isSampleNumberXAxis;
                }
            }
        }

        /// <summary>
        /// After a real change, each beam setter calls BeamElementVisibility with its own beam
        /// index, which is 0 for this one.
        /// </summary>
        public Boolean IsBeam0Displayed
        {
            get
            {
                return _isBeam0Displayed;
            }
            set
            {
                if (_isBeam0Displayed == value)
                {
                    return;
                }
                _isBeam0Displayed = value;
                NotifyPropertyChanged("IsBeam0Displayed");
                BeamElementVisibility(0, _isBeam0Displayed);
            }
        }

        public Boolean IsBeam1Displayed
        {
            get
            {
                return _isBeam1Displayed;
            }
            set
            {
                if (_isBeam1Displayed == value)
                {
                    return;
                }
                _isBeam1Displayed = value;
                NotifyPropertyChanged("IsBeam1Displayed");
                BeamElementVisibility(1, _isBeam1Displayed);
            }
        }

        public Boolean IsBeam2Displayed
        {
            get
            {
                return _isBeam2Displayed;
            }
            set
            {
                if (_isBeam2Displayed == value)
                {
                    return;
                }
                _isBeam2Displayed = value;
                NotifyPropertyChanged("IsBeam2Displayed");
                BeamElementVisibility(2, _isBeam2Displayed);
            }
        }

        public Boolean IsBeam3Displayed
        {
            get
            {
                return _isBeam3Displayed;
            }
            set
            {
                if (_isBeam3Displayed == value)
                {
                    return;
                }
                _isBeam3Displayed = value;
                NotifyPropertyChanged("IsBeam3Displayed");
                BeamElementVisibility(3, _isBeam3Displayed);
            }
        }

        public Boolean IsBeam4Displayed
        {
            get
            {
                return _isBeam4Displayed;
            }
            set
            {
                if (_isBeam4Displayed == value)
                {
                    return;
                }
                _isBeam4Displayed = value;
                NotifyPropertyChanged("IsBeam4Displayed");
                BeamElementVisibility(4, _isBeam4Displayed);
            }
        }

        /// <summary>
        /// The velocity setters use VelocityElementVisibility: index 0 here, then 1 for vertical Z,
        /// 2 for left side X and 3 for right side X.
        /// </summary>
        public Boolean IsCenterXVelocityDisplayed
        {
            get
            {
                return _isCenterXVelocityDisplayed;
            }
            set
            {
                if (_isCenterXVelocityDisplayed == value)
                {
                    return;
                }
                _isCenterXVelocityDisplayed = value;
                NotifyPropertyChanged("IsCenterXVelocityDisplayed");
                VelocityElementVisibility(0, _isCenterXVelocityDisplayed);
            }
        }

        public Boolean IsVerticalZVelcoityDisplayed
        {
            get
            {
                return _isVerticalZVelcoityDisplayed;
            }
            set
            {
                if (_isVerticalZVelcoityDisplayed == value)
                {
                    return;
                }
                _isVerticalZVelcoityDisplayed = value;
                NotifyPropertyChanged("IsVerticalZVelcoityDisplayed");
                VelocityElementVisibility(1, IsVerticalZVelcoityDisplayed);
            }
        }

        public Boolean IsLeftSideXVelcoityDisplayed
        {
            get
            {
                return _isLeftSideXVelcoityDisplayed;
            }
            set
            {
                if (_isLeftSideXVelcoityDisplayed == value)
                {
                    return;
                }
                _isLeftSideXVelcoityDisplayed = value;
                NotifyPropertyChanged("IsLeftSideXVelcoityDisplayed");
                VelocityElementVisibility(2, IsLeftSideXVelcoityDisplayed);
            }
        }

        public Boolean IsRightSideXVelocityDisplayed
        {
            get
            {
                return _isRightSideXVelocityDisplayed;
            }
            set
            {
                if (_isRightSideXVelocityDisplayed == value)
                {
                    return;
                }
                _isRightSideXVelocityDisplayed = value;
                NotifyPropertyChanged("IsRightSideXVelocityDisplayed");
                VelocityElementVisibility(3, IsRightSideXVelocityDisplayed);
            }
        }

        public Boolean IsTableVisible
        {
            get
            {
                return _isTableVisible;
            }
            set
            {
                if (_isTableVisible == value)
                {
                    return;
                }
                _isTableVisible = value;
                NotifyPropertyChanged("IsTableVisible");
            }
        }

        /// <summary>
        /// The scan tasks only ever assign true. The body below therefore runs once, when the first
        /// scan posts completion.
        /// </summary>
        public Boolean IsFileScanFinished
        {
            get
            {
                return _isFileScanFinished;
            }
            private set
            {
                if (_isFileScanFinished == value)
                {
                    return;
                }
                _isFileScanFinished = value;
                NotifyPropertyChanged("IsFileScanFinished");

                // Reads _filesDatabase without a null check. Both scan tasks assign it before they
                // queue this setter on the dispatcher.
                Operators = new NotifyItemsChangedObservableCollection<OperatorModel>(_filesDatabase.Operators.Select(o => new OperatorModel(o)).ToArray());
                Operators.ItemChanged += OperatorsItemChanged;
                // Builds the folders and reselects files remembered in AppSettings, without
                // clearing any current selection.
                RefreshFoldersDoNotClearSelectedFiles();

                // Plus mode is on when any file in the database has the elite option enabled.
                IsPlusUser = _filesDatabase != null && _filesDatabase.Files.Any(f => f.IsEliteOptionEnabled);
                IsSL = false;
                IsIQ = false;
                // Without plus or service mode, the profile view is reset to the none field. If it
                // was not already none, the ProfileField setter then clears ProfileDataModel.
                if (!IsPlusUser && !AppContext.IsServiceModeEnabled)
                {
                    ProfileField = ProfileDisplayFields.NoneProfileField;
                }
            }
        }

        /// <summary>
        /// The setter always notifies, even when the value is unchanged.
        /// </summary>
        public Boolean IsLoadingColormapData
        {
            get
            {
                return _isLoadingColormapData;
            }
            private set
            {
                _isLoadingColormapData = value;
                NotifyPropertyChanged("IsLoadingColormapData");
            }
        }

        /// <summary>
        /// Always notifies and recomputes ProfileDataModel, even when the same sample is assigned
        /// again.
        /// </summary>
        public Nullable<DisplaySample> SelectedSample
        {
            get
            {
                return _selectedSample;
            }
            set
            {
                _selectedSample = value;
                NotifyPropertyChanged("SelectedSample");
                RefreshProfileData();
            }
        }

        public ProfileDataModel ProfileDataModel
        {
            get
            {
                return _profileDataModel;
            }
            set
            {
                if (_profileDataModel == value)
                {
                    return;
                }
                _profileDataModel = value;
                NotifyPropertyChanged("ProfileDataModel");
            }
        }

        public ReadOnlyCollection<DataChartModel> Charts { get; private set; }

        public ProfileDisplayField ProfileField
        {
            get
            {
                return _profileField;
            }
            set
            {
                // Null is treated as the none field, so this setter never stores null.
                if (value == null)
                {
                    value = ProfileDisplayFields.NoneProfileField;
                }
                if (_profileField == value)
                {
                    return;
                }
                _profileField = value;
                NotifyPropertyChanged("ProfileField");
                // A new element-visibility list is created first, then the current beam or
                // velocity flags are applied to it. In the reverse order the flags would land on
                // the discarded list.
                ResetProfileElementsVisibility();
                // Fields are told apart by DisplayName here. The velocity XZ profile uses the
                // velocity flags, and every other field uses the beam flags.
                if (_profileField.DisplayName == DisplayFields.VelocityXZField.DisplayName)
                {
                    RefreshVelocityElementVisibility();
                }
                else
                {
                    RefreshBeamElementVisibility();
                }
                RefreshProfileData();
            }
        }

        public ReadOnlyCollection<ProfileElementVisibilityModel> ProfileElementsVisibility
        {
            get
            {
                return _profileElementsVisibility;
            }
            private set
            {
                if (_profileElementsVisibility == value)
                {
                    return;
                }
                _profileElementsVisibility = value;
                NotifyPropertyChanged("ProfileElementsVisibility");
            }
        }

        private void ResetProfileElementsVisibility()
        {
            // Creates one visibility model per element name, each given its position i.
            ProfileElementsVisibility = new ReadOnlyCollection<ProfileElementVisibilityModel>(Enumerable.Range(0, _profileField.ElementNames.Count).Select((i) => new ProfileElementVisibilityModel(this, i)).ToArray());
        }

        public event EventHandler ProfileElementsVisibilityItemChanged;
        /// <summary>
        /// Raises ProfileElementsVisibilityItemChanged when there are subscribers, and does nothing
        /// when there are none.
        /// </summary>
        public void NotifyProfileElementsVisibilityItemChanged()
        {
            if (ProfileElementsVisibilityItemChanged != null)
            {
                ProfileElementsVisibilityItemChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Returns false for every report type, so a caller that stops on true keeps going.
        /// </summary>
        public Boolean ReportProgressAndCheckAbort(OperationStatusHandler operationStatusHandler, OperationStatusHandlerReportType reportType)
        {
            switch (reportType)
            {
                case OperationStatusHandlerReportType.CheckAbort:
                    break;

                default:
                    break;
            }
            return false;
        }

        public DataDisplayOrganization DataDisplayOrganization
        {
            get
            {
                return _dataDisplayOrganization;
            }
            // A change notifies the mode and the three derived booleans. RefreshFolders then
            // regroups the files and clears the current selection.
            set
            {
                if (_dataDisplayOrganization == value)
                {
                    return;
                }
                _dataDisplayOrganization = value;
                NotifyPropertyChanged("DataDisplayOrganization");
                NotifyPropertyChanged("IsDataOrganizedBySiteName");
                NotifyPropertyChanged("IsDataOrganizedByFileName");
                NotifyPropertyChanged("IsDataOrganizedBySerialNumber");
                RefreshFolders();
            }
        }

        public Boolean IsDataOrganizedBySiteName
        {
            get
            {
                return _dataDisplayOrganization == DataDisplayOrganization.BySiteName;
            }
            // Setting true selects site-name grouping. Setting false falls back to
            // default(DataDisplayOrganization), the enum's zero value. The two sibling properties
            // follow the same rule.
            set
            {
                DataDisplayOrganization = value ? DataDisplayOrganization.BySiteName : default(DataDisplayOrganization);
            }
        }

        public Boolean IsDataOrganizedByFileName
        {
            get
            {
                return _dataDisplayOrganization == DataDisplayOrganization.ByFileName;
            }
            set
            {
                DataDisplayOrganization = value ? DataDisplayOrganization.ByFileName : default(DataDisplayOrganization);
            }
        }

        public Boolean IsDataOrganizedBySerialNumber
        {
            get
            {
                return _dataDisplayOrganization == DataDisplayOrganization.BySerialNumber;
            }
            set
            {
                DataDisplayOrganization = value ? DataDisplayOrganization.BySerialNumber : default(DataDisplayOrganization);
            }
        }

        /// <summary>
        /// Non-null while a delayed rebuild is pending. The pending timer absorbs further requests.
        /// </summary>
        private DispatcherTimer _scheduleUpdateDisplayDataSetTimer;
        /// <summary>
        /// Time of the last DisplayDataSet rebuild, or default(DateTime) before the first one.
        /// </summary>
        private DateTime _scheduleUpdateDisplayDataSetTimeOfLastUpdate;
        /// <summary>
        /// Throttles DisplayDataSet rebuilds from SelectedFiles to about one per second. Example:
        /// after a rebuild at 0 ms, a call at 400 ms starts a one-second timer that rebuilds at
        /// about 1400 ms. Calls made between 400 and 1400 ms return early.
        /// </summary>
        public void ScheduleUpdateDisplayDataSet()
        {
            // Throws when called off the dispatcher thread, which keeps the timer and these fields
            // on a single thread.
            GlobalConstants.Dispatcher.VerifyAccess();
            if (_scheduleUpdateDisplayDataSetTimer != null)
            {
                return;
            }
            // More than 1000 ms have passed since the last rebuild, so the rebuild happens now.
            if (_scheduleUpdateDisplayDataSetTimeOfLastUpdate.AddMilliseconds(ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds) < DateTime.Now)
            {
                DisplayDataSet = new DisplayDataSet(SelectedFiles);
                _scheduleUpdateDisplayDataSetTimeOfLastUpdate = DateTime.Now;
            }
            else
            {
                // The delay counts from this call, not from the last rebuild, so a pending request
                // can wait up to 1000 ms.
                _scheduleUpdateDisplayDataSetTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, ScheduleUpdateDisplayDataSetMinTimeBetweenUpdatesInMiliseconds) };
                _scheduleUpdateDisplayDataSetTimer.Tick += (a, eventArgs) =>
                {
                    GlobalConstants.Dispatcher.VerifyAccess();
                    // The timer is stopped and cleared before the rebuild so it fires once. A
                    // request made after this tick can then schedule again.
                    _scheduleUpdateDisplayDataSetTimer.Stop();
                    _scheduleUpdateDisplayDataSetTimer = null;
                    {
                        DisplayDataSet = new DisplayDataSet(SelectedFiles);
                        _scheduleUpdateDisplayDataSetTimeOfLastUpdate = DateTime.Now;
                    }
                };
                _scheduleUpdateDisplayDataSetTimer.Start(); 
            }
        }

        /// <summary>
        /// Receives a file whose IsSelected is already updated and mirrors it into SelectedFiles.
        /// It then recomputes the SL and IQ flags from the whole selection, so both can be true at
        /// once.
        /// </summary>
        public void FileSelectionChanged(FileModel fileModel)
        {
            if (fileModel.IsSelected)
            {
                SelectedFiles.Add(fileModel);
            }
            else
            {
                SelectedFiles.Remove(fileModel);
            }

            // SL covers the SL3000, SL1500 and SL500 types. IQ covers OpenChannel and Pipe.
            Boolean slFile = SelectedFiles.Any(f => f.FileInfo.IqType == IqType.SL3000 || f.FileInfo.IqType == IqType.SL1500 || f.FileInfo.IqType == IqType.SL500);
            Boolean iqFile = SelectedFiles.Any(f => f.FileInfo.IqType == IqType.OpenChannel || f.FileInfo.IqType == IqType.Pipe);

            if (slFile)
            {
                IsSL = true;
            }
            else
            {
                IsSL = false;
            }
            if (iqFile)
            {
                IsIQ = true;
            }
            else
            {
                IsIQ = false;
            }
        }

        /// <summary>
        /// Returns the live array, not a copy. Because UpdateFieldCachingRequirements swaps in a
        /// new array, a reference kept from an earlier call keeps the old flags.
        /// </summary>
        internal Boolean[] GetCurrentNonSystemFieldsNeededForDisplay()
        {
            return _nonSystemFieldsNeededForDisplay;
        }

        /// <summary>
        /// Marks every non-system field shown as a selected grid column, plus the left or right
        /// field of each visible chart. If that set changed, every selected file in every folder is
        /// unselected and reselected, so its data is read again under the new field set.
        /// </summary>
        internal void UpdateFieldCachingRequirements()
        {
            Boolean[] fieldsNeededForDisplay = new Boolean[_nonSystemFieldsNeededForDisplay.Length];
            foreach (DataGridFieldModel field in DataGridFieldsAll)
            {
                if (field.DisplayField.FieldType != FieldType.System && field.IsSelected)
                {
                    fieldsNeededForDisplay[field.DisplayField.FieldIndex] = true;
                }
            }
            foreach (DataChartModel chart in Charts)
            {
                if (chart.IsVisible)
                {
                    if (chart.LeftGraphConfiguration.DisplayField != DisplayFields.NoneField)
                    {
                        fieldsNeededForDisplay[chart.LeftGraphConfiguration.DisplayField.FieldIndex] = true;
                    }
                    if (chart.RightGraphConfiguration.DisplayField != DisplayFields.NoneField)
                    {
                        fieldsNeededForDisplay[chart.RightGraphConfiguration.DisplayField.FieldIndex] = true;
                    }
                }
            }
            // An unchanged set means there is nothing to reload.
            if (_nonSystemFieldsNeededForDisplay.SequenceEqual(fieldsNeededForDisplay))
            {
                return;
            }
            _nonSystemFieldsNeededForDisplay = fieldsNeededForDisplay;
            foreach (FolderModel folder in Folders)
            {
                if (folder.Files != null)
                {
                    foreach (FileModel file in folder.Files)
                    {
                        if (file.IsSelected)
                        {
                            file.UnselectReselectWithCurrentDataSettings();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans AppSettings.DownloadedFilesFolder on a thread-pool task. FilesDatabase polls
        /// IsFileScanCanceled through the lambda, and a scan canceled by StopScan neither stores
        /// its result nor reports completion.
        /// </summary>
        private void StartScan()
        {

            Task.Factory.StartNew(() =>
            {
                try
                {
                    var filesDatabase = new FilesDatabase(AppSettings.DownloadedFilesFolder, () => IsFileScanCanceled);
                    if (!IsFileScanCanceled)
                    {
                        _filesDatabase = filesDatabase;
                        // Completion is posted to the dispatcher because IsFileScanFinished
                        // replaces bound collections.
                        GlobalConstants.Dispatcher.BeginInvoke(new Action(() => IsFileScanFinished = true));
                    }
                }
                catch (TaskCanceledException)
                {
                }
            });
        }

        /// <summary>
        /// Builds an empty database on a task and reports completion the same way as StartScan,
        /// with no cancel check. Files then enter the view only through selection and
        /// AppSettings.PreviouslyOpenFiles.
        /// </summary>
        public void StartSelectedFilesScan()
        {

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // No folder is scanned; the database starts from an empty path list.
                    _filesDatabase = new FilesDatabase(new List<String>());
                    GlobalConstants.Dispatcher.BeginInvoke(new Action(() => IsFileScanFinished = true));
                }
                catch (TaskCanceledException)
                {
                }
            });
        }

        /// <summary>
        /// Only sets a flag. The running scan reads it through the callback passed to
        /// FilesDatabase.
        /// </summary>
        public void StopScan()
        {
            IsFileScanCanceled = true;
        }

        public void StartLoadColorMap()
        {
            IsLoadingColormapData = true;
        }

        public void StopLoadColorMap()
        {
            IsLoadingColormapData = false;
        }

        /// <summary>
        /// Raises the IsLoadingColormapData notification again without changing the value.
        /// </summary>
        public void UpdateProgressBar()
        {
            NotifyPropertyChanged("IsLoadingColormapData");
        }

        /// <summary>
        /// Deselects all selected files, then rebuilds Folders from the database with the operator
        /// filter and grouping mode applied. Because every selection is cleared first, no file
        /// filtered out by operator can stay selected.
        /// </summary>
        private void RefreshFolders()
        {
            // Iterates a copy of SelectedFiles, so the loop is not disturbed if deselecting a file
            // removes it from the collection.
            foreach (FileModel file in SelectedFiles.ToArray())
            {
                file.IsSelected = false;
            }
            if (_filesDatabase == null)
            {
                return;
            }

            IEnumerable<FileInfo> files;
            if (_areAllOperatorsSelected)
            {
                files = _filesDatabase.Files.AsEnumerable();
            }
            else
            {
                // Selected operator names go into a lookup that ignores case. Only its keys are
                // looked up.
                Dictionary<String, Object> selectedOperators = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
                foreach (OperatorModel o in _operators.Where(o => o.IsSelected))
                {
                    selectedOperators.Add(o.Name, "");
                }
                // Keeps files whose OperatorName matches any checked operator, ignoring case.
                files = _filesDatabase.Files.Where(f => selectedOperators.ContainsKey(f.OperatorName));
            }

            IEnumerable<FolderModel> folders;
            // Each folder stands for one distinct value from the database, namely a site name,
            // settings file name or serial number. It holds the files whose value matches,
            // compared case-insensitively under the current culture. Any other mode gives no
            // folders.
            switch (_dataDisplayOrganization)
            {
                case DataDisplayOrganization.BySiteName:
                    folders = _filesDatabase.SiteNames.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.SiteName, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                case DataDisplayOrganization.ByFileName:
                    folders = _filesDatabase.IqStandardSettingsFileNames.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.IqStandardSettingsFileName, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                case DataDisplayOrganization.BySerialNumber:
                    folders = _filesDatabase.SerialNumbers.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.SerialNumber, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                default:
                    folders = new FolderModel[0];
                    break;
            }
            // Folders with no matching files are dropped, so an operator filter can hide whole
            // folders.
            Folders = new ReadOnlyCollection<FolderModel>(folders.Where(f => f.Files.Count > 0).ToArray());
        }

        /// <summary>
        /// Builds the folders the same way as RefreshFolders but keeps the current selection. It
        /// then reselects files remembered in AppSettings: the last selected file, the previously
        /// opened files matched by exact name, and, in selected-files mode, the previously opened
        /// files matched by name plus ".SL" ignoring case.
        /// </summary>
        public void RefreshFoldersDoNotClearSelectedFiles()
        {
            IEnumerable<FolderModel> folders;
            IEnumerable<FileInfo> files;
            if (_filesDatabase == null)
            {
                return;
            }

            if (_areAllOperatorsSelected)
            {
                files = _filesDatabase.Files.AsEnumerable();
            }
            else
            {
                Dictionary<String, Object> selectedOperators = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
                foreach (OperatorModel o in _operators.Where(o => o.IsSelected))
                {
                    selectedOperators.Add(o.Name, "");
                }
                files = _filesDatabase.Files.Where(f => selectedOperators.ContainsKey(f.OperatorName));
            }

            switch (_dataDisplayOrganization)
            {
                case DataDisplayOrganization.BySiteName:
                    folders = _filesDatabase.SiteNames.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.SiteName, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                case DataDisplayOrganization.ByFileName:
                    folders = _filesDatabase.IqStandardSettingsFileNames.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.IqStandardSettingsFileName, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                case DataDisplayOrganization.BySerialNumber:
                    folders = _filesDatabase.SerialNumbers.Select(name => new FolderModel(this, name, files.Where(f => String.Equals(f.SerialNumber, name, StringComparison.CurrentCultureIgnoreCase))));
                    break;
                default:
                    folders = new FolderModel[0];
                    break;
            }
            Folders = new ReadOnlyCollection<FolderModel>(folders.Where(f => f.Files.Count > 0).ToArray());
            // Open last selected data file if user selected it when exiting
            if (AppSettings.LastFileSelected != null)
            {
                // The color-map loading flag is raised before reselecting the last file, and
                // StopLoadColorMap clears it.
                StartLoadColorMap();
                UpdateProgressBar();
                // minFolderIndex counts folders in step with the foreach, so
                // Folders[minFolderIndex] is the folder being scanned.
                Int32 minFolderIndex = 0;
                foreach (var folder in Folders)
                {
                    for (Int32 fi = 0; fi < folder.Files.Count; fi++)
                    {
                        // Matching uses Name only, so files with the same name in several folders
                        // are all selected.
                        if (folder.Files[fi].Name == AppSettings.LastFileSelected.Name)
                        {
                            Folders[minFolderIndex].Files[fi].IsSelected = true;
                        }
                    }
                    minFolderIndex++;
                }
                // Cleared so the last file is reselected only once.
                AppSettings.LastFileSelected = null;
            }

            // Open data files previously loaded from user opening a folder
            if (AppSettings.PreviouslyOpenFiles.Count >= 1 && !AppSettings.PreviouslyOpenFiles[0].Equals(""))
            {
                // Skipped when the list is empty or its first entry is an empty string. Each
                // stored name is compared exactly with every file's Name.
                foreach (var previouslyOpenFileName in AppSettings.PreviouslyOpenFiles)
                {
                    Int32 minFolderIndex = 0;
                    foreach (var folder in Folders)
                    {
                        for (Int32 k = 0; k < folder.Files.Count; k++)
                        {
                            if (folder.Files[k].Name == previouslyOpenFileName)
                            {
                                Folders[minFolderIndex].Files[k].IsSelected = true;
                            }
                        }
                        minFolderIndex++;
                    }
                    
                }
            }

            // Open selected .sl files from user using 'Open Files' menu option
            if (AreSelectedFilesDisplayed)
            {
                // Here each stored name is compared with a file's Name plus ".SL", ignoring case.
                // Example: a stored "Site4.sl" selects the file named "Site4".
                foreach (var previouslyOpenFileName in AppSettings.PreviouslyOpenFiles)
                {
                    Int32 minFolderIndex = 0;
                    foreach (var folder in Folders)
                    {
                        for (Int32 k = 0; k < folder.Files.Count; k++)
                        {
                            if ((folder.Files[k].Name + ".SL").ToLower().Equals(previouslyOpenFileName.ToLower()))
                            {
                                Folders[minFolderIndex].Files[k].IsSelected = true;
                            }
                        }
                        minFolderIndex++;
                    }

                }
            }
        }

        /// <summary>
        /// Runs when any operator's check state changes. It updates AreAllOperatorsSelected and the
        /// button text, then calls RefreshFolders, which also clears the file selection.
        /// </summary>
        private void OperatorsItemChanged(object sender, NotifyItemsChangedObservableCollectionEventArgs<OperatorModel> e)
        {
            Int32 numSelected = _operators.Count(o => o.IsSelected);
            // Checking no operators counts as all, so an empty filter shows every file.
            AreAllOperatorsSelected = numSelected == 0 || numSelected == _operators.Count;
            if (_areAllOperatorsSelected)
            {
                OperatorsButtonText = Lang.DataManagement_OperatorsAll;
            }
            else if (numSelected == 1)
            {
                String name = Operators.First(o => o.IsSelected).Name.Trim();
                // Names longer than 15 characters are cut to their first 12 characters, trimmed,
                // and given "...". Example: a 20-character name becomes 12 characters plus "...",
                // 15 characters in all.
                if (name.Length > 15)
                {
                    name = name.Substring(0, 12).Trim() + "...";
                }
                // A name that is blank after trimming shows the localized blank text.
                OperatorsButtonText = Lang.DataManagement_Operator + " " + (String.IsNullOrEmpty(name) ? Lang.Common_Blank : name);
            }
            else
            {
                OperatorsButtonText = String.Format(Lang.DataManagement_OperatorsSelected, numSelected.ToString(NumberFormatInfo.CurrentInfo));
            }
            RefreshFolders();
        }

        /// <summary>
        /// Rebuilds ProfileDataModel for the selected sample and ProfileField, or sets it to null.
        /// It is null when there is no sample, the field is none, an elite field meets a file
        /// without the elite option outside service mode, or the file read throws IOException.
        /// Native fields read stored per-beam values; other fields go through ProfileDerivedData.
        /// </summary>
        private void RefreshProfileData()
        {
            if (_selectedSample == null || _profileField == ProfileDisplayFields.NoneProfileField)
            {
                ProfileDataModel = null;
                return;
            }
            if (!AppContext.IsServiceModeEnabled && _profileField.FieldType == FieldType.Elite)
            {
                // Unboxes the nullable sample; the null case has already returned above.
                DisplaySample sampleData = (DisplaySample) _selectedSample;
                if (!sampleData.DeviceFileData.IsEliteOptionEnabled)
                {
                    ProfileDataModel = null;
                    return;
                }
            }
            try
            {
                Int32 sampleIndex;
                Int32 sampleNumber;
                DateTime sampleTime;
                Double depth;
                Double cellEnd;
                Point[][] data;
                UInt16[] goodCells;
                // A profile field with a NativeField reads stored values, and one without it is
                // derived.
                if (ProfileField.NativeField != null)
                {
                    // The Boolean mask has one entry per profile field and is true only for the
                    // chosen native field, so only that field is requested.
                    ProfileData profileData = new ProfileData(((DisplaySample)_selectedSample).DeviceFileData, _selectedSample.Value.SampleIndex, ProfileFields.AllProfileFields.Select(f => f == ProfileField.NativeField).ToArray(), AppContext.IsServiceModeEnabled);
                    sampleIndex = profileData.SampleIndex;
                    sampleNumber = profileData.SampleNumber;
                    sampleTime = profileData.SampleTime;
                    depth = profileData.Depth;
                    cellEnd = profileData.CellEnd;
                    // Outside service mode, the file's own CellEnds entry for this sample replaces
                    // the computed cell end when it is finite. Positive entries are used as they
                    // are, and zero or negative ones become 0. A null CellEnds array or a NaN or
                    // infinite entry keeps the computed value.
                    if (!AppContext.IsServiceModeEnabled && ((DisplaySample)_selectedSample).DeviceFileData.CellEnds != null && !GlobalUtilities.IsNaNOrInfinity(((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex]))
                    {
                        if (((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex] > 0)
                        {
                            cellEnd = ((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex];
                        }
                        else
                        {
                            cellEnd = 0;
                        }
                    }

                    double ampScale = 1;
                    double ampOffset = 0;
                    // Amplitude from instruments whose InstrumentVersion is below 2206 is mapped
                    // as (value + offset) / scale with the constants below. For any other field or
                    // version, scale 1 and offset 0 leave the values unchanged.
                    if (String.Equals(ProfileField.NativeField.NativeName, "Amp"))
                    {
                        if (((DisplaySample)_selectedSample).DeviceFileData.DeviceConfiguration.InstrumentVersion < 2206)
                        {
                            ampScale = 1.1982;
                            ampOffset = 62.25;
                        }
                    }

                    // Produces one point array per beam: X is each cell's value after the mapping
                    // above, and Y is that cell's depth. A beam with no values for this field
                    // gives a null entry.
                    data = profileData.Beams.Select(b => b.FieldValues[ProfileField.FieldIndex] != null ? b.FieldValues[ProfileField.FieldIndex].Select((v, i) => new Point((v + ampOffset) / ampScale, b.GetCellDepth(i))).ToArray() : null).ToArray();
                    goodCells = profileData.GoodCells;
                }
                else
                {
                    // Snr is the fallback when ProfileField matches none of the comparisons below.
                    ProfileDerivedData.DerivedDataType derivedType = ProfileDerivedData.DerivedDataType.Snr;
                    if (ProfileField == ProfileDisplayFields.SignalStrength)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.Amp;
                    }
                    if (ProfileField == ProfileDisplayFields.Snr)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.Snr;
                    }
                    if (ProfileField == ProfileDisplayFields.VelocityXyz)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.VelocityXyz;
                    }
                    if (ProfileField == ProfileDisplayFields.Speed)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.Speed;
                    }
                    if (ProfileField == ProfileDisplayFields.Direction)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.Direction;
                    }
                    if (ProfileField == ProfileDisplayFields.VelocityObs)
                    {
                        derivedType = ProfileDerivedData.DerivedDataType.VelocityObs;
                    }

                    ProfileDerivedData derivedData = new ProfileDerivedData(((DisplaySample)_selectedSample).DeviceFileData, _selectedSample.Value.SampleIndex, derivedType, AppContext.IsServiceModeEnabled);
                    sampleIndex = derivedData.SampleIndex;
                    sampleNumber = derivedData.SampleNumber;
                    sampleTime = derivedData.SampleTime;
                    depth = derivedData.Depth;
                    cellEnd = derivedData.CellEnd;
                    // Applies the same cell-end override as the native path.
                    if (!AppContext.IsServiceModeEnabled && ((DisplaySample)_selectedSample).DeviceFileData.CellEnds != null && !GlobalUtilities.IsNaNOrInfinity(((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex]))
                    {
                        if (((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex] > 0)
                        {
                            cellEnd = ((DisplaySample)_selectedSample).DeviceFileData.CellEnds[sampleIndex];
                        }
                        else
                        {
                            cellEnd = 0;
                        }
                    }


                    data = derivedData.Data;
                    goodCells = derivedData.GoodCells;
                }
                // The device configuration comes from the selected sample's file.
                ProfileDataModel = new ProfileDataModel(
                    sampleIndex,
                    sampleNumber,
                    sampleTime,
                    ProfileField,
                    depth,
                    cellEnd,
                    data,
                    goodCells,
                    _selectedSample.Value.DeviceFileData.DeviceConfiguration);
            }
            catch (IOException)
            {
                // Only IOException is caught here; any other exception leaves this method.
                ProfileDataModel = null;
            }
        }

        // Scalling Function. Plot MaxX
        public Double GetMaxDepth()
        {
            // Starting value and fallback: 1 is returned when the cell-end column has no maximum
            // or an exception occurs before one is found.
            Double newCE = 1;

            if (SelectedFiles.Count < 1)
            {
                return 1;
            }

            try
            {
                var dataGridViewFieldModel = DataGridFieldsAll;
                for (var i = 0; i < dataGridViewFieldModel.Count; i++)
                {
                    // Finds the cell-end column by comparing localized display names. It then
                    // converts the data set's maximum for that column from the base unit into the
                    // field's display unit.
                    if (dataGridViewFieldModel[i].DisplayField.DisplayName.ToString() == Lang.Parameter_CellEnd)
                    {
                        var valMaxX = dataGridViewFieldModel[i].DisplayField.Unit;
                        // FieldMax is indexed by FieldIndex, and an empty value leaves newCE at 1.
                        if (DisplayDataSet.FieldMax[dataGridViewFieldModel[i].DisplayField.FieldIndex].HasValue)
                        {
                            newCE = (Double)valMaxX.ConvertFromBaseUnit((DisplayDataSet.FieldMax[dataGridViewFieldModel[i].DisplayField.FieldIndex]).Value);
                        }
                    }
                }
                return newCE;
            }
            catch (Exception ex)
            {
                // Exceptions are written to the console, and whatever value newCE held is
                // returned.
                System.Console.WriteLine(ex);
                return newCE;
            }
        }

        // Colormap functions
        public void UpdateColorMapData()
        {

        }

        /// <summary>
        /// Builds the velocity color map from DisplayDataSet.SamplesOrderedByTime. Every Nth sample
        /// becomes one column holding the first two velocity components per cell, alongside its
        /// sample number and time. Magnitude and direction bounds are tracked over cells no deeper
        /// than a running cell-end limit. Results are published only after the loop, so an
        /// exception, which is logged to the console, leaves the previous color map in place.
        /// </summary>
        public void GetColorMapData()
        {
            // With no selected files, the previous color-map data stay as they are.
            if (SelectedFiles.Count < 1)
            {
                return;
            }
            try
            {
                var velocityColorMapDataX = new Collection<Double[][]>();
                var collectionOfSampleNumber = new Collection<Int32>();
                var collectionOfSampleTime = new Collection<DateTime>();

                // The depth limit starts at ColorMapDataMaxRange and only grows as each profile's
                // CellEnd is compared with it. The property itself is not updated here.
                var newMaxCellEnd = ColorMapDataMaxRange;
                // Sentinel starting bounds. If no cell passes the depth check, these values are
                // what gets published.
                var newMaxVel = -100.0;
                var newMinVel = 100.0;
                var newMaxDirDeg = -360.0;
                var newMinDirDeg = 360.0;
                int nthProfile = 1;
                int maxProfiles = MaxNumberOfColorMapProfiles;
                // Total sample count in the data set. The thinning factor below is derived from
                // it.
                int totalProfiles = DisplayDataSet.SamplesOrderedByTime.Count;
                int tempProfiles = totalProfiles;

                // Compress the data by taking every Nth profile based on the number of
                // profiles in the file (totalSamples) and the maximum profiles we allow
                if (DisplayDataSet.SamplesOrderedByTime.Count > maxProfiles)
                {
                    // Finds the smallest N whose integer quotient fits the limit. Example: 250
                    // samples with a limit of 100 try N = 2, giving 125, which is too many, then N
                    // = 3, giving 83. N is then 3, so samples 0, 3, ..., 249 are used, which makes
                    // 84 columns.
                    while (tempProfiles > maxProfiles)
                    {
                        nthProfile++;
                        tempProfiles = totalProfiles/nthProfile;
                    }
                }

                // Adjust for Heading Offset and wrap around division to color array becomes
                // continuous. Pie slice chart has its angles fixed for Top, Left, Bottom, and Right.
                //
                //     0?
                //  ?90    90?
                //    ?180? all angle labeled must be normalized to ?180? and 180?
                //
                // Because of this, instead of wrapping angle, we make all angle labels 
                // continuous negative angles or continuous positive angles:
                //
                //     0?
                //  ?270   90?
                //    ?180? reverse normalize negative heading offset angles to become
                //           continuous positive angles ?180? to 360? or continuous negative 
                //           angles ?0? to ?360?
                //
                double maxBeam0 = 0;
                double minBeam0 = 0;
                double angleBeam0 = 0;

                for (var sampleIndex = 0; sampleIndex < DisplayDataSet.SamplesOrderedByTime.Count; sampleIndex++)
                {
                        // Each column is read from the sample's file at the sample's own index in
                        // that file, not at sampleIndex. sampleIndex counts across all selected
                        // files.
                        var profileData = new ProfileDerivedData(DisplayDataSet.SamplesOrderedByTime[sampleIndex].DeviceFileData, DisplayDataSet.SamplesOrderedByTime[sampleIndex].SampleIndex, ProfileDerivedData.DerivedDataType.VelocityXyz, AppContext.IsServiceModeEnabled);

                        // Raising the limit before the cell loop lets this profile's own cells,
                        // down to its CellEnd, count toward the bounds.
                        if (profileData.CellEnd > newMaxCellEnd)
                        {
                            newMaxCellEnd = profileData.CellEnd;
                        }

                        Int32 count = 0;
                        // Data[0] and Data[1] are the first two velocity components. Only these
                        // two are stored, in arrays sized by beam 0's cell count.
                        Point[] beam0 = profileData.Data[0];
                        Point[] beam1 = profileData.Data[1];
                        Double[][] velocityData = new Double[2][];
                        velocityData[0] = new Double[profileData.Beams[0].CellCount];
                        velocityData[1] = new Double[profileData.Beams[0].CellCount];
                        count = 0;
                        for (var z = 0; z < profileData.Beams[0].CellCount; z++)
                        {
                            // Magnitude of the two components. Example: components 3 and 4 give 5.
                            maxBeam0 = Math.Sqrt(beam0[z].X*beam0[z].X + beam1[z].X*beam1[z].X);
                            // Direction in degrees, from atan2 of the second component over the
                            // first, plus the file's heading offset, before the wrap-around steps
                            // below. Example: components 0 and 1 give 90, and an offset of 10
                            // makes it 100.
                            angleBeam0 = Math.Atan2(beam1[z].X, beam0[z].X) * 180.0 / Math.PI
                                         + DisplayDataSet.SamplesOrderedByTime[sampleIndex].DeviceFileData.HeadingOffsetDegrees;
                            // One correction in each direction brings values pushed past 360 or
                            // below -360 by the offset back inside that range. Example: 170 plus
                            // an offset of 200 is 370, which becomes 10.
                            if (angleBeam0 > 360)
                            {
                                angleBeam0 = angleBeam0 - 360.0;
                            }
                            if (angleBeam0 < -360)
                            {
                                angleBeam0 = angleBeam0 + 360.0;
                            }
                            // Angles from -180 up to, but not including, -90 move up by 360, so
                            // that quadrant reads as 180 to 270 instead. Example: -135 becomes
                            // 225.
                            if (angleBeam0 < -90 && angleBeam0 >= -180)
                            {
                                angleBeam0 = angleBeam0 + 360;
                            }

                            // Capture max velocity
                            if (maxBeam0 > newMaxVel)
                            {
                                // Only cells whose depth Y is within the current limit affect the
                                // bounds, but every cell is stored either way.
                                if (beam0[z].Y <= newMaxCellEnd && count <= profileData.Beams[0].CellCount)
                                {
                                    newMaxVel = maxBeam0;
                                }
                            }

                            // Capture min velocity
                            if (maxBeam0 < newMinVel)
                            {
                                if (beam0[z].Y <= newMaxCellEnd && count <= profileData.Beams[0].CellCount)
                                {
                                    newMinVel = maxBeam0;
                                }
                            }

                            // Capture DirMaxDeg
                            if (angleBeam0 > newMaxDirDeg)
                            {
                                if (beam0[z].Y <= newMaxCellEnd && count <= profileData.Beams[0].CellCount)
                                {
                                    newMaxDirDeg = angleBeam0;
                                }
                            }

                            // Capture DirMinDeg
                            if (angleBeam0 < newMinDirDeg)
                            {
                                if (beam0[z].Y <= newMaxCellEnd && count <= profileData.Beams[0].CellCount)
                                {
                                    newMinDirDeg = angleBeam0;
                                }
                            }

                            velocityData[0][z] = beam0[z].X;
                            velocityData[1][z] = beam1[z].X;
                            count++;
                        }

                    velocityColorMapDataX.Add(velocityData);
                    collectionOfSampleNumber.Add(profileData.SampleNumber);
                    collectionOfSampleTime.Add(profileData.SampleTime);
                    // Together with the loop's own increment, this advances by N. Example: with N
                    // = 3, the column after sample 0 comes from sample 3.
                    sampleIndex = sampleIndex + nthProfile - 1;
                }

                // All results are published together after the loop, and these setters raise no
                // notification.
                ColorMapVelocityData = velocityColorMapDataX;
                ColorMapDataMaxVelocity = newMaxVel;
                ColorMapDataMinVelocity = newMinVel;
                DirColorMapDataMaxDeg = newMaxDirDeg;
                DirColorMapDataMinDeg = newMinDirDeg;

                ColorMapSampleNumber = collectionOfSampleNumber;
                ColorMapSampleTime = collectionOfSampleTime;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Builds SNR and amplitude color maps, plus per-cell depths, for the first two beams,
        /// using the same every-Nth sampling and depth limit as GetColorMapData. The amplitude
        /// bounds written here are the amplitudes at the cells that set the SNR bounds, not the
        /// amplitude's own extremes; GetAmpData computes those.
        /// </summary>
        public void GetSnrData()
        {
            if (SelectedFiles.Count < 1)
            {
                return;
            }
            try
            {
                var snrColorMapDataX = new Collection<Double[][]>();
                var ampColorMapDataX = new Collection<Double[][]>();
                var cellLocationColorMapDataX = new Collection<Double[][]>();
                var newMaxCellEnd = ColorMapDataMaxRange;
                // Starting bounds, published unchanged if no cell passes the depth check.
                var newMaxSnr = -1.0;
                var newMinSnr = 999.0;
                var newMaxAmp = -1.0;
                var newMinAmp = 999.0;
                var snrData = SelectedFiles.ToArray();

                var beamCount = 0;
                var nthProfile = 1;
                var maxProfiles = MaxNumberOfColorMapProfiles;
                var totalProfiles = DisplayDataSet.SamplesOrderedByTime.Count;
                var tempProfiles = totalProfiles;

                if (DisplayDataSet.SamplesOrderedByTime.Count > maxProfiles)
                {
                    while (tempProfiles > maxProfiles)
                    {
                        nthProfile++;
                        tempProfiles = totalProfiles / nthProfile;
                    }
                }

                for (var sampleIndex = 0; sampleIndex < DisplayDataSet.SamplesOrderedByTime.Count; sampleIndex++)
                {
                    // SNR and amplitude profiles are read separately for the same sample, and the
                    // cell loop indexes both by the same cell number.
                    var snrData1 = new ProfileDerivedData(DisplayDataSet.SamplesOrderedByTime[sampleIndex].DeviceFileData, DisplayDataSet.SamplesOrderedByTime[sampleIndex].SampleIndex, ProfileDerivedData.DerivedDataType.Snr, AppContext.IsServiceModeEnabled);
                    var ampData = new ProfileDerivedData(DisplayDataSet.SamplesOrderedByTime[sampleIndex].DeviceFileData, DisplayDataSet.SamplesOrderedByTime[sampleIndex].SampleIndex, ProfileDerivedData.DerivedDataType.Amp, AppContext.IsServiceModeEnabled);

                    if (snrData1.CellEnd > newMaxCellEnd)
                    {
                        newMaxCellEnd = snrData1.CellEnd;
                    }

                    // Beam 0's cell count sizes the arrays for both beams.
                    beamCount = snrData1.Beams[0].CellCount;
                    var count = 0;
                    Double[][] snrBeamData = new Double[2][];
                    Double[][] ampBeamData = new Double[2][];
                    Double[][] cellLocationBeamData = new Double[2][];

                    count = 0;
                    for (var beam = 0; beam < 2; beam++)
                    {
                        // An empty beam is skipped, and its slot in all three arrays stays null.
                        if (snrData1.Data[beam].Length >= 1)
                        {
                            var max = snrData1.Data[beam];
                            var ampDataMax = ampData.Data[beam];
                            ampBeamData[beam] = new Double[beamCount];
                            snrBeamData[beam] = new Double[beamCount];
                            cellLocationBeamData[beam] = new Double[beamCount];
                            for (var z = 0; z < beamCount; z++)
                            {
                                // Capture max SNR
                                if (max[z].X > newMaxSnr)
                                {
                                    if (max[z].Y <= newMaxCellEnd && count <= beamCount)
                                    {
                                        newMaxSnr = max[z].X;
                                        // The amplitude of the same cell is recorded together with
                                        // the SNR maximum.
                                        newMaxAmp = ampDataMax[z].X;
                                    }
                                }

                                // Capture min SNR
                                if (max[z].X < newMinSnr)
                                {
                                    if (max[z].Y <= newMaxCellEnd && count <= beamCount)
                                    {
                                        newMinSnr = max[z].X;
                                        newMinAmp = ampDataMax[z].X;
                                    }
                                }

                                snrBeamData[beam][z] = max[z].X;
                                ampBeamData[beam][z] = ampDataMax[z].X;
                                // The Y of the SNR point is the cell depth, stored for the color
                                // map's vertical axis.
                                cellLocationBeamData[beam][z] = max[z].Y;
                                count++;
                            }
                        }
                    }

                    snrColorMapDataX.Add(snrBeamData);
                    ampColorMapDataX.Add(ampBeamData);
                    cellLocationColorMapDataX.Add(cellLocationBeamData);
                    sampleIndex = sampleIndex + nthProfile - 1;
                }

                ColorMapSnrData = snrColorMapDataX;
                ColorMapAmpData = ampColorMapDataX;
                ColorMapCellLocation = cellLocationColorMapDataX;
                SnrColorMapDataMax = newMaxSnr;
                SnrColorMapDataMin = newMinSnr;
                AmpColorMapDataMax = newMaxAmp;
                AmpColorMapDataMin = newMinAmp;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Builds an amplitude-only color map with its own minimum and maximum, using the same
        /// sampling and depth rules as GetSnrData. It replaces ColorMapAmpData and the amplitude
        /// bounds that GetSnrData set.
        /// </summary>
        public void GetAmpData()
        {
            if (SelectedFiles.Count < 1)
            {
                return;
            }
            try
            {
                var ampColorMapDataX = new Collection<Double[][]>();
                var newMaxCellEnd = ColorMapDataMaxRange;
                var newMaxAmp = -1.0;
                var newMinAmp = 999.0;
                var ampData = SelectedFiles.ToArray();

                var beamCount = 0;
                var nthProfile = 1;
                var maxProfiles = MaxNumberOfColorMapProfiles;
                var totalProfiles = DisplayDataSet.SamplesOrderedByTime.Count;
                var tempProfiles = totalProfiles;

                if (DisplayDataSet.SamplesOrderedByTime.Count > maxProfiles)
                {
                    while (tempProfiles > maxProfiles)
                    {
                        nthProfile++;
                        tempProfiles = totalProfiles / nthProfile;
                    }
                }

                for (var sampleIndex = 0; sampleIndex < DisplayDataSet.SamplesOrderedByTime.Count; sampleIndex++)
                {
                    var ampData1 = new ProfileDerivedData(DisplayDataSet.SamplesOrderedByTime[sampleIndex].DeviceFileData, DisplayDataSet.SamplesOrderedByTime[sampleIndex].SampleIndex, ProfileDerivedData.DerivedDataType.Amp, AppContext.IsServiceModeEnabled);

                    if (ampData1.CellEnd > newMaxCellEnd)
                    {
                        newMaxCellEnd = ampData1.CellEnd;
                    }

                    beamCount = ampData1.Beams[0].CellCount;
                    var count = 0;
                    var cellEnd = ampData1.SampleTime;
                    Double[][] ampBeamData = new Double[2][];

                    count = 0;
                    for (var beam = 0; beam < 2; beam++)
                    {
                        // Empty beams are skipped, leaving a null slot in the column.
                        if (ampData1.Data[beam].Length >= 1)
                        {
                            var ampDataMax = ampData1.Data[beam];
                            ampBeamData[beam] = new Double[beamCount];
                            for (var z = 0; z < beamCount; z++)
                            {
                                // Capture max amplitude
                                if (ampDataMax[z].X > newMaxAmp)
                                {
                                    if (ampDataMax[z].Y <= newMaxCellEnd && count <= beamCount)
                                    {
                                        newMaxAmp = ampDataMax[z].X;
                                    }
                                }

                                // Capture min amplitude
                                if (ampDataMax[z].X < newMinAmp)
                                {
                                    if (ampDataMax[z].Y <= newMaxCellEnd && count <= beamCount)
                                    {
                                        newMinAmp = ampDataMax[z].X;
                                    }
                                }

                                ampBeamData[beam][z] = ampDataMax[z].X;
                                count++;
                            }
                        }
                    }

                    ampColorMapDataX.Add(ampBeamData);
                    sampleIndex = sampleIndex + nthProfile - 1;
                }

                ColorMapAmpData = ampColorMapDataX;
                AmpColorMapDataMax = newMaxAmp;
                AmpColorMapDataMin = newMinAmp;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Every flag starts false, so each assignment here is a real change that runs
        /// BeamElementVisibility or VelocityElementVisibility. Charts and ProfileElementsVisibility
        /// must exist before this is called.
        /// </summary>
        private void InitizializeBeamAndVelocityElementsVisibility()
        {
            IsBeam0Displayed = true;
            IsBeam1Displayed = true;
            IsBeam2Displayed = true;
            IsBeam3Displayed = true;
            IsBeam4Displayed = true;
            IsCenterXVelocityDisplayed = true;
            IsVerticalZVelcoityDisplayed = true;
            IsLeftSideXVelcoityDisplayed = true;
            IsRightSideXVelocityDisplayed = true;
        }

        /// <summary>
        /// Reapplies the current beam flags without changing them. This is needed after a new
        /// element list is made, because the setters ignore unchanged values.
        /// </summary>
        public void RefreshBeamElementVisibility()
        {
            BeamElementVisibility(0, IsBeam0Displayed);
            BeamElementVisibility(1, IsBeam1Displayed);
            BeamElementVisibility(2, IsBeam2Displayed);
            BeamElementVisibility(3, IsBeam3Displayed);
            BeamElementVisibility(4, IsBeam4Displayed);
        }

        /// <summary>
        /// The same reapply for the four velocity flags.
        /// </summary>
        public void RefreshVelocityElementVisibility()
        {
            VelocityElementVisibility(0, IsCenterXVelocityDisplayed);
            VelocityElementVisibility(1, IsVerticalZVelcoityDisplayed);
            VelocityElementVisibility(2, IsLeftSideXVelcoityDisplayed);
            VelocityElementVisibility(3, IsRightSideXVelocityDisplayed);
        }

        /// <summary>
        /// Sets element iElementIndex visible or hidden on the profile view, unless the profile
        /// shows velocity XZ, direction or speed. It does the same on every chart graph whose field
        /// has more than one element and is not velocity XZ. Indices past an element list's length
        /// are ignored, so beam 4 has no effect on a field with four elements.
        /// </summary>
        private void BeamElementVisibility(int iElementIndex, bool bElementVisible)
        {

            // Change the threshold fence charts..
            if (iElementIndex < ProfileElementsVisibility.Count
                && ProfileField.DisplayName != DisplayFields.VelocityXZField.DisplayName
                && ProfileField.DisplayName != ProfileDisplayFields.Direction.DisplayName
                && ProfileField.DisplayName != ProfileDisplayFields.Speed.DisplayName)
            {
                ProfileElementsVisibility[iElementIndex].IsVisible = bElementVisible;
            }

            foreach (DataChartModel chart in Charts)
            {
                if (chart.LeftGraphConfiguration.DisplayField.ElementCount != 1)  // make sure it's not a mutual element field
                {
                    if (chart.LeftGraphConfiguration.DisplayField.FieldIndex != DisplayFields.VelocityXZField.FieldIndex)  // make sure it's not the velocity chart
                    {
                        if (iElementIndex < chart.LeftGraphConfiguration.DisplayField.ElementCount)
                        {
                            chart.LeftGraphConfiguration.ElementsVisibility[iElementIndex].IsVisible = bElementVisible;
                        }
                    }
                }
                if (chart.RightGraphConfiguration.DisplayField.ElementCount != 1)  // make sure it's not a mutual element field
                {
                    if (chart.RightGraphConfiguration.DisplayField.FieldIndex != DisplayFields.VelocityXZField.FieldIndex)  // make sure it's not the velocity chart
                    {
                        if (iElementIndex < chart.RightGraphConfiguration.DisplayField.ElementCount)
                        {
                            chart.RightGraphConfiguration.ElementsVisibility[iElementIndex].IsVisible = bElementVisible;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Counterpart for velocity elements. It changes the profile view only when that view shows
        /// velocity XZ, and changes only chart graphs whose field is velocity XZ, with the same
        /// index bounds.
        /// </summary>
        private void VelocityElementVisibility(int iElementIndex, bool bElementVisible)
        {

            // Change the threshold fence charts..
            if (iElementIndex < ProfileElementsVisibility.Count && ProfileField.DisplayName == DisplayFields.VelocityXZField.DisplayName)
            {
                ProfileElementsVisibility[iElementIndex].IsVisible = bElementVisible;
            }

            foreach (DataChartModel chart in Charts)
            {
                if (chart.LeftGraphConfiguration.DisplayField.ElementCount != 1)  // make sure it's not a mutual element field
                {
                    if (chart.LeftGraphConfiguration.DisplayField.FieldIndex == DisplayFields.VelocityXZField.FieldIndex)  // make sure it's the velocity chart
                    {
                        if (iElementIndex < chart.LeftGraphConfiguration.DisplayField.ElementCount)
                        {
                            chart.LeftGraphConfiguration.ElementsVisibility[iElementIndex].IsVisible = bElementVisible;
                        }
                    }
                }

                if (chart.RightGraphConfiguration.DisplayField.ElementCount != 1)  // make sure it's not a mutual element field
                {
                    if (chart.RightGraphConfiguration.DisplayField.FieldIndex == DisplayFields.VelocityXZField.FieldIndex)  // make sure it's the velocity chart
                    {
                        if (iElementIndex < chart.RightGraphConfiguration.DisplayField.ElementCount)
                        {
                            chart.RightGraphConfiguration.ElementsVisibility[iElementIndex].IsVisible = bElementVisible;
                        }
                    }
                }
            }
        }
    }
}
