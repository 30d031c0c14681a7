/*
 * Backs a channel-shape and flow-settings editor: it copies one device configuration into
 * validated inputs in display units, lets the view edit them, and writes them back in base units.
 * The constructor fills the inputs from the snapshot configuration through
 * TransferDeviceConfigurationToEditedValues. TransferEditedValuesToDeviceConfiguration does the
 * reverse conversion into a configuration the caller passes in. Shape edits, and changes to
 * channel type, survey origin, orientation or points, run RefreshValues. RefreshValues rebuilds a
 * cloned configuration for drawing and sets cross-field error messages on the inputs, and
 * CheckIsValid folds those into one accept or reject result.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Framework.UI.Collections;
    using Talrarel.Globals.Localization;
    using Talrarel.Globals.Structures;
    using Talrarel.UI.Utilities;
    using Talrarel.UI.Utilities.Validation;
    using Talrarel.UI.Views.SystemConfiguration;


    using Talrarel.Framework.Units;
    
    /// <summary>
    /// A ControlModelBase built from an ISystemConfigurationEditorViewModel, whose Resolver goes to
    /// the base first and whose DeviceInfoSnapshot supplies every loaded value, option flag and
    /// instrument type used here.
    /// </summary>
    public sealed class ChannelShapeEditorModel : ControlModelBase
    {
        /// <summary>
        /// Starts as an empty list rather than null, so the constructor can build the first
        /// ClonedDataForDrawing before any selection exists. The setter replaces the reference
        /// instead of changing the list.
        /// </summary>
        private IList<PositionsModel> _selectedPositions = new List<PositionsModel>();
        /// <summary>
        /// Configuration copy used only for drawing and cross-field checks. RefreshValues swaps in
        /// a fresh instance built from a clone of the previous one, so the snapshot configuration
        /// is never edited here.
        /// </summary>
        private ClonedDataForDrawing _clonedDataForDrawing;
        /// <summary>
        /// Option flags cached once from the snapshot configuration in the constructor.
        /// GetAllowedChannelTypes reads them, so they must be assigned before that call.
        /// </summary>
        private readonly bool _isEliteOptionEnabled;
        private readonly bool _isPipeOptionEnabled;
        private readonly bool _isSideLooking;
        private ChannelType _channelType;
        private SurveyOrigin _surveyOrigin;
        private MeanVelocityEquationType _meanVelocityEquationType;
        private IndexVelocityType _indexVelocityType;
        IndexVelocitySlType _indexVelocityTypeSl;
        private FlowInitializeVolume _flowInitializeVolume;
        private bool _useFlowThreshold;
        private bool _useVelocityThreshold;
        private bool _useStageThreshold;
        private bool _useReverseFlow;
        private bool _useVelocityFilter;
        private bool _useSnrFilter;
        private bool _useSmartPulse;
        private bool _useAllVelocityTypes;
        private string _pointsErrorMessage;
        private AreaEquation _selectedEquation;
        private string _equationsErrorMessage;
        private string _velocityCellErrorMessage;
        private IqOrientation _iqOrientation;
        private IqSampleRateMode _sampleRateMode;
        private Visibility _isCustomSampleRateVisible;
       
        /// <summary>
        /// The velocityView flag is only stored. Order matters here: AppContext must exist before
        /// the allowed-type and orientation lists read service mode, and every validated input plus
        /// ChannelTypesList must exist before TransferDeviceConfigurationToEditedValues. Its
        /// ChannelType assignment triggers RefreshValues, which reads all of them.
        /// </summary>
        public ChannelShapeEditorModel(ISystemConfigurationEditorViewModel systemConfigurationEditorViewModel, bool velocityView) : base(systemConfigurationEditorViewModel.Resolver)
        {

            SystemConfigurationEditorViewModel = systemConfigurationEditorViewModel;
            AppContext = Resolver.Resolve<AppContextModel>();
            // This is the live snapshot configuration; only the clone below is used for drawing.
            // Edits reach a configuration only when one is handed to
            // TransferEditedValuesToDeviceConfiguration as its target.
            DeviceConfiguration deviceConfig = SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration;
            // Built first, and from a clone, because RefreshValues clones
            // ClonedDataForDrawing.DeviceConfiguration and needs it to be set. At this point
            // _selectedPositions is the empty list and _selectedEquation is still null.
            _clonedDataForDrawing = new ClonedDataForDrawing(deviceConfig.Clone(), _selectedPositions, _selectedEquation);
            _isEliteOptionEnabled = deviceConfig.IsEliteOptionEnabled;
            _isPipeOptionEnabled = deviceConfig.IsPipeOptionEnabled;
            _isSideLooking = deviceConfig.IsSideLooking;
            IsVelocityView = velocityView;

            // Reads _isPipeOptionEnabled and _isEliteOptionEnabled, so it has to come after those
            // assignments. The list is built once; later, the ChannelType setter can append a
            // stored type that the current options would not offer.
            ChannelTypesList = new ObservableCollection<ChannelType>(GetAllowedChannelTypes());
            // Built once, while ChannelType still holds the field's initial value, because the
            // stored type is only assigned later by TransferDeviceConfigurationToEditedValues.
            // Nothing in this class rebuilds the list afterwards.
            AllowedOrientations = new ObservableCollection<IqOrientation>(GetAllowedOrientations());

            // With epsilon at 0.0, the side-looking limits below are exactly the converted device
            // limits.
            const double epsilon = 0.0;
            string editingFormat = PresentationConstants.LengthUnitStringFormat;
            // Any length unit other than the four metric ones is edited with four decimals instead
            // of the presentation format.
            if (PresentationConstants.LengthUnit != LengthMeasurementType.Instance.CentimeterUnit &&
                PresentationConstants.LengthUnit != LengthMeasurementType.Instance.KilometerUnit &&
                PresentationConstants.LengthUnit != LengthMeasurementType.Instance.MeterUnit &&
                PresentationConstants.LengthUnit != LengthMeasurementType.Instance.MillimeterUnit)
            {
                editingFormat = "F4";
            }
            // Each shape input gets base-unit limits converted to the display unit, plus
            // ValuesChanged so any edit reruns RefreshValues. For example, the instrument position
            // allows -10000 to 10000 base units and the channel depth allows 0.01 to 50.
            InstrumentY = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(-10000.0), PresentationConstants.LengthUnit.ConvertFromBaseUnit(10000.0), ValuesChanged);
            InstrumentZ = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(-10000.0), PresentationConstants.LengthUnit.ConvertFromBaseUnit(10000.0), ValuesChanged);
            ChannelDepth = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(50.0), ValuesChanged);
            ChannelTopWidth = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(100.0), ValuesChanged);
            ChannelBottomWidth = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(100.0), ValuesChanged);
            ChannelPipeDiameter = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(20.0), ValuesChanged);
            ChannelPipeWidth = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(20.0), ValuesChanged);
            ChannelPipeHeight = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.01), PresentationConstants.LengthUnit.ConvertFromBaseUnit(20.0), ValuesChanged);
            
            // Side-looking cell limits come from the snapshot configuration and are fixed at
            // construction. With a minimum blanking of 0.1, a minimum cell of 0.05 and a maximum
            // range of 3.0, the begin allows 0.1 to 2.95 and the end allows 0.15 to 3.45, because
            // the end may reach 1.15 times the range.
            SideLookingCellBegin = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.SideLookingMinBlankingDistance)-epsilon, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.MaxRange - deviceConfig.ChannelShapeConfiguration.SideLookingMinCellSize)+epsilon, ValuesChanged);
            SideLookingCellEnd = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.SideLookingMinCellSize + deviceConfig.ChannelShapeConfiguration.SideLookingMinBlankingDistance)-epsilon, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.MaxRange * 1.15)+epsilon, ValuesChanged);
            SideLookingNumberOfCells = new ValidatedInt32(1, 128, ValuesChanged);
            // Has no range of its own. RefreshValues checks it against the cell size, blanking and
            // range, and sets a global message when it fails.
            SideLookingBeginMultiCellDistance = new ValidatedDouble(editingFormat, true, ValuesChanged);
            SideLookingCellSize = new ValidatedDouble(editingFormat, true, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.SideLookingMinCellSize)-epsilon, PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.ChannelShapeConfiguration.SideLookingMaxCellSize)+epsilon, ValuesChanged);
            // Degrees rather than a length, so it keeps a fixed two-decimal format and the -360 to
            // 360 range in any unit system.
            HeadingOffsetDegrees = new ValidatedDouble("F2", true, -360.0, 360.0, ValuesChanged);

            // The mean-velocity, volume and threshold inputs have no range and no ValuesChanged
            // callback, so editing them does not redraw. CheckIsValid checks them only when the
            // related mode or switch is on.
            MeanVelocityEquationOffset = new ValidatedDouble("F3", true);
            MeanVelocityEquationCoefficient = new ValidatedDouble("F3", true);
            MeanVelocityEquationStageCoefficient = new ValidatedDouble("F3", true);

            InitialVolumeValue = new ValidatedDouble(UiUtilities.GetDisplayStringFormat(PresentationConstants.VolumeUnit), true);
            FlowThreshold = new ValidatedDouble(UiUtilities.GetDisplayStringFormat(PresentationConstants.FlowUnit), true);
            VelocityThreshold = new ValidatedDouble(UiUtilities.GetDisplayStringFormat(PresentationConstants.VelocityUnit), true);
            StageThreshold = new ValidatedDouble(UiUtilities.GetDisplayStringFormat(PresentationConstants.LengthUnit), true);

            // Only the two coefficients are wired, because CheckMeanVelocityEquation reads only
            // them and not the offset.
            MeanVelocityEquationCoefficient.ValueChanged += CheckMeanVelocityEquation;
            MeanVelocityEquationStageCoefficient.ValueChanged += CheckMeanVelocityEquation;

            // Hidden only when the Elite option is off, service mode is off and the stored type is
            // Theoretical.
            IsMeanVelocityGroupBoxVisible = deviceConfig.IsEliteOptionEnabled || AppContext.IsServiceModeEnabled ||
                                            deviceConfig.FlowSettingsConfiguration.MeanVelocityEquationType != MeanVelocityEquationType.Theoretical;
            // Assigned to the field rather than the property, so CheckMeanVelocityEquation does
            // not run before the coefficients hold their loaded values.
            _meanVelocityEquationType = deviceConfig.FlowSettingsConfiguration.MeanVelocityEquationType;
            // The offset is converted as a velocity; both coefficients are copied without unit
            // conversion.
            MeanVelocityEquationOffset.Value = PresentationConstants.VelocityUnit.ConvertFromBaseUnit(deviceConfig.FlowSettingsConfiguration.MeanVelocityEquationOffset);
            MeanVelocityEquationCoefficient.Value = deviceConfig.FlowSettingsConfiguration.MeanVelocityEquationCoefficient;
            MeanVelocityEquationStageCoefficient.Value = deviceConfig.FlowSettingsConfiguration.MeanVelocityEquationStageCoefficient;

            _indexVelocityType = deviceConfig.FlowSettingsConfiguration.IndexVelocityType;

            _indexVelocityTypeSl = deviceConfig.FlowSettingsConfiguration.IndexVelocityTypeSl;

            _flowInitializeVolume = deviceConfig.FlowSettingsConfiguration.FlowInitializeVolume;
            InitialVolumeValue.Value = PresentationConstants.VolumeUnit.ConvertFromBaseUnit(deviceConfig.FlowSettingsConfiguration.InitialVolumeValue);

            _useFlowThreshold = deviceConfig.FlowSettingsConfiguration.UseFlowThreshold;
            FlowThreshold.Value = PresentationConstants.FlowUnit.ConvertFromBaseUnit(deviceConfig.FlowSettingsConfiguration.FlowThreshold);

            _useVelocityThreshold = deviceConfig.FlowSettingsConfiguration.UseVelocityThreshold;
            VelocityThreshold.Value = PresentationConstants.VelocityUnit.ConvertFromBaseUnit(deviceConfig.FlowSettingsConfiguration.VelocityThreshold);

            _useStageThreshold = deviceConfig.FlowSettingsConfiguration.UseStageThreshold;
            StageThreshold.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.FlowSettingsConfiguration.StageThreshold);

            _useReverseFlow = deviceConfig.FlowSettingsConfiguration.UseReverseFlow;
            _useVelocityFilter = deviceConfig.FlowSettingsConfiguration.UseVelocityFilter;
            _useSnrFilter = deviceConfig.FlowSettingsConfiguration.UseSnrFilter;
            _useSmartPulse = deviceConfig.FlowSettingsConfiguration.UseSmartPulse;
            // Evaluated once at construction, with the same below-10 threshold that
            // GetAllowedChannelTypes uses to limit SL types to None.
            IsFastSampling = deviceConfig.SampleDuration < 10.0;
            // A version threshold or a recalculating snapshot unlocks the longer mean-velocity and
            // side-looking index velocity lists.
            _useAllVelocityTypes = (deviceConfig.InstrumentVersion >= 2204) || SystemConfigurationEditorViewModel.DeviceInfoSnapshot.IsRecalculating;

            // Both collections are created empty here and filled by
            // TransferDeviceConfigurationToEditedValues. After that they are only emptied and
            // refilled, never replaced.
            ChannelCustomShape = new NotifyItemsChangedObservableCollection<PositionsModel>();
            AreaEquations = new ObservableCollection<AreaEquation>();
           
            // Goes through the property, so its visibility logic runs when the stored mode differs
            // from the field's initial value.
            SampleRateMode = deviceConfig.SampleRateMode;
            // Custom is offered only if the device is already in Custom mode, and it is placed
            // third after Reduced and Default. The list is fixed at construction, so Custom stays
            // selectable after switching away from it.
            SampleRateItems = new ReadOnlyCollection<IqSampleRateMode>(SampleRateMode != (IqSampleRateMode.Custom) ? new[] {IqSampleRateMode.Reduced, IqSampleRateMode.Default} : new[] {IqSampleRateMode.Reduced, IqSampleRateMode.Default, SampleRateMode});

            // Set explicitly because the SampleRateMode setter above does nothing when the stored
            // mode equals the field's initial value.
            IsCustomSampleRateVisible = Visibility.Collapsed;
            if (SampleRateMode == IqSampleRateMode.Custom)
            {
                IsCustomSampleRateVisible = Visibility.Visible;
            }

            // No ValuesChanged callback, so ping delay edits do not redraw. The device
            // configuration must hold at least two BeamInfo entries, read as beam 1 and beam 2.
            Beam1PingDelay = new ValidatedDouble("F3", true, 0.0, 50000.0);
            Beam2PingDelay = new ValidatedDouble("F3", true, 0.0, 50000.0);
            Beam1PingDelay.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.BeamInfo[0].PingDelay);
            Beam2PingDelay.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfig.BeamInfo[1].PingDelay);
            
            // Loads the shape values and ends with RefreshValues, so the error messages and the
            // drawing copy are current when construction finishes.
            TransferDeviceConfigurationToEditedValues(deviceConfig);

            // Subscribed only after the initial load, so filling ChannelCustomShape above does not
            // reach PointDataChanged.
            ChannelCustomShape.ItemChanged += PointDataChanged;
        }

        /// <summary>
        /// Runs when a point inside ChannelCustomShape changes. RefreshValues first rebuilds the
        /// drawing copy from the edited points. ToList then makes a new list reference, so the
        /// SelectedPositions setter's reference check passes, and it notifies and rewraps the
        /// drawing copy with the same configuration and selection.
        /// </summary>
        private void PointDataChanged(object sender, NotifyItemsChangedObservableCollectionEventArgs<PositionsModel> e)
        {
            RefreshValues();
            // make the UI refresh the points list
            SelectedPositions = SelectedPositions.ToList();
        }

        public ISystemConfigurationEditorViewModel SystemConfigurationEditorViewModel { get; private set; }

        public AppContextModel AppContext { get; private set; }

        public NotifyItemsChangedObservableCollection<PositionsModel> ChannelCustomShape { get; private set; }

        public ObservableCollection<AreaEquation> AreaEquations { get; private set; }

        /// <summary>
        /// Stored from the constructor argument; nothing else in this class reads it.
        /// </summary>
        public bool IsVelocityView { get; private set; }
        public bool IsMeanVelocityGroupBoxVisible { get; private set; }

        /// <summary>
        /// Set once in the constructor from SampleDuration. IsFastOrRecalculating combines it with
        /// the snapshot's recalculating flag.
        /// </summary>
        public bool IsFastSampling
        {
            get; set;
        }

        /// <summary>
        /// Setting a different type reruns CheckMeanVelocityEquation. That clears the
        /// nonzero-coefficient message when leaving Index and can raise it when entering Index with
        /// both coefficients at zero.
        /// </summary>
        public MeanVelocityEquationType MeanVelocityEquationType
        {
            get
            {
                return _meanVelocityEquationType;
            }
            set
            {
                if (_meanVelocityEquationType != value)
                {
                    _meanVelocityEquationType = value;
                    NotifyPropertyChanged("MeanVelocityEquationType");
                    CheckMeanVelocityEquation(null, null);
                }
            }
        }

        /// <summary>
        /// Builds a new list on every read. Theoretical and Index are always present; the two
        /// per-beam Theoretical types are added only when _useAllVelocityTypes is set.
        /// </summary>
        public List<MeanVelocityEquationType> MeanVelocityEquationTypesVersionSpecific
        {
            get
            {
                List<MeanVelocityEquationType> mvEquationType = new List<MeanVelocityEquationType>();

                if (_useAllVelocityTypes)
                {
                    mvEquationType.Add(MeanVelocityEquationType.Theoretical);
                    mvEquationType.Add(MeanVelocityEquationType.Index);
                    mvEquationType.Add(MeanVelocityEquationType.TheoreticalBeam1);
                    mvEquationType.Add(MeanVelocityEquationType.TheoreticalBeam2);
                }
                else
                {
                    mvEquationType.Add(MeanVelocityEquationType.Theoretical);
                    mvEquationType.Add(MeanVelocityEquationType.Index);
                }
                return mvEquationType;
            }
        }

        /// <summary>
        /// Also builds a new list on every read: eight types normally, or twelve when
        /// _useAllVelocityTypes appends the four Obs entries after the common eight.
        /// </summary>
        public List<IndexVelocitySlType> IndexVelocitySlTypesVersionSpecific
        {
            get
            {
                List<IndexVelocitySlType> slIndVelocityType = new List<IndexVelocitySlType>();

                if (_useAllVelocityTypes)
                {
                    slIndVelocityType.Add(IndexVelocitySlType.VxMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VyMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VxCell);
                    slIndVelocityType.Add(IndexVelocitySlType.VyCell);
                    slIndVelocityType.Add(IndexVelocitySlType.VMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VCell);
                    slIndVelocityType.Add(IndexVelocitySlType.Beam1);
                    slIndVelocityType.Add(IndexVelocitySlType.Beam2);
                    slIndVelocityType.Add(IndexVelocitySlType.Obs1McX);
                    slIndVelocityType.Add(IndexVelocitySlType.Obs2McX);
                    slIndVelocityType.Add(IndexVelocitySlType.Obs1IvcX);
                    slIndVelocityType.Add(IndexVelocitySlType.Obs2IvcX);
                }
                else
                {
                    slIndVelocityType.Add(IndexVelocitySlType.VxMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VyMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VxCell);
                    slIndVelocityType.Add(IndexVelocitySlType.VyCell);
                    slIndVelocityType.Add(IndexVelocitySlType.VMain);
                    slIndVelocityType.Add(IndexVelocitySlType.VCell);
                    slIndVelocityType.Add(IndexVelocitySlType.Beam1);
                    slIndVelocityType.Add(IndexVelocitySlType.Beam2);
                }
                return slIndVelocityType;
            }
        }

        public ValidatedDouble MeanVelocityEquationOffset { get; private set; }
        public ValidatedDouble MeanVelocityEquationCoefficient { get; private set; }
        public ValidatedDouble MeanVelocityEquationStageCoefficient { get; private set; }

        /// <summary>
        /// Plain notifying properties; neither index velocity type feeds RefreshValues or
        /// CheckIsValid.
        /// </summary>
        public IndexVelocityType IndexVelocityType
        {
            get
            {
                return _indexVelocityType;
            }
            set
            {
                if (_indexVelocityType != value)
                {
                    _indexVelocityType = value;
                    NotifyPropertyChanged("IndexVelocityType");
                }
            }
        }

        public IndexVelocitySlType IndexVelocityTypeSl
        {
            get
            {
                return _indexVelocityTypeSl;
            }
            set
            {
                if (_indexVelocityTypeSl != value)
                {
                    _indexVelocityTypeSl = value;
                    NotifyPropertyChanged("IndexVelocityTypeSl");
                }
            }
        }

        /// <summary>
        /// Clones the current drawing configuration, writes the edited values into the clone with
        /// assignDefaultsForInvalidValues set to true, and wraps it with the current selection.
        /// Only the active channel type's fields are written, so values from earlier types stay in
        /// the copy. For example, switching from TrapezoidOpen to RoundPipe keeps the old depth and
        /// widths.
        /// </summary>
        private void TransferValuesToClonedDataForDrawing()
        {
            DeviceConfiguration config = ClonedDataForDrawing.DeviceConfiguration.Clone();
            TransferEditedValuesToDeviceConfiguration(config, true);
            ClonedDataForDrawing = new ClonedDataForDrawing(config, SelectedPositions, SelectedEquation);
        }

        /// <summary>
        /// Read live from the snapshot on every access, unlike the option flags cached in the
        /// constructor.
        /// </summary>
        public bool IsPipeFirmware
        {
            get
            {
                return SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IsPipeFirmware;
            }
        }

        /// <summary>
        /// Service mode always reports true, whatever the snapshot says.
        /// </summary>
        public bool IsRecalculating
        {
            get
            {
                if (AppContext.IsServiceModeEnabled)
                {
                    return true;
                }

                return SystemConfigurationEditorViewModel.DeviceInfoSnapshot.IsRecalculating;
            }

        }

        public bool IsSideLooking
        {
            get
            {
                return SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IsSideLooking;
            }
        }

        /// <summary>
        /// The private setter means only TransferValuesToClonedDataForDrawing and the two selection
        /// setters replace it, each time with a newly constructed instance.
        /// </summary>
        public ClonedDataForDrawing ClonedDataForDrawing
        {
            get
            {
                return _clonedDataForDrawing;
            }
            private set
            {
                if (_clonedDataForDrawing != value)
                {
                    _clonedDataForDrawing = value;
                    NotifyPropertyChanged("ClonedDataForDrawing");
                }
            }
        }

        /// <summary>
        /// A value not yet in ChannelTypesList is appended first, so a stored type outside the
        /// allowed list can still be shown as selected. RefreshValues runs even when the value is
        /// unchanged, so assigning the same type forces a redraw and revalidation.
        /// </summary>
        public ChannelType ChannelType
        {
            get
            {
                return _channelType;
            }
            set
            {
                if (_channelType != value)
                {
                    if (!ChannelTypesList.Contains(value))
                    {
                        ChannelTypesList.Add(value);
                    }
                    _channelType = value;
                    NotifyPropertyChanged("ChannelType");
                }

                RefreshValues();
            }
        }

        /// <summary>
        /// Unlike ChannelType, it refreshes only on a real change.
        /// TransferDeviceConfigurationToEditedValues covers the unchanged case with its own final
        /// RefreshValues. The None branch of TransferEditedValuesToDeviceConfiguration relies on
        /// this check to stop re-entering.
        /// </summary>
        public IqOrientation IqOrientation
        {
            get
            {
                return _iqOrientation;
            }
            set
            {
                if (_iqOrientation != value)
                {
                    _iqOrientation = value;
                    NotifyPropertyChanged("IqOrientation");
                    RefreshValues();
                }
            }
        }

        /// <summary>
        /// The volume mode and the three threshold switches only notify here. CheckIsValid reads
        /// them to decide which of the matching inputs must be valid.
        /// </summary>
        public FlowInitializeVolume FlowInitializeVolume
        {
            get
            {
                return _flowInitializeVolume;
            }
            set
            {
                if (_flowInitializeVolume != value)
                {
                    _flowInitializeVolume = value;
                    NotifyPropertyChanged("FlowInitializeVolume");
                }
            }
        }

        public ValidatedDouble InitialVolumeValue { get; private set; }

        public bool UseFlowThreshold
        {
            get
            {
                return _useFlowThreshold;
            }
            set
            {
                if (_useFlowThreshold != value)
                {
                    _useFlowThreshold = value;
                    NotifyPropertyChanged("UseFlowThreshold");
                }
            }
        }

        public ValidatedDouble FlowThreshold { get; private set; }

        public bool UseVelocityThreshold
        {
            get
            {
                return _useVelocityThreshold;
            }
            set
            {
                if (_useVelocityThreshold != value)
                {
                    _useVelocityThreshold = value;
                    NotifyPropertyChanged("UseVelocityThreshold");
                }
            }
        }

        public ValidatedDouble VelocityThreshold { get; private set; }

        public bool UseStageThreshold
        {
            get
            {
                return _useStageThreshold;
            }
            set
            {
                if (_useStageThreshold != value)
                {
                    _useStageThreshold = value;
                    NotifyPropertyChanged("UseStageThreshold");
                }
            }
        }

        public ValidatedDouble StageThreshold { get; private set; }

        /// <summary>
        /// The reverse-flow, filter and smart-pulse switches are loaded in the constructor and
        /// exposed for binding; no method in this class reads them.
        /// </summary>
        public bool UseReverseFlow
        {
            get
            {
                return _useReverseFlow;
            }
            set
            {
                if (_useReverseFlow != value)
                {
                    _useReverseFlow = value;
                    NotifyPropertyChanged("UseReverseFlow");
                }
            }
        }

        public bool UseVelocityFilter
        {
            get
            {
                return _useVelocityFilter;
            }
            set
            {
                if (_useVelocityFilter != value)
                {
                    _useVelocityFilter = value;
                    NotifyPropertyChanged("UseVelocityFilter");
                }
            }
        }

        public bool UseSnrFilter
        {
            get
            {
                return _useSnrFilter;
            }
            set
            {
                if (_useSnrFilter != value)
                {
                    _useSnrFilter = value;
                    NotifyPropertyChanged("UseSnrFilter");
                }
            }
        }

        public bool UseSmartPulse
        {
            get
            {
                return _useSmartPulse;
            }
            set
            {
                if (_useSmartPulse != value)
                {
                    _useSmartPulse = value;
                    NotifyPropertyChanged("UseSmartPulse");
                }
            }
        }

        /// <summary>
        /// Can grow after construction through the ChannelType setter; nothing removes entries.
        /// </summary>
        public ObservableCollection<ChannelType> ChannelTypesList { get; private set; }

        public ObservableCollection<IqOrientation> AllowedOrientations { get; private set; }

        /// <summary>
        /// Like ChannelType, it runs RefreshValues even without a change. The value reaches a
        /// configuration only for Irregular and IrregularPipe.
        /// </summary>
        public SurveyOrigin SurveyOrigin
        {
            get
            {
                return _surveyOrigin;
            }
            set
            {
                if (_surveyOrigin != value)
                {
                    _surveyOrigin = value;
                    NotifyPropertyChanged("SurveyOrigin");
                }

                RefreshValues();
            }
        }

        /// <summary>
        /// Set by RefreshValues from the point checks. CheckIsValid treats any non-null value as an
        /// invalid irregular channel.
        /// </summary>
        public string PointsErrorMessage
        {
            get
            {
                return _pointsErrorMessage;
            }
            set
            {
                if (_pointsErrorMessage != value)
                {
                    _pointsErrorMessage = value;
                    NotifyPropertyChanged("PointsErrorMessage");
                }
            }
        }

        public string VelocityCellErrorMessage
        {
            get
            {
                return _velocityCellErrorMessage;
            }
            set
            {
                if (_velocityCellErrorMessage != value)
                {
                    _velocityCellErrorMessage = value;
                    NotifyPropertyChanged("VelocityCellErrorMessage");
                }
            }
        }

        /// <summary>
        /// Compared by reference, so assigning the same list does nothing; PointDataChanged passes
        /// a copy for that reason. A new list rewraps the existing drawing configuration without
        /// cloning or revalidating it.
        /// </summary>
        public IList<PositionsModel> SelectedPositions
        {
            get
            {
                return _selectedPositions;
            }
            set
            {
                if (_selectedPositions != value)
                {
                    _selectedPositions = value;
                    NotifyPropertyChanged("SelectedPositions");
                    ClonedDataForDrawing = new ClonedDataForDrawing(ClonedDataForDrawing.DeviceConfiguration, _selectedPositions, _selectedEquation);
                }
            }
        }

        /// <summary>
        /// Same pattern as SelectedPositions: a new equation rewraps the existing drawing
        /// configuration, so only the selection in the drawing copy changes.
        /// </summary>
        public AreaEquation SelectedEquation
        {
            get
            {
                return _selectedEquation;
            }
            set
            {
                if (_selectedEquation != value)
                {
                    _selectedEquation = value;
                    NotifyPropertyChanged("SelectedEquation");
                    ClonedDataForDrawing = new ClonedDataForDrawing(ClonedDataForDrawing.DeviceConfiguration,
                                                                    _selectedPositions, SelectedEquation);
                }
            }
        }

        /// <summary>
        /// Filled by RefreshValues from the area-equation check for Equation channels, and cleared
        /// for every other type.
        /// </summary>
        public string EquationsErrorMessage
        {
            get
            {
                return _equationsErrorMessage;
            }
            set
            {
                if (_equationsErrorMessage != value)
                {
                    _equationsErrorMessage = value;
                    NotifyPropertyChanged("EquationsErrorMessage");
                }
            }
        }

        /// <summary>
        /// Position and shape inputs hold display-unit values; every transfer converts them through
        /// PresentationConstants.LengthUnit.
        /// </summary>
        public ValidatedDouble InstrumentY { get; private set; }

        public ValidatedDouble InstrumentZ { get; private set; }

        public ValidatedDouble ChannelDepth { get; private set; }

        public ValidatedDouble ChannelTopWidth { get; private set; }

        public ValidatedDouble ChannelBottomWidth { get; private set; }

        public ValidatedDouble ChannelPipeDiameter { get; private set; }

        public ValidatedDouble ChannelPipeWidth { get; private set; }

        public ValidatedDouble ChannelPipeHeight { get; private set; }

        public ValidatedDouble SideLookingCellBegin { get; private set; }

        public ValidatedDouble SideLookingCellEnd { get; private set; }

        public ValidatedInt32 SideLookingNumberOfCells { get; private set; }

        /// <summary>
        /// Holds the blanking distance plus the cell size.
        /// TransferEditedValuesToDeviceConfiguration derives the blanking distance back from it.
        /// </summary>
        public ValidatedDouble SideLookingBeginMultiCellDistance { get; private set; }

        public ValidatedDouble SideLookingCellSize { get; private set; }

        public ValidatedDouble HeadingOffsetDegrees { get; private set; }

        /// <summary>
        /// A change toggles IsCustomSampleRateVisible. The ping delays for each mode are written
        /// only by TransferEditedValuesToDeviceConfiguration.
        /// </summary>
        public IqSampleRateMode SampleRateMode
        {
            get
            {
                return _sampleRateMode;
            }
            set
            {
                if (_sampleRateMode != value)
                {
                    _sampleRateMode = value;
                    NotifyPropertyChanged("SampleRateMode");
                    
                    if (_sampleRateMode == IqSampleRateMode.Custom)
                    {
                        IsCustomSampleRateVisible = Visibility.Visible;
                    }
                    else
                    {
                        IsCustomSampleRateVisible = Visibility.Collapsed;
                    }
                }
            }
        }

        public ReadOnlyCollection<IqSampleRateMode> SampleRateItems { get; private set; }

        /// <summary>
        /// Notifies on every assignment, even when the value is the same.
        /// </summary>
        public Visibility IsCustomSampleRateVisible
        {
            get
            {
                return _isCustomSampleRateVisible;
            }
            set
            {
                _isCustomSampleRateVisible = value;
                NotifyPropertyChanged("IsCustomSampleRateVisible");
            }
        }
        
        public ValidatedDouble Beam1PingDelay { get; private set; }

        public ValidatedDouble Beam2PingDelay { get; private set; }
        
        /// <summary>
        /// The checks run in this order: the snapshot's pipe option, then service mode, then SL
        /// instrument types, then the Elite option. Anything left over gets Irregular and
        /// TrapezoidClosed.
        /// </summary>
        public IEnumerable<ChannelType> GetAllowedChannelTypes()
        {
            if (SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IsPipeOptionEnabled)
            {
                // If none of these flags hold, control passes the else block and reaches the
                // two-type list at the end.
                if (AppContext.IsServiceModeEnabled || _isPipeOptionEnabled || _isEliteOptionEnabled)
                {
                    // Enum.GetValues returns members sorted by underlying value. Reversing,
                    // skipping one and reversing again drops the highest one, so members A, B, C
                    // give A, B.
                    ChannelType[] allTypes = Enum.GetValues(typeof(ChannelType)).Cast<ChannelType>().ToArray();

                    return allTypes.Reverse().Skip(1).Reverse();
                }
            }
            else
            {
                if (AppContext.IsServiceModeEnabled)
                {
                    // Service mode without the pipe option offers every member, including the
                    // highest one that the branch above drops.
                    return Enum.GetValues(typeof (ChannelType)).Cast<ChannelType>().ToArray();
                }
                // Outside service mode, these instrument types are the only ones whose fixed lists
                // here include None, and there it comes last.
                if (SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL1500 ||
                    SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL3000 ||
                    SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL500)
                {
                    // Fast sampling on these types allows None only.
                    if (SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.SampleDuration < 10)
                    {
                        return new[] { ChannelType.None };
                    }
                    
                    return new[] { ChannelType.Irregular, ChannelType.TrapezoidClosed, ChannelType.TrapezoidOpen, ChannelType.Equation, ChannelType.None };
                }
                
                // Elite adds TrapezoidOpen and Equation to the base pair, but not None.
                if (_isEliteOptionEnabled)
                {
                    return new[] { ChannelType.Irregular, ChannelType.TrapezoidClosed, ChannelType.TrapezoidOpen, ChannelType.Equation };
                }
            }
            return new[] { ChannelType.Irregular, ChannelType.TrapezoidClosed };
        }

        /// <summary>
        /// Service mode gets all four orientations and SL types get only the two side-looking ones.
        /// Otherwise TrapezoidClosed and Irregular are up-looking only, and other types may look up
        /// or down. It reads ChannelType, so the result depends on when it is called.
        /// </summary>
        public IEnumerable<IqOrientation> GetAllowedOrientations()
        {
            if (AppContext.IsServiceModeEnabled)
            {
                return new[] { IqOrientation.UpLooking, IqOrientation.DownLooking, IqOrientation.SideLookingLeft, IqOrientation.SideLookingRight };
            }
            if (SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL1500 ||
                SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL3000 ||
                SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType == IqType.SL500)
            {
                return new[] { IqOrientation.SideLookingLeft, IqOrientation.SideLookingRight };
            }
            else
            {
                if (ChannelType == ChannelType.TrapezoidClosed || ChannelType == ChannelType.Irregular)
                {
                    return new[] { IqOrientation.UpLooking };
                }
            }
            return new[] { IqOrientation.UpLooking, IqOrientation.DownLooking };
        }

        /// <summary>
        /// Loads a configuration into the inputs. ChannelType and SurveyOrigin come first, and each
        /// triggers RefreshValues while the inputs still hold earlier values. The final
        /// RefreshValues, after all inputs and the orientation, leaves the drawing copy and
        /// messages matching the loaded configuration.
        /// </summary>
        public void TransferDeviceConfigurationToEditedValues(DeviceConfiguration deviceConfiguration)
        {
            ChannelType = deviceConfiguration.ChannelShapeConfiguration.ChannelType;
            SurveyOrigin = deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin;

            // Removes items from the end one at a time, so the view receives individual removals
            // rather than a reset.
            while (ChannelCustomShape.Count > 0)
            {
                ChannelCustomShape.RemoveAt(ChannelCustomShape.Count - 1);
            }

            // add new points
            foreach (PositionYzz2 stagedPosition in deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape)
            {
                // Each stored point gets its own PositionsModel. Edited values return to a
                // configuration only through TransferEditedValuesToDeviceConfiguration.
                ChannelCustomShape.Add(new PositionsModel(stagedPosition));
            }

            while (AreaEquations.Count > 0)
            {
                AreaEquations.RemoveAt(AreaEquations.Count - 1);
            }

            // Sorted by MinStage in ascending order: stored minimums of 2.0, 0.0 and 1.0 load as
            // 0.0, 1.0, 2.0.
            foreach (AreaEquation equation in deviceConfiguration.ChannelShapeConfiguration.AreaEquations.OrderBy(e => e.MinStage))
            {
                AreaEquations.Add(equation);
            }

            InstrumentY.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y);
            InstrumentZ.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Z);

            ChannelDepth.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelDepth);
            ChannelTopWidth.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth);
            ChannelBottomWidth.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth);

            ChannelPipeDiameter.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelPipeDiameter);
            ChannelPipeWidth.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelPipeWidth);
            ChannelPipeHeight.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.ChannelPipeHeight);

            SideLookingCellBegin.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin);
            SideLookingCellEnd.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd);
            SideLookingNumberOfCells.Value = deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells;
            // Shown as the blanking distance plus the cell size: a blanking of 0.2 and a cell of
            // 0.1 load as 0.3 base units before unit conversion.
            // TransferEditedValuesToDeviceConfiguration subtracts the cell size again, giving 0.2
            // back.
            SideLookingBeginMultiCellDistance.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize);
            SideLookingCellSize.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize);
            // Instruments below the version threshold show a heading offset of 0.0, whatever value
            // is stored.
            if (deviceConfiguration.InstrumentVersion >= 178)
            {
                HeadingOffsetDegrees.Value = deviceConfiguration.ChannelShapeConfiguration.HeadingOffsetDegrees;
            }
            else
            {
                HeadingOffsetDegrees.Value = 0.0;
            }

            // Assigned last, after every input is loaded, so the refresh it triggers on a change
            // sees the new values.
            IqOrientation = deviceConfiguration.ChannelShapeConfiguration.IqOrientation;

            RefreshValues();
        }

        /// <summary>
        /// Writes the inputs back in base units. Only the fields used by the current channel type
        /// are written; the others keep whatever the target already holds. The flag goes to every
        /// GetValueOrDefault call; the ping delays read Value directly instead.
        /// </summary>
        public void TransferEditedValuesToDeviceConfiguration(DeviceConfiguration deviceConfiguration, bool assignDefaultsForInvalidValues)
        {
            deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType;
            // Written for every type. None overwrites it with (0, 0) further down, so that
            // case must stay after this line.
            deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition =
                new PositionYzz2(
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        InstrumentY.GetValueOrDefault(assignDefaultsForInvalidValues)),
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        InstrumentZ.GetValueOrDefault(assignDefaultsForInvalidValues)));

            switch (ChannelType)
            {
                case ChannelType.TrapezoidClosed:
                case ChannelType.TrapezoidOpen:
                    // Both trapezoid types write bottom width, depth and top width; the pipe and
                    // irregular fields stay as the target had them.
                    deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelBottomWidth.GetValueOrDefault(assignDefaultsForInvalidValues));
                    deviceConfiguration.ChannelShapeConfiguration.ChannelDepth = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelDepth.GetValueOrDefault(assignDefaultsForInvalidValues));
                    deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelTopWidth.GetValueOrDefault(assignDefaultsForInvalidValues));
                    break;

                case ChannelType.RoundPipe:
                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeDiameter = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelPipeDiameter.GetValueOrDefault(assignDefaultsForInvalidValues));
                    break;

                case ChannelType.EllipsePipe:
                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeWidth = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelPipeWidth.GetValueOrDefault(assignDefaultsForInvalidValues));
                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeHeight = PresentationConstants.LengthUnit.ConvertToBaseUnit(ChannelPipeHeight.GetValueOrDefault(assignDefaultsForInvalidValues));
                    break;

                case ChannelType.Irregular:
                case ChannelType.IrregularPipe:
                    deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin;
                    // Converts Y, Z and Z2 of every point. For Irregular, Z2 is still written,
                    // although only IrregularPipe requires it to be valid.
                    deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape =
                        ChannelCustomShape.Select(p => new PositionYzz2(
                            PresentationConstants.LengthUnit.ConvertToBaseUnit(p.Y.GetValueOrDefault(assignDefaultsForInvalidValues)), 
                            PresentationConstants.LengthUnit.ConvertToBaseUnit(p.Z.GetValueOrDefault(assignDefaultsForInvalidValues)),
                            PresentationConstants.LengthUnit.ConvertToBaseUnit(p.Z2.GetValueOrDefault(assignDefaultsForInvalidValues)))).ToArray();
                    break;

                case ChannelType.Equation:
                    // Copies each equation field by field into a new AreaEquation, so the target
                    // does not hold the editor's instances.
                    deviceConfiguration.ChannelShapeConfiguration.AreaEquations = AreaEquations.Select(ae => new AreaEquation(ae.EquationType, ae.MinStage, ae.MaxStage, ae.ConstantA, ae.ConstantB, ae.ConstantC)).ToArray();
                    // Side-looking Equation channels also store depth and top width, with the
                    // bottom width set equal to the top width.
                    if (deviceConfiguration.IsSideLooking)
                    {
                        deviceConfiguration.ChannelShapeConfiguration.ChannelDepth =
                            PresentationConstants.LengthUnit.ConvertToBaseUnit(
                                ChannelDepth.GetValueOrDefault(assignDefaultsForInvalidValues));
                        deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth =
                            PresentationConstants.LengthUnit.ConvertToBaseUnit(
                                ChannelTopWidth.GetValueOrDefault(assignDefaultsForInvalidValues));
                        deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth = deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth;
                    }
                    break;

                case ChannelType.None:
                    // Besides zeroing the position, this branch sets this model's IqOrientation. A
                    // change there runs RefreshValues, which calls this method again on a fresh
                    // clone. On that pass the orientation is already SideLookingRight, so the
                    // setter does nothing and the recursion ends.
                    deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition = new PositionYzz2(0.0, 0.0);
                    // Forced the orientation due to drawing issues
                    IqOrientation = IqOrientation.SideLookingRight;
                    break;
            }
            // Placed after the switch so that an orientation forced by None is the one
            // stored.
            deviceConfiguration.ChannelShapeConfiguration.IqOrientation = IqOrientation;

            // Decided by the target configuration's IsSideLooking flag, not by the IqOrientation
            // value.
            if (deviceConfiguration.IsSideLooking)
            {
                deviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin =
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        SideLookingCellBegin.GetValueOrDefault(assignDefaultsForInvalidValues));
                deviceConfiguration.ChannelShapeConfiguration.SideLookingCellEnd =
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        SideLookingCellEnd.GetValueOrDefault(assignDefaultsForInvalidValues));
                deviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells =
                    SideLookingNumberOfCells.GetValueOrDefault(assignDefaultsForInvalidValues);
                deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize =
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        SideLookingCellSize.GetValueOrDefault(assignDefaultsForInvalidValues));
                deviceConfiguration.ChannelShapeConfiguration.SideLookingMultiCellBeginDistance =
                    PresentationConstants.LengthUnit.ConvertToBaseUnit(
                        SideLookingBeginMultiCellDistance.GetValueOrDefault(assignDefaultsForInvalidValues));
                // The stored blanking distance is the multi-cell begin minus the cell size: a
                // begin of 0.3 with a cell of 0.1 stores 0.2.
                double distanceToBlanking = deviceConfiguration.ChannelShapeConfiguration.SideLookingMultiCellBeginDistance - deviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize;
                deviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance = distanceToBlanking;
                if (deviceConfiguration.InstrumentVersion >= 178)
                {
                    deviceConfiguration.ChannelShapeConfiguration.HeadingOffsetDegrees = HeadingOffsetDegrees.GetValueOrDefault(assignDefaultsForInvalidValues);
                }
                else
                {
                    // does not support this
                    deviceConfiguration.ChannelShapeConfiguration.HeadingOffsetDegrees = 0.0;
                }
            }

            // Custom keeps the entered per-beam delays. Medium and Fast overwrite both beams with
            // fixed values, which are larger for the SL1500. A delay already within 0.001 of
            // its target is left untouched.
            deviceConfiguration.SampleRateMode = SampleRateMode;
            if (SampleRateMode == IqSampleRateMode.Custom)
            {
                if (Math.Abs(deviceConfiguration.BeamInfo[0].PingDelay - (double)Beam1PingDelay.Value) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[0].PingDelay = PresentationConstants.LengthUnit.ConvertToBaseUnit((double)Beam1PingDelay.Value);
                }
                if (Math.Abs(deviceConfiguration.BeamInfo[1].PingDelay - (double)Beam2PingDelay.Value) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[1].PingDelay = PresentationConstants.LengthUnit.ConvertToBaseUnit(Beam2PingDelay.Value);
                }
            }
            // Medium (the reduced rate) uses 12.0, or 40.0 for the SL1500, written as-is with no
            // unit conversion. Fast (the default, maximum rate) below works the same way with 6.0
            // or 22.0. These are the delays DeviceConfiguration reads back as those modes.
            double pingDelaySlow = 12.0;
            if (deviceConfiguration.IqType == IqType.SL1500)
            {
                pingDelaySlow = 40.0;
            }
            // Reduced, Default and Custom each match one branch. Any other mode leaves both stored
            // delays as they are.
            if (SampleRateMode == IqSampleRateMode.Reduced)
            {
                if (Math.Abs(deviceConfiguration.BeamInfo[0].PingDelay - pingDelaySlow) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[0].PingDelay = pingDelaySlow;
                }
                if (Math.Abs(deviceConfiguration.BeamInfo[1].PingDelay - pingDelaySlow) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[1].PingDelay = pingDelaySlow;
                }
            }

            double pingDelayFast = 6.0;
            if (deviceConfiguration.IqType == IqType.SL1500)
            {
                pingDelayFast = 22.0;
            }
            if (SampleRateMode == IqSampleRateMode.Default)
            {
                if (Math.Abs(deviceConfiguration.BeamInfo[0].PingDelay - pingDelayFast) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[0].PingDelay = pingDelayFast;
                }
                if (Math.Abs(deviceConfiguration.BeamInfo[1].PingDelay - pingDelayFast) >= 0.001)
                {
                    deviceConfiguration.BeamInfo[1].PingDelay = pingDelayFast;
                }
            }
        }

        /// <summary>
        /// Runs after nearly every shape edit. The drawing copy is rebuilt first because every
        /// check reads it. The shared instrument message is applied before the more specific
        /// checks, which then overwrite it on SideLookingNumberOfCells, SideLookingCellBegin and
        /// SideLookingCellEnd.
        /// </summary>
        public void RefreshValues()
        {
            TransferValuesToClonedDataForDrawing();

            // A null message clears the error. Applying the result to all twelve inputs keeps them
            // agreeing on one outcome.
            string errorMessage = CheckInstrumentInsideRegularShapedChannel() ? null : Lang.ValidationError_Instrumentnotinsidechannel;

            InstrumentY.SetGlobalErrorMessage(errorMessage);
            InstrumentZ.SetGlobalErrorMessage(errorMessage);
            ChannelDepth.SetGlobalErrorMessage(errorMessage);
            ChannelTopWidth.SetGlobalErrorMessage(errorMessage);
            ChannelBottomWidth.SetGlobalErrorMessage(errorMessage);
            ChannelPipeDiameter.SetGlobalErrorMessage(errorMessage);
            ChannelPipeWidth.SetGlobalErrorMessage(errorMessage);
            ChannelPipeHeight.SetGlobalErrorMessage(errorMessage);
            SideLookingCellBegin.SetGlobalErrorMessage(errorMessage);
            SideLookingCellEnd.SetGlobalErrorMessage(errorMessage);
            SideLookingNumberOfCells.SetGlobalErrorMessage(errorMessage);
            SideLookingCellSize.SetGlobalErrorMessage(errorMessage);
            const double epsilon = 0.0009999;
            double epsilonDistance = PresentationConstants.LengthUnit.ConvertFromBaseUnit(epsilon); //must account for units like F (fathom) and YD (yard)
            // The allowed multi-cell begin runs from the minimum blanking plus the cell size up to
            // the range minus the cell size minus the minimum blanking. With a blanking of 0.1, a
            // cell of 0.2 and a range of 3.0, that is 0.3 to 2.7 base units.
            double minBeginDistance = ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance + ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize;
            double maxBeginDistance =
                ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.MaxRange -
                ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize -
                ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance;
            // errorMessage still holds the instrument message here. A failed range check replaces
            // it, and if both checks fail the upper-bound message wins because it is assigned
            // second.
            if (ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMultiCellBeginDistance < ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize + ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance - epsilonDistance)
            {
                // The message ends with the bound converted to display units, formatted, and
                // followed by the unit abbreviation in parentheses.
                errorMessage = Lang.ValidationError_MultiCellBeginLocationGreaterThan + " " + 
                    PresentationConstants.LengthUnit.ConvertFromBaseUnit(minBeginDistance).ToString(PresentationConstants.LengthUnitStringFormat) + "(" + PresentationConstants.LengthUnitAbbreviation + ")";
            }
            if (ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMultiCellBeginDistance > ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.MaxRange - ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize - ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance)
            {
                errorMessage = Lang.ValidationError_MultiCellBeginLocationLessThan + " " + 
                    PresentationConstants.LengthUnit.ConvertFromBaseUnit(maxBeginDistance).ToString(PresentationConstants.LengthUnitStringFormat) + "(" + PresentationConstants.LengthUnitAbbreviation + ")";
            }
            SideLookingBeginMultiCellDistance.SetGlobalErrorMessage(errorMessage);

            // The cells may reach 1.15 times the range. With a range of 3.0 the limit is 3.45: 10
            // cells of 0.2 from a begin of 0.3 end at 2.3 and pass, while 20 cells end at 4.3 and
            // fail.
            double maxEndDistance = ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.MaxRange +
                ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.MaxRange *
                0.15;
            double distanceToAllCells = (ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells * ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellSize) +
                ClonedDataForDrawing.DeviceConfiguration.ChannelShapeConfiguration.SideLookingMultiCellBeginDistance;
            if (distanceToAllCells > maxEndDistance)
            {
                errorMessage = Lang.ValidationError_NumberOfCellsExceedsMaximumRange;
                SideLookingNumberOfCells.SetGlobalErrorMessage(errorMessage);
            }
            else
            {
                SideLookingNumberOfCells.SetGlobalErrorMessage(null);
            }
            // Helper methods check the integrated velocity cell bounds on the drawing copy. A pass
            // clears the message set above, including the instrument message.
            if (!DeviceConfigurationHelper.IsIvcBeginOk(ClonedDataForDrawing.DeviceConfiguration))
            {
                SideLookingCellBegin.SetGlobalErrorMessage(Lang.ValidationError_IntegratedVelocityCellBeginIsLessThanMultiCellBegin);
            }
            else
            {
                SideLookingCellBegin.SetGlobalErrorMessage(null);
            }
            if (!DeviceConfigurationHelper.IsIvcEndOk(ClonedDataForDrawing.DeviceConfiguration))
            {
                SideLookingCellEnd.SetGlobalErrorMessage(Lang.ValidationError_IntegratedVelocityCellEndIsGreaterThanMultiCellEnd);
            }
            else
            {
                SideLookingCellEnd.SetGlobalErrorMessage(null);
            }

            // Point checks run only for irregular types: first the per-point validity, then the
            // whole-shape checks. The whole-shape checks may also set messages on the instrument
            // and side-looking inputs, after the loop above has set them.
            if (ChannelType == ChannelType.Irregular || ChannelType == ChannelType.IrregularPipe)
            {
                if (!CheckChannelPointsValidStandalone())
                {
                    PointsErrorMessage = Lang.ValidationError_Pointcoordinatesnotvalid;
                } 
                else
                {
                    PointsErrorMessage = CheckChannelPointsValidGlobally();
                }
            }
            else
            {
                PointsErrorMessage = null;
            }

            // The helper returns the equation error as a message string; null means the equations
            // pass.
            if (ChannelType == ChannelType.Equation)
            {
                EquationsErrorMessage = DeviceConfigurationHelper.CheckAreaEquations(ClonedDataForDrawing.DeviceConfiguration);
            }
            else
            {
                EquationsErrorMessage = null;
            }
        }

        /// <summary>
        /// The callback given to every validated input created with one in the constructor. The
        /// sender and event details are ignored.
        /// </summary>
        private void ValuesChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            RefreshValues();
        }

        /// <summary>
        /// Returns true, meaning no error, for None or when any needed input fails its own
        /// range. This way the shared message only appears once every input has passed its
        /// individual check.
        /// </summary>
        private bool CheckInstrumentInsideRegularShapedChannel()
        {
            if (ChannelType == ChannelType.None)
            {
                return true;
            }

            if (!InstrumentY.IsValidStandalone || !InstrumentZ.IsValidStandalone)
            {
                return true;
            }

            // Irregular, IrregularPipe and Equation have no per-type inputs here, so only the
            // instrument position gates them before the helper runs.
            switch (ChannelType)
            {
                case ChannelType.TrapezoidClosed:
                case ChannelType.TrapezoidOpen:
                    if (!ChannelDepth.IsValidStandalone || !ChannelTopWidth.IsValidStandalone || !ChannelBottomWidth.IsValidStandalone)
                    {
                        return true;
                    }
                    break;

                case ChannelType.RoundPipe:
                    if (!ChannelPipeDiameter.IsValidStandalone)
                    {
                        return true;
                    }
                    break;

                case ChannelType.EllipsePipe:
                    if (!ChannelPipeWidth.IsValidStandalone || !ChannelPipeHeight.IsValidStandalone)
                    {
                        return true;
                    }
                    break;

            }

            // Reached only when every needed input passes its own range. The helper judges the
            // drawing copy, not the inputs directly.
            return DeviceConfigurationHelper.CheckInstrumentInsideRegularShapedChannel(ClonedDataForDrawing.DeviceConfiguration);
        }

        /// <summary>
        /// Returns false at the first failing group. The multi-cell begin input is checked for
        /// every type, side-looking or not. The two switches match except that a side-looking None
        /// returns true at once, while any other None keeps isChannelValid true and continues to
        /// the later checks.
        /// </summary>
        public bool CheckIsValid()
        {
            if (!SideLookingBeginMultiCellDistance.IsValid)
            {
                return false;
            }

            // The shape is checked first; the mean-velocity, volume, threshold and None checks
            // below apply to every channel type but a side-looking None.
            bool isChannelValid = true;
            // A channel type not listed in either switch leaves isChannelValid true.
            if (IsSideLooking)
            {
                switch (ChannelType)
                {
                    case ChannelType.TrapezoidClosed:
                    case ChannelType.TrapezoidOpen:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelDepth.IsValid && ChannelTopWidth.IsValid && ChannelBottomWidth.IsValid;
                        break;

                    case ChannelType.RoundPipe:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelPipeDiameter.IsValid;
                        break;

                    case ChannelType.EllipsePipe:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelPipeHeight.IsValid && ChannelPipeWidth.IsValid;
                        break;
                    
                    case ChannelType.Irregular:
                    case ChannelType.IrregularPipe:
                        // Irregular validity also depends on PointsErrorMessage, which is current
                        // only after RefreshValues has run.
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && PointsErrorMessage == null;
                        break;

                    case ChannelType.Equation:
                        // Equation channels need only InstrumentZ. InstrumentY is not checked.
                        isChannelValid = InstrumentZ.IsValid && EquationsErrorMessage == null;
                        break;

                    case ChannelType.None:
                        return true;
                }
            }
            else
            {
                switch (ChannelType)
                {
                    case ChannelType.TrapezoidClosed:
                    case ChannelType.TrapezoidOpen:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelDepth.IsValid && ChannelTopWidth.IsValid && ChannelBottomWidth.IsValid;
                        break;

                    case ChannelType.RoundPipe:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelPipeDiameter.IsValid;
                        break;

                    case ChannelType.EllipsePipe:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && ChannelPipeHeight.IsValid && ChannelPipeWidth.IsValid;
                        break;

                    case ChannelType.Irregular:
                    case ChannelType.IrregularPipe:
                        isChannelValid = InstrumentY.IsValid && InstrumentZ.IsValid && PointsErrorMessage == null;
                        break;

                    case ChannelType.Equation:
                        isChannelValid = InstrumentZ.IsValid && EquationsErrorMessage == null;
                        break;
                }
            }

            if (!isChannelValid)
            {
                return false;
            }

            // The equation inputs count only for Index; for other types, invalid text in them does
            // not block.
            if (MeanVelocityEquationType == MeanVelocityEquationType.Index)
            {
                if (!MeanVelocityEquationOffset.IsValid)
                {
                    return false;
                }
                if (!MeanVelocityEquationCoefficient.IsValid)
                {
                    return false;
                }
                if (!MeanVelocityEquationStageCoefficient.IsValid)
                {
                    return false;
                }
            }

            // The initial volume counts only in Continuous mode.
            if (FlowInitializeVolume == FlowInitializeVolume.Continuous)
            {
                if (!InitialVolumeValue.IsValid)
                {
                    return false;
                }
            }

            // Each threshold input matters only while its switch is on, so a disabled threshold
            // with bad text still passes.
            if (UseFlowThreshold)
            {
                if (!FlowThreshold.IsValid)
                {
                    return false;
                }
            }

            if (UseVelocityThreshold)
            {
                if (!VelocityThreshold.IsValid)
                {
                    return false;
                }
            }

            if (UseStageThreshold)
            {
                if (!StageThreshold.IsValid)
                {
                    return false;
                }
            }

            // None combined with Theoretical is never accepted.
            if (ChannelType == ChannelType.None &&
                MeanVelocityEquationType == MeanVelocityEquationType.Theoretical)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// All on an empty collection is true, so an empty point list passes here and is left to
        /// the whole-shape checks. Z2 must be valid only for IrregularPipe.
        /// </summary>
        private bool CheckChannelPointsValidStandalone()
        {
            return ChannelCustomShape.All(p => p.Y.IsValid && p.Z.IsValid && (ChannelType != ChannelType.IrregularPipe || p.Z2.IsValid));
        }

        /// <summary>
        /// Returns the first error found, or null. The size check runs first. The remaining checks
        /// run only when both instrument coordinates pass their own ranges; otherwise null comes
        /// back without the points being checked.
        /// </summary>
        private string CheckChannelPointsValidGlobally()
        {
            string pointError = DeviceConfigurationHelper.CheckIrregularChannelSize(
                ClonedDataForDrawing.DeviceConfiguration);
            if (pointError != null)
            {
                return pointError;
            }

            if (InstrumentY.IsValidStandalone && InstrumentZ.IsValidStandalone)
            {
                if (IsSideLooking)
                {
                    // For a side-looking instrument, an out-of-range cell begin or end is reported
                    // as the velocity cell lying outside the channel. The message is set on both
                    // inputs and returned as the points error.
                    if (!SideLookingCellBegin.IsValidStandalone || !SideLookingCellEnd.IsValidStandalone)
                    {
                        SideLookingCellEnd.SetGlobalErrorMessage(Lang.ValidationError_VelocityCellOutsideChannel);
                        SideLookingCellBegin.SetGlobalErrorMessage(Lang.ValidationError_VelocityCellOutsideChannel);
                        return Lang.ValidationError_VelocityCellOutsideChannel;
                    }
                }

                // The helper returns a format string and the lowest height. The height is
                // converted with the depth units and shown with three decimals, so a converted
                // 0.25 appears as 0.250.
                double minHeight;
                pointError = DeviceConfigurationHelper.CheckIrregularChannelPoints(
                    ClonedDataForDrawing.DeviceConfiguration, out minHeight);
                if (pointError != null)
                {
                    pointError = string.Format(pointError,
                                               PresentationConstants.DisplayUnits.DepthUnits.ConvertFromBaseUnit(minHeight).
                                                   ToString("F3"));
                    return pointError;
                }

                if (DeviceConfigurationHelper.CheckInstrumentInsideIrregularShapedChannel(
                    ClonedDataForDrawing.DeviceConfiguration))
                {
                    return null;
                }

                // Set here because RefreshValues applied the regular-shape result to these two
                // inputs just before this check ran.
                InstrumentY.SetGlobalErrorMessage(Lang.ValidationError_Instrumentnotinsidechannel);
                InstrumentZ.SetGlobalErrorMessage(Lang.ValidationError_Instrumentnotinsidechannel);
                return Lang.ValidationError_Instrumentnotinsidechannel;
            }

            return null;
        }

        /// <summary>
        /// Ignores both arguments, which lets the MeanVelocityEquationType setter call it with
        /// nulls. The message is set or cleared on both coefficient inputs together.
        /// </summary>
        private void CheckMeanVelocityEquation(object sender, ValidatedValueChangedEventArgs e)
        {
            string equationParametersErrorText = null;
            // Applies only to Index, and only when both coefficients parsed. For example,
            // an offset of 0.1 with both coefficients at 0 puts the nonzero error on both fields.
            if (MeanVelocityEquationType == MeanVelocityEquationType.Index &&
                  MeanVelocityEquationCoefficient.IsValidStandalone &&
                  MeanVelocityEquationStageCoefficient.IsValidStandalone &&
                  MeanVelocityEquationCoefficient.Value == 0.0 &&
                  MeanVelocityEquationStageCoefficient.Value == 0.0)
            {
                equationParametersErrorText = Lang.ValidationError_nonzeroequationparametersrequired;
            }
            MeanVelocityEquationCoefficient.SetGlobalErrorMessage(equationParametersErrorText);
            MeanVelocityEquationStageCoefficient.SetGlobalErrorMessage(equationParametersErrorText);
        }

        /// <summary>
        /// True while the snapshot is recalculating or the instrument samples fast. Unlike
        /// IsRecalculating, it does not look at service mode.
        /// </summary>
        public bool IsFastOrRecalculating
        {
            get
            {
                return SystemConfigurationEditorViewModel.DeviceInfoSnapshot.IsRecalculating || IsFastSampling;
            }
        }
    }
}
