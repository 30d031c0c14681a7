/*
 * Lets the user edit a device's channel shape and flow settings in a window. Edits are held in a
 * view model until OK writes them into the configuration editor's device snapshot and saves it.
 * The constructor builds that view model and refreshes grid headers and orientation choices
 * whenever the channel type changes. The points grid and the chart stay in step in both
 * directions: grid selection is copied into SelectedPositions, and chart clicks or drags select
 * grid rows or an area equation. Import loads a system configuration, geo or CSV file into a
 * device configuration and passes it to TransferDeviceConfigurationToEditedValues. Area equations
 * are kept ordered by MinStage whenever one is added or edited.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using System.IO;
    using static System.Math;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Research.DynamicDataDisplay;
    using Microsoft.Research.DynamicDataDisplay.Charts;
    using Talrarel.BusinessLogic;
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Framework.UI.Collections;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;
    using Talrarel.Globals.Structures;
    using Talrarel.Globals.Utilities;
    using Talrarel.UI.Dialogs.CsvImportWizard;
    using Talrarel.UI.Utilities.D3.ChartPlotterNavigation;

    /// <summary>
    /// Interaction logic for ChannelShapeEditor.
    /// </summary>
    public sealed partial class ChannelShapeEditor : MvvmWindow<ChannelShapeEditorModel> {
        /// <summary>
        /// Sets the view model before anything reads ViewModel and retitles the window only when
        /// velocityView is false. Because the PropertyChanged handler fires only on later changes,
        /// the constructor ends with a direct ChannelTypeChanged call to set the first headers.
        /// </summary>
        public ChannelShapeEditor(ISystemConfigurationEditorViewModel systemConfigurationEditorViewModel, bool velocityView) {
            InitializeComponent();

            ViewModel = new ChannelShapeEditorModel(systemConfigurationEditorViewModel, velocityView);
            _iqOrientationPullDown.ItemsSource = ViewModel.GetAllowedOrientations();
            // Only a notification named exactly "ChannelType" refreshes the headers and
            // orientation list; changes to other properties leave them as they are.
            ViewModel.PropertyChanged += (sender, e) => {
                if (e.PropertyName == "ChannelType") {
                    ChannelTypeChanged();
                }
            };

            // Must come after InitializeComponent, which creates the named _pointsChart element.
            _pointsChart.SetParentEditorControl(this);

            if (!velocityView) {
                _control.Title = Lang.FlowConfigurationSection_Title;
            }

            ChannelTypeChanged();
        }

        /// <summary>
        /// Builds the Z column headers from the channel type and the display length unit. For
        /// example, with an abbreviation of m, an IrregularPipe gives "Z " followed by the
        /// localized bottom word and " (m)", and any other type gives "Z  (m)" with two spaces. The
        /// second Z column is shown only for IrregularPipe.
        /// </summary>
        private void ChannelTypeChanged() {
            _z1Column.Header = "Z " + (ViewModel.ChannelType == ChannelType.IrregularPipe ? Lang.ChannelShapeEditor_bottom : "") + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
            _z2Column.Header = Lang.ChannelShapeEditor_Ztop + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
            _z2Column.Visibility = ViewModel.ChannelType == ChannelType.IrregularPipe ? Visibility.Visible : Visibility.Collapsed;
            // The orientation list is fetched again on each type change, so the pull-down shows
            // whatever GetAllowedOrientations returns for the current view-model state.
            _iqOrientationPullDown.ItemsSource = ViewModel.GetAllowedOrientations();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Runs its checks in a fixed order. Each failed check shows a message and returns, leaving
        /// the window open. Once every check passes, the window closes and the edited values are
        /// written to the snapshot and saved.
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e) {
            // This flag is set on the snapshot before any check, so it stays set even when a later
            // check returns early.
            ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.ChannelShapeChanged = true;

            // The edited channel type must be one that GetAllowedChannelTypes returns for the
            // current state.
            if (!ViewModel.GetAllowedChannelTypes().Contains(ViewModel.ChannelType)) {
                MessageBox.Show(this, Lang.ChannelShapeSection_ChannelTypeNotValid, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!ViewModel.CheckIsValid()) {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Service mode skips this check. Otherwise compatibility is judged from the snapshot's
            // stored IqType and ChannelType, the elite option and the edited mean velocity
            // equation type.
            if (!ViewModel.AppContext.IsServiceModeEnabled && !DeviceConfigurationHelper.IsMeanVelocityEquationTypeSupported(
                ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IqType,
                ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.ChannelType,
                ViewModel.MeanVelocityEquationType,
                ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.IsEliteOptionEnabled

            )) {
                MessageBox.Show(this, Lang.ValidationError_IncorrectMeanVelocityEquationTypeForChannelType, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!ViewModel.CheckIsValid()) {
                MessageBox.Show(this, Lang.Common_FixValidationErrors, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // FlowSettingsChanged is set once the general validation has passed, before the
            // cell-position checks run.
            ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.FlowSettingsChanged = true;

            // validationMessage stays null for instruments that are not side-looking, and their
            // velocity cell error is cleared. Side-looking instruments use the irregular checks
            // for Irregular and IrregularPipe and the regular checks for every other type. All of
            // these checks read the drawing copy of the configuration.
            string validationMessage = null;
            if (ViewModel.IsSideLooking) {
                if (ViewModel.ChannelType == ChannelType.Irregular || ViewModel.ChannelType == ChannelType.IrregularPipe) {
                    ViewModel.VelocityCellErrorMessage = DeviceConfigurationHelper.CheckVelocityCellInsideIrregularChannel(ViewModel.ClonedDataForDrawing.DeviceConfiguration);
                    validationMessage = DeviceConfigurationHelper.CheckMultiCellInsideIrregularChannel(ViewModel.ClonedDataForDrawing.DeviceConfiguration);
                } else {
                    ViewModel.VelocityCellErrorMessage = DeviceConfigurationHelper.CheckVelocityCellInsideRegularChannel(ViewModel.ClonedDataForDrawing.DeviceConfiguration);
                    validationMessage = DeviceConfigurationHelper.CheckMultiCellsInsideRegularChannel(ViewModel.ClonedDataForDrawing.DeviceConfiguration);
                }
            } else {
                ViewModel.VelocityCellErrorMessage = null;
            }

            // The multi-cell message is tested before the velocity cell message, so when both are
            // set only the multi-cell one is shown.
            if (validationMessage != null) {
                MessageBox.Show(this, validationMessage, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ViewModel.VelocityCellErrorMessage != null) {
                MessageBox.Show(this, ViewModel.VelocityCellErrorMessage, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The three IVC checks run in this order: end beyond begin, then begin, then end. Only
            // the first failure is reported.
            if (!DeviceConfigurationHelper.IsIvcEndFartherThanIvcBegin(ViewModel.ClonedDataForDrawing.DeviceConfiguration)) {
                MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_IvcBeginFartherThanIvcEnd, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!DeviceConfigurationHelper.IsIvcBeginOk(ViewModel.ClonedDataForDrawing.DeviceConfiguration)) {
                MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_IvcBeginError, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!DeviceConfigurationHelper.IsIvcEndOk(ViewModel.ClonedDataForDrawing.DeviceConfiguration)) {
                MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_IvcEndError, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // While recalculating, the edited number of cells may not exceed the count already in
            // the snapshot. For example, a stored 9 and an edited 10 shows the warning.
            if (ViewModel.IsRecalculating && ViewModel.SideLookingNumberOfCells.Value > ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.ChannelShapeConfiguration.SideLookingNumberOfCells) {
                MessageBox.Show(this, Lang.WarningMessage_TooManyCells, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The window closes before anything is written. From here on, early returns leave it
            // closed, and exceptions go to the catch below.
            Close();

            try {
                DeviceConfiguration newDeviceConfiguration = ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration;

                // The offset and both coefficients are stored only for the Index equation type.
                // The offset is converted from the display velocity unit to the base unit, and the
                // coefficients are stored unchanged. Other types leave the previous stored values
                // in place.
                newDeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationType = ViewModel.MeanVelocityEquationType;
                if (ViewModel.MeanVelocityEquationType == MeanVelocityEquationType.Index) {
                    newDeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationOffset = PresentationConstants.VelocityUnit.ConvertToBaseUnit(ViewModel.MeanVelocityEquationOffset.Value);
                    newDeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationCoefficient = ViewModel.MeanVelocityEquationCoefficient.Value;
                    newDeviceConfiguration.FlowSettingsConfiguration.MeanVelocityEquationStageCoefficient = ViewModel.MeanVelocityEquationStageCoefficient.Value;
                }
                newDeviceConfiguration.FlowSettingsConfiguration.IndexVelocityType = ViewModel.IndexVelocityType;
                newDeviceConfiguration.FlowSettingsConfiguration.IndexVelocityTypeSl = ViewModel.IndexVelocityTypeSl;

                // Each optional value is stored only when its mode or flag is on, and it is
                // converted to the base unit first. When the flag is off, the previously stored
                // value stays.
                newDeviceConfiguration.FlowSettingsConfiguration.FlowInitializeVolume = ViewModel.FlowInitializeVolume;
                if (ViewModel.FlowInitializeVolume == FlowInitializeVolume.Initialize) {
                    newDeviceConfiguration.FlowSettingsConfiguration.InitialVolumeValue = PresentationConstants.VolumeUnit.ConvertToBaseUnit(ViewModel.InitialVolumeValue.Value);
                }

                newDeviceConfiguration.FlowSettingsConfiguration.UseFlowThreshold = ViewModel.UseFlowThreshold;
                if (ViewModel.UseFlowThreshold) {
                    newDeviceConfiguration.FlowSettingsConfiguration.FlowThreshold = PresentationConstants.FlowUnit.ConvertToBaseUnit(ViewModel.FlowThreshold.Value);
                }

                newDeviceConfiguration.FlowSettingsConfiguration.UseVelocityThreshold = ViewModel.UseVelocityThreshold;
                if (ViewModel.UseVelocityThreshold) {
                    newDeviceConfiguration.FlowSettingsConfiguration.VelocityThreshold = PresentationConstants.VelocityUnit.ConvertToBaseUnit(ViewModel.VelocityThreshold.Value);
                }

                newDeviceConfiguration.FlowSettingsConfiguration.UseStageThreshold = ViewModel.UseStageThreshold;
                if (ViewModel.UseStageThreshold) {
                    newDeviceConfiguration.FlowSettingsConfiguration.StageThreshold = PresentationConstants.LengthUnit.ConvertToBaseUnit(ViewModel.StageThreshold.Value);
                }

                newDeviceConfiguration.FlowSettingsConfiguration.UseReverseFlow = ViewModel.UseReverseFlow;
                newDeviceConfiguration.FlowSettingsConfiguration.UseVelocityFilter = ViewModel.UseVelocityFilter;
                newDeviceConfiguration.FlowSettingsConfiguration.UseSnrFilter = ViewModel.UseSnrFilter;
                newDeviceConfiguration.FlowSettingsConfiguration.UseSmartPulse = ViewModel.UseSmartPulse;
                newDeviceConfiguration.FlowSettingsChanged = true;

                // Copies the remaining edited values into the snapshot's configuration after the
                // flow settings above.
                ViewModel.TransferEditedValuesToDeviceConfiguration(ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration, true);

                // The connection is checked only when the system is not offline. If the check
                // fails, the method returns after the values were already transferred but before
                // SaveChanges.
                var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
                if (!ViewModel.SystemConfigurationEditorViewModel.SystemStatusDisplayControlModel.IsOffline && !mainWindow.CheckConnection()) {
                    return;
                }

                ViewModel.SystemConfigurationEditorViewModel.SaveChanges();

                // Site memory is reset only after the save and only when IsValidDataInIqState
                // passes. The flag is cleared before ResetSiteMemory is called.
                if (ViewModel.AppContext.IsInitializeSiteMemory) {
                    if (!mainWindow.IsValidDataInIqState()) {
                        return;
                    }

                    string successMessage = Lang.ResetSiteMemory_Message;
                    ViewModel.AppContext.IsInitializeSiteMemory = false;
                    mainWindow.ResetSiteMemory(successMessage);
                }
            } catch (Exception ex) {
                // Exceptions that HandleCommonExceptionTypes does not handle are rethrown with
                // "throw;", which keeps the original stack trace.
                if (!GlobalUtilities.HandleCommonExceptionTypes(this, ex)) {
                    throw;
                }
            }
        }

        private void PointsErrorInfo(object sender, RoutedEventArgs e) {
            MessageBox.Show(this, ViewModel.PointsErrorMessage, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void EquationsErrorInfo(object sender, RoutedEventArgs e) {
            MessageBox.Show(this, ViewModel.EquationsErrorMessage, AppSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Loops over a copy of the selection, so the loop does not depend on any change to
        /// SelectedPositions while rows are removed. RefreshValues runs once, after all removals.
        /// </summary>
        private void DeletePoints(object sender, RoutedEventArgs e) {
            foreach (var position in ViewModel.SelectedPositions.ToList()) {
                ViewModel.ChannelCustomShape.Remove(position);
            }
            ViewModel.RefreshValues();
        }

        /// <summary>
        /// Adds a point at (0, 0, 0) to the end of the list and selects it after the refresh.
        /// </summary>
        private void AppendPoint(object sender, RoutedEventArgs e) {
            var newItem = new PositionsModel(0.0, 0.0, 0.0);
            ViewModel.ChannelCustomShape.Add(newItem);
            ViewModel.RefreshValues();
            _pointsDataGrid.SelectedItem = newItem;
        }

        /// <summary>
        /// Inserts before the selected row, or at the top when nothing is selected and
        /// SelectedIndex is -1. For example, with row 3 selected the new point takes index 3 and
        /// the old row moves to 4.
        /// </summary>
        private void InsertPoint(object sender, RoutedEventArgs e) {
            var newItem = new PositionsModel(0.0, 0.0, 0.0);
            ViewModel.ChannelCustomShape.Insert(_pointsDataGrid.SelectedIndex < 0 ? 0 : _pointsDataGrid.SelectedIndex, newItem);
            ViewModel.RefreshValues();
            _pointsDataGrid.SelectedItem = newItem;
        }

        private void PointsSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Copies the grid's current multi-selection into the view model as a new list, so
            // DeletePoints and the chart sync read the same set.
            ViewModel.SelectedPositions = _pointsDataGrid.SelectedItems.Cast<PositionsModel>().ToList();
        }

        /// <summary>
        /// Lets the user pick one file and dispatches on its extension without regard to case. Each
        /// branch builds a DeviceConfiguration and hands it to
        /// TransferDeviceConfigurationToEditedValues. The snapshot itself is untouched until OK.
        /// Any other extension throws, and all errors go through the shared exception handler.
        /// </summary>
        private void ImportButtonClick(object sender, RoutedEventArgs e) {
            try {
                var ofd = new OpenFileDialog {
                    Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config" +
                            "|" + Lang.Common_GeoFile + " (*.geo)|*.geo" +
                            "|" + Lang.Common_CsvFile + " (*.csv)|*.csv",
                    FilterIndex = AppSettings.ChannelShapeEditorImportFileFilterIndex,
                    Multiselect = false,
                    CheckFileExists = true,
                    CheckPathExists = true
                };

                if (ofd.ShowDialog(Window.GetWindow(this)) != true) {
                    return;
                }

                // The chosen filter index is saved as soon as the dialog is accepted, even if the
                // import then fails.
                AppSettings.ChannelShapeEditorImportFileFilterIndex = ofd.FilterIndex;
                AppSettings.Save();

                if (ofd.FileName.EndsWith(".taltevan_system_config", StringComparison.OrdinalIgnoreCase)) {
                    var deviceConfiguration = new DeviceConfiguration(ofd.FileName);
                    ViewModel.TransferDeviceConfigurationToEditedValues(deviceConfiguration);
                } else if (ofd.FileName.EndsWith(".geo", StringComparison.OrdinalIgnoreCase)) {
                    // Geo and CSV imports start from a clone of the drawing configuration, so any
                    // field the file does not set keeps its current edited value.
                    var deviceConfiguration = ViewModel.ClonedDataForDrawing.DeviceConfiguration.Clone();

                    var buffer = File.ReadAllBytes(ofd.FileName);

                    // An empty file is rejected. The first byte must equal 5 and is removed before
                    // the remaining bytes are parsed.
                    if (buffer.Length == 0) {
                        throw new IOException(Lang.Exceptions_Invalidfile);
                    }

                    if (buffer[0] != 5) {
                        throw new IOException(Lang.Exceptions_Version5geofileformatsupported);
                    }

                    // ReadFromFile takes a path, so the stripped bytes are written to a temporary
                    // file. The using block disposes that file after parsing.
                    using (var fileName = new TempFile()) {
                        var data = new byte[buffer.Length - 1];
                        Array.Copy(buffer, 1, data, 0, data.Length);
                        File.WriteAllBytes((string)fileName, data);

                        var configuration = new Components3.CollectionClass();
                        if (!configuration.ReadFromFile((string)fileName)) {
                            throw new IOException(Lang.Exceptions_Invalidfile);
                        }

                        // Keeps the instrument's Y and replaces only its elevation with
                        // SystemElevation. The value passes through InvalidMetersToNaN, so an
                        // invalid reading becomes NaN.
                        deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition = new PositionYzz2(
                            deviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y,
                            DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("SystemElevation", 0.0)));

                        // Maps the stored type byte to a ChannelType, with 0 passed as the
                        // fallback value. Each case reads its own dimension keys through
                        // InvalidMetersToNaN.
                        byte channelType = (byte)configuration.GetItemValue("ChannelType", (byte)0);
                        switch (channelType) {
                            // The survey origin is forced to the left edge. Each item's x becomes
                            // Y and its y becomes Z. The loop stops at the first item that is not
                            // a collection or has an invalid coordinate, so every later point is
                            // dropped.
                            case 0: { //Irregular
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.Irregular;
                                    deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin.LeftEdgeOfWater;

                                    var points = new List<PositionYzz2>();
                                    var items = configuration.GetItemValue("Points", null) as Components3.ICollection;
                                    if (items != null) {
                                        for (var i = 0; i < items.Count; i++) {
                                            var item = items.GetItemValue(i, null) as Components3.ICollection;

                                            if (item == null) {
                                                break;
                                            }

                                            var x = (double)item.GetItemValue("x", double.NaN);
                                            var y = (double)item.GetItemValue("y", double.NaN);

                                            if (double.IsNaN(DeviceConfiguration.InvalidMetersToNaN(x)) || double.IsNaN(DeviceConfiguration.InvalidMetersToNaN(y))) {
                                                break;
                                            }

                                            points.Add(new PositionYzz2(x, y));
                                        }
                                    }
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape = points.ToArray();
                                    break;
                                }
                            case 1: { //Trapeze
                                    // Reads depth, top width and bottom width from the trapezoid
                                    // keys.
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.TrapezoidOpen;
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelDepth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidDepth", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidTop", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidBottom", double.NaN));
                                    break;
                                }
                            case 2: { //Round
                                    // Only the diameter is read for this type.
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.RoundPipe;
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeDiameter = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("RoundDiameter", double.NaN));
                                    break;
                                }
                            case 3: { //Ellipse
                                    // Reads the height and width for this type.
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.EllipsePipe;
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeHeight = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("EllipseHeight", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelPipeWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("EllipseWidth", double.NaN));
                                    break;
                                }
                            // The culvert type maps to TrapezoidClosed but still reads depth, top and
                            // bottom width from the culvert keys.
                            case 4: { //Culvert
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.TrapezoidClosed;
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelDepth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("CulvertDepth", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("CulvertTop", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("CulvertBottom", double.NaN));
                                    break;
                                }
                            case 5: { //Custom
                                    // Reads the trapezoid dimensions and then the area equations.
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = ChannelType.Equation;
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelDepth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidDepth", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelTopWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidTop", double.NaN));
                                    deviceConfiguration.ChannelShapeConfiguration.ChannelBottomWidth = DeviceConfiguration.InvalidMetersToNaN((double)configuration.GetItemValue("TrapezoidBottom", double.NaN));

                                    // Equation types above 1 are skipped and the loop carries on,
                                    // while a missing item or any NaN value ends it. Type 0
                                    // becomes Quadratic and type 1 becomes Power. For example,
                                    // items typed 0, 255 and 1 yield two equations.
                                    var equations = new List<AreaEquation>();
                                    var items = configuration.GetItemValue("Equations", null) as Components3.ICollection;
                                    if (items != null) {
                                        for (var i = 0; i < items.Count; i++) {
                                            var item = items.GetItemValue(i, null) as Components3.ICollection;
                                            if (item == null) {
                                                break;
                                            }

                                            var iequationType = (byte)item.GetItemValue("ValidEquationType", (byte)255);
                                            if (iequationType > 1) {
                                                continue;
                                            }

                                            var minStage = (float)item.GetItemValue("MinStage", float.NaN);
                                            var maxStage = (float)item.GetItemValue("MaxStage", float.NaN);
                                            var constantA = (float)item.GetItemValue("ConstantA", float.NaN);
                                            var constantB = (float)item.GetItemValue("ConstantB", float.NaN);
                                            var constantC = (float)item.GetItemValue("ConstantC", float.NaN);

                                            if (float.IsNaN(minStage) || float.IsNaN(maxStage) || float.IsNaN(constantA) || float.IsNaN(constantB) || float.IsNaN(constantC)) {
                                                break;
                                            }

                                            equations.Add(new AreaEquation(iequationType == 0 ? AreaEquationType.Quadratic : AreaEquationType.Power, minStage, maxStage, constantA, constantB, constantC));
                                        }
                                    }
                                    deviceConfiguration.ChannelShapeConfiguration.AreaEquations = equations.ToArray();
                                    break;
                                }
                            default:
                                // An unknown type byte throws here and is reported through the
                                // outer catch, so edited values stay unchanged.
                                throw new IOException(Lang.Exceptions_Unsupportedchanneltype);
                        }
                        ViewModel.TransferDeviceConfigurationToEditedValues(deviceConfiguration);
                    }
                } else if (ofd.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) {
                    // Trailing whitespace is trimmed before parsing, and the parsed rows go to the
                    // import wizard. A null ResultPositions ends the import without changes.
                    string[][] lines = CsvParser.ParseCsv(File.ReadAllText(ofd.FileName).TrimEnd());

                    var csvW = new CsvImportWizardDialog(ViewModel.AppContext.IsServiceModeEnabled, lines) { Owner = this };
                    csvW.ShowDialog();

                    if (csvW.ResultPositions == null) {
                        return;
                    }

                    var deviceConfiguration = ViewModel.ClonedDataForDrawing.DeviceConfiguration.Clone();
                    // The wizard decides between IrregularPipe and Irregular. The survey origin is
                    // set to the left edge and the imported positions replace the whole custom
                    // shape.
                    deviceConfiguration.ChannelShapeConfiguration.ChannelType = csvW.IsPipeImport ? ChannelType.IrregularPipe : ChannelType.Irregular;
                    deviceConfiguration.ChannelShapeConfiguration.SurveyOrigin = SurveyOrigin.LeftEdgeOfWater;
                    deviceConfiguration.ChannelShapeConfiguration.ChannelCustomShape = csvW.ResultPositions.ToArray();
                    // The orientation is set by instrument type: these three types get DownLooking
                    // and all others get UpLooking.
                    if (deviceConfiguration.IqType == IqType.VectrinoPlus2 || deviceConfiguration.IqType == IqType.VectrinoNano || deviceConfiguration.IqType == IqType.VectrinoProfilerNano) {
                        deviceConfiguration.ChannelShapeConfiguration.IqOrientation = IqOrientation.DownLooking;
                    } else {
                        deviceConfiguration.ChannelShapeConfiguration.IqOrientation = IqOrientation.UpLooking;
                    }
                    ViewModel.TransferDeviceConfigurationToEditedValues(deviceConfiguration);
                } else {
                    throw new IOException(Lang.Exceptions_Invalidfiletype);
                }
            } catch (Exception ex) {
                if (!GlobalUtilities.HandleCommonExceptionTypes(this, ex)) {
                    throw;
                }
            }
        }

        /// <summary>
        /// In Equation mode, a drag only clears the selected equation. A click selects the equation
        /// whose area at the clicked stage is nearest to the clicked area and within 10 screen
        /// units vertically. In point modes, the matching grid rows are selected instead.
        /// </summary>
        public void ChartSelectionApplied(object sender, SelectionAppliedEventArgs e) {
            if (ViewModel.ChannelType == ChannelType.Equation) {
                ViewModel.SelectedEquation = null;

                if (!e.IsClickSelect) {
                    return;
                }

                // The clicked stage is converted to base units before CalculateArea, and its
                // result is converted back to display area units to compare with YMin. Results
                // that are NaN or infinite are skipped. For example, with a tolerance of 0.3,
                // areas differing by 0.2 and 0.1 select the second equation.
                double x = PresentationConstants.LengthUnit.ConvertToBaseUnit(e.SelectedArea.XMin);
                double tolerance = GetPointToleranceY();

                AreaEquation iqAreaEquations = null;
                var minDiff = double.MaxValue;
                foreach (var l in ViewModel.AreaEquations) {
                    var area = PresentationConstants.AreaUnit.ConvertFromBaseUnit(l.CalculateArea(x));
                    if (GlobalUtilities.IsNaNOrInfinity(area)) {
                        continue;
                    }

                    var diff = Abs(area - e.SelectedArea.YMin);
                    if (diff < tolerance && diff < minDiff) {
                        iqAreaEquations = l;
                        minDiff = diff;
                    }
                }

                ViewModel.SelectedEquation = iqAreaEquations;
            } else {
                // Clears the grid first, so a miss leaves nothing selected.
                _pointsDataGrid.SelectedItems.Clear();
                // When the X axis is inverted, the rectangle is mirrored about zero. For example,
                // XMin 2 and XMax 5 become a rectangle from -5 to -2.
                var dataRect = InvertX ? new DataRect(-e.SelectedArea.XMax, e.SelectedArea.YMin, e.SelectedArea.Width, e.SelectedArea.Height) : e.SelectedArea;

                List<PositionsModel> positionsToSelect;
                if (!e.IsClickSelect) {
                    // A drag selects every point whose lower (Y, Z) lies in the rectangle. For
                    // IrregularPipe, a point also counts when its upper (Y, Z2) lies in the
                    // rectangle.
                    positionsToSelect = ViewModel.ChannelCustomShape.Where(p => (p.Y.IsValidStandalone && p.Z.IsValidStandalone && dataRect.Contains(p.Y.Value, p.Z.Value))
                                                                             || (ViewModel.ChannelType == ChannelType.IrregularPipe && p.Z2.IsValidStandalone && dataRect.Contains(p.Y.Value, p.Z2.Value))).ToList();
                } else {
                    // A click picks the single point nearest by straight-line distance in data
                    // units, within the 5-screen-unit horizontal tolerance. IrregularPipe points
                    // are also measured at Z2. The strict comparison keeps the earlier point on a
                    // tie.
                    var pointDistance = GetPointToleranceX();
                    PositionsModel point = null;

                    foreach (var position in ViewModel.ChannelCustomShape) {
                        if (!position.Y.IsValidStandalone) {
                            continue;
                        }

                        var distanceLower = !position.Z.IsValidStandalone ? double.MaxValue : Sqrt(Pow(dataRect.XMin - position.Y.Value, 2) + Pow(dataRect.YMin - position.Z.Value, 2));
                        if (pointDistance > distanceLower) {
                            pointDistance = distanceLower;
                            point = position;
                        }

                        if (ViewModel.ChannelType != ChannelType.IrregularPipe) {
                            continue;
                        }

                        var distanceUpper = !position.Z2.IsValidStandalone ? double.MaxValue : Sqrt(Pow(dataRect.XMin - position.Y.Value, 2) + Pow(dataRect.YMin - position.Z2.Value, 2));
                        if (pointDistance > distanceUpper) {
                            pointDistance = distanceUpper;
                            point = position;
                        }
                    }

                    // No point lay within the tolerance, so the selection stays cleared.
                    if (point == null) {
                        return;
                    }

                    positionsToSelect = new List<PositionsModel> { point };
                }

                // Adds each match to the grid selection and scrolls to the first one.
                if (positionsToSelect.Count > 0) {
                    foreach (var p in positionsToSelect) {
                        _pointsDataGrid.SelectedItems.Add(p);
                    }
                    _pointsDataGrid.ScrollIntoView(positionsToSelect[0]);
                }
            }
        }

        /// <summary>
        /// Converts 5 horizontal screen units into a data-space width by mapping two screen points
        /// and taking the difference in X. The result shrinks as the chart zooms in.
        /// </summary>
        private double GetPointToleranceX() {
            const int tolerance = 5;
            var area1 = _pointsChart.Chart.Transform.ScreenToData(new Point(0.0, 0.0));
            var origin = area1.X;
            var area2 = _pointsChart.Chart.Transform.ScreenToData(new Point(tolerance, 0));
            return Abs(origin - area2.X);
        }

        /// <summary>
        /// Does the same with 10 vertical screen units, mapped along the data Y axis.
        /// </summary>
        private double GetPointToleranceY() {
            const int tolerance = 10;
            var area1 = _pointsChart.Chart.Transform.ScreenToData(new Point(0.0, 0.0));
            var origin = area1.Y;
            var area2 = _pointsChart.Chart.Transform.ScreenToData(new Point(0, tolerance));
            return Abs(origin - area2.Y);
        }

        /// <summary>
        /// True only for Irregular and IrregularPipe shapes surveyed from the right edge of water.
        /// </summary>
        private bool InvertX => (ViewModel.ChannelType == ChannelType.Irregular || ViewModel.ChannelType == ChannelType.IrregularPipe) && ViewModel.SurveyOrigin == SurveyOrigin.RightEdgeOfWater;

        private void DeleteEquation(object sender, RoutedEventArgs e) {
            ViewModel.AreaEquations.Remove(ViewModel.SelectedEquation);
            ViewModel.RefreshValues();
        }

        private void AddEquation(object sender, RoutedEventArgs e) {
            // Opens the equation dialog with a Quadratic template whose first stage is the highest
            // stage bound among existing equations. For example, ranges [0, 1] and [1, 2.5] give
            // 2.5. With no equations, the nullable Max yields null, so NaN is used. A null result
            // means nothing was added.
            var equations = AreaEquationEditor.ShowDialog(ViewModel.Resolver, new AreaEquation(AreaEquationType.Quadratic, ViewModel.AreaEquations.Max(ae => (double?)Max(ae.MinStage, ae.MaxStage)) ?? double.NaN, double.NaN, double.NaN, double.NaN, double.NaN), Owner);
            if (equations != null) {
                AddEquationToCorrectPositionInList(equations);
            }
        }

        private void EditEquationClick(object sender, RoutedEventArgs e) {
            EditEquation();
        }

        private void EquationsDoubleClick(object sender, MouseButtonEventArgs e) {
            EditEquation();
        }

        /// <summary>
        /// Returns when no equation is selected. An accepted edit removes the old equation and
        /// inserts the result at its sorted position.
        /// </summary>
        public void EditEquation() {
            if (ViewModel.SelectedEquation == null) {
                return;
            }

            var editedAreaEquation = AreaEquationEditor.ShowDialog(ViewModel.Resolver, ViewModel.SelectedEquation, Owner);
            if (editedAreaEquation != null) {
                ViewModel.AreaEquations.Remove(ViewModel.SelectedEquation);
                AddEquationToCorrectPositionInList(editedAreaEquation);
            }
        }

        /// <summary>
        /// The insert index is the number of equations with a strictly smaller MinStage, so an
        /// equal MinStage goes before existing ones. For example, MinStages 0, 1 and 3 with a new 2
        /// give index 2. A NaN MinStage gives index 0, because every comparison with NaN is false.
        /// </summary>
        private void AddEquationToCorrectPositionInList(AreaEquation areaEquation) {
            var itemType = ViewModel.AreaEquations.Count(e => e.MinStage < areaEquation.MinStage);
            ViewModel.AreaEquations.Insert(itemType, areaEquation);
            ViewModel.SelectedEquation = areaEquation;
            ViewModel.RefreshValues();
        }

        /// <summary>
        /// Fills the multi-cell fields with defaults taken from the drawing configuration: 9 cells
        /// and the maximum cell size. Both the begin distance and the cell begin are set to minimum
        /// blanking plus maximum cell size, and the cell end to the maximum range. Each value is
        /// converted to the display length unit before being stored.
        /// </summary>
        private void EnableDefaultMultiCellSettings(object sender, RoutedEventArgs e) {
            var deviceConfiguration = ViewModel.ClonedDataForDrawing.DeviceConfiguration;

            ViewModel.SideLookingNumberOfCells.Value = 9;
            ViewModel.SideLookingCellSize.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingMaxCellSize);
            ViewModel.SideLookingBeginMultiCellDistance.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingMaxCellSize);
            ViewModel.SideLookingCellBegin.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.SideLookingMinBlankingDistance + deviceConfiguration.ChannelShapeConfiguration.SideLookingMaxCellSize);
            ViewModel.SideLookingCellEnd.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(deviceConfiguration.ChannelShapeConfiguration.MaxRange);
            ViewModel.RefreshValues();
        }

        /// <summary>
        /// Writes both index velocity types and the channel type straight into the snapshot's
        /// configuration on every selection change. These writes happen before OK and remain if the
        /// window is closed with the Close button.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.FlowSettingsConfiguration.IndexVelocityTypeSl = ViewModel.IndexVelocityTypeSl;
            ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.FlowSettingsConfiguration.IndexVelocityType = ViewModel.IndexVelocityType;
            ViewModel.SystemConfigurationEditorViewModel.DeviceInfoSnapshot.DeviceConfiguration.ChannelShapeConfiguration.ChannelType = ViewModel.ChannelType;
            ViewModel.RefreshValues();
        }
    }
}
