/*
 * Builds and maintains a recorded-data screen: a data grid with one column per displayed field
 * element, six chart rows, a file and folder tree whose clicks change file selection, and a
 * profile chart. The constructor loads the XAML and then calls InitializeProfileChart. That method
 * hooks DataContextChanged, and each non-null data context rebuilds the grid and charts through
 * CreateDataGridFieldsAndGraphs, creates the ProfileGraph the first time, and subscribes to the
 * view model's change events. The profile chart's visible rectangle is worked out from the profile
 * data model whenever the view model reports a new ProfileDataModel. TryCloseView writes the
 * current layout, chart and color map settings to AppSettings before the view closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Talrarel.BusinessLogic.Devices;
using Talrarel.BusinessLogic.FileStorage;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.UI.Dialogs.RecordedFileConfigurationViewer;
using Talrarel.UI.Utilities;
using Talrarel.UI.Utilities.Converters;
using Talrarel.UI.Utilities.D3;
using Talrarel.UI.Utilities.D3.ChartPlotterNavigation;
using Talrarel.UI.Utilities.D3.Ticks;
using System.IO;

namespace Talrarel.UI.Views.DataManagement
{
    public sealed partial class DataManagementView : ViewControlBase<DataManagementViewModel>
    {
        /// <summary>
        /// Created on the first non-null data context and added to _profileChart; later
        /// data-context changes reuse it, and the change handlers check it for null before
        /// refreshing.
        /// </summary>
        private ProfileGraph _profileGraph;
        /// <summary>
        /// Set by UpdateCharMenu the first time it runs, so the context menu is trimmed once even
        /// though Loaded can fire again.
        /// </summary>
        private bool _chartMenuUpdated;

        /// <summary>
        /// Constructor
        /// </summary>
        public DataManagementView()
        {
            // Must come before InitializeProfileChart, which uses _profileChart and other named
            // elements that the XAML creates.
            InitializeComponent();
            InitializeProfileChart();
        }

        #region DataGrid
        /// <summary>
        /// Creates the datagrid fields given the viewmodel DataGridFields.
        /// </summary>
        private void CreateDataGridFieldsAndGraphs()
        {
            // The grid is rebuilt on each data-context change, so old columns, chart rows and
            // charts are cleared first to avoid duplicates.
            _dataGrid.Columns.Clear();
            // Rows and chart children are emptied so the loop below can insert chart i at index i,
            // from 0 to 5.
            _chartsGrid.RowDefinitions.Clear();
            _chartsGrid.Children.Clear();

            // With no view model the grid has no columns and the chart area stays empty.
            if (ViewModel == null)
            {
                return;
            }

            // Create columns
            foreach (var gridItem in ViewModel.SortedForDisplayDataGridFieldsStandardAndElite)
            {
                // Each element of a field gets its own column, so a field with ElementCount 3
                // yields three columns unless elements are skipped below.
                for (var i = 0; i < gridItem.DisplayField.ElementCount; i++)
                {
                    // We don't want to show noise X and Y
                    if (gridItem.DisplayField.DisplayName == Lang.Parameter_Noise && (i == 2 || i == 3))
                    {
                        // This skip must match the one in UpdateDataGridFields, which walks
                        // columns by position; a noise field with four elements yields two columns
                        // here and is counted the same way there.
                        continue;
                    }

                    // When changing display units in settings, the column reused to update header but did not recreate binding.                    
                    var column = new DataGridTextColumn
                                     {
                                         Header = gridItem.DisplayField.GetDisplayNameWithUnits(i),
                                         Binding = new Binding(gridItem.DisplayField.GetDisplayBinding(i))
                                                       {
                                                           // do not need to satisfy two way binding because there is no edit in the grid
                                                           Mode = BindingMode.OneWay,
                                                           Converter =
                                                                                       gridItem.DisplayField.FieldType == FieldType.System
                                                                                           ? null
                                                                                           : new BaseUnitToDisplayStringConverter(gridItem.DisplayField.Unit),
                                                           StringFormat = gridItem.DisplayField == DisplayFields.SampleTimeField ? @"yyyy-MM-dd HH:mm:ss" : null
                                                       },
                                     };

                    // Column visibility follows the grid item's IsSelected, collapsing when false,
                    // so toggling a field shows or hides its columns without rebuilding the grid.
                    // System fields are bound raw, other fields go through a unit converter, and
                    // the sample time column is formatted as a date and time.
                    BindingOperations.SetBinding(
                        column, DataGridColumn.VisibilityProperty, new Binding("IsSelected") { Converter = BoolToCollapsedVisibilityConverter.Instance, Source = gridItem });

                    // Columns are appended in display-field order, the order UpdateDataGridFields
                    // relies on.
                    _dataGrid.Columns.Add(column);
                }
            }
            
            // Create rows for graphs
            for (var i = 0; i < 6; ++i)
            {
                // Each row's style collapses its height to zero when the matching chart's
                // IsVisible is false, so hidden charts take no space in the grid.
                _chartsGrid.RowDefinitions.Insert(
                    i,
                    new RowDefinition
                    {
                        Style = new Style(typeof(RowDefinition))
                                    {
                                        Triggers =
                                            {
                                                new DataTrigger
                                                    {
                                                        // The index is formatted with the invariant culture,
                                                        // so the path reads like "Charts[3].IsVisible" under
                                                        // any locale.
                                                        Binding = new Binding("Charts[" + i.ToString(NumberFormatInfo.InvariantInfo) + "].IsVisible"),
                                                        Value = false,
                                                        Setters = { new Setter(RowDefinition.HeightProperty, new GridLength(0))}
                                                    }
                                            }
                                    }
                    });
                // Each DataChart gets this view plus ViewModel.Charts[i] as its data context, so
                // Charts must hold at least six entries.
                var dataChart = new DataChart(this)
                {
                    Margin = new Thickness(5),
                    DataContext = ViewModel.Charts[i],
                };
                
                // The chart goes into the row whose trigger watches the same Charts index.
                Grid.SetRow(dataChart, i);
                _chartsGrid.Children.Insert(i,dataChart);
            }
        }

        /// <summary>
        /// Updates DataGrid fields when Site Name changes.
        /// </summary>
        public void UpdateDataGridFields()
        {
            // Without a view model there are no fields to relabel.
            if (ViewModel == null)
            {
                return;
            }

            // Only headers are rewritten; bindings and converters stay. The columns are walked as
            // CreateDataGridFieldsAndGraphs made them, so each header lands on its own column.
            var columnIndex = 0;
            // Update columns
            foreach (var gridItem in ViewModel.SortedForDisplayDataGridFieldsStandardAndElite)
            {
                for (var i = 0; i < gridItem.DisplayField.ElementCount; i++)
                {
                    if (gridItem.DisplayField.DisplayName == Lang.Parameter_Noise && (i == 2 || i == 3))
                    {
                        continue;
                    }

                    // When changing display units in settings, the column reused to update header but did not recreate binding.
                    _dataGrid.Columns.ElementAt(columnIndex).Header = gridItem.DisplayField.GetDisplayNameWithUnits(i);
                    // The index only moves for columns that were actually created, so it keeps
                    // step with CreateDataGridFieldsAndGraphs as long as the field list and
                    // ElementCount values have not changed since the columns were built.
                    columnIndex++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Toggles selection of the file shown by the clicked tree entry, stores the open-file
        /// list, and starts or stops color map loading.
        /// </summary>
        private void FileClicked(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a StackPanel whose DataContext is a FileModel, or the cast
            // throws.
            FileModel fileModel = (FileModel)((StackPanel)sender).DataContext;
            fileModel.IsSelected = !fileModel.IsSelected;
            // Puts the grid's selection back on the first row after the file set changes.
            _dataGrid.SelectedIndex = 0;
            // The names are taken after the toggle, so the list stored in AppSettings already
            // includes or excludes this file.
            var fileNames = new ReadOnlyCollection<string>(ViewModel.SelectedFiles.Select(f => f.Name).ToList());
            
            AppSettings.PreviouslyOpenFiles = fileNames;
                        
            // Loading starts only when the file has just become selected and has no error;
            // deselecting a file, or selecting one with an error, stops loading.
            if (fileModel.IsSelected && !fileModel.HasError)
            {
                ViewModel.StartLoadColorMap();
                // Moves keyboard focus to the progress bar while the color map loads.
                ColormapProgressBar.Focus();
                ViewModel.UpdateProgressBar();
            }
            else
            {
                ViewModel.StopLoadColorMap();
            }
        }

        /// <summary>
        /// Folder icon clicked, select all folder files.
        /// </summary>
        private void FolderIconClicked(object sender, MouseButtonEventArgs e)
        {            
            // The sender must be an Image whose DataContext is a FolderModel.
            FolderModel folderModel = (FolderModel)((Image)sender).DataContext;

            // A folder without a file list is left as it is.
            if (folderModel.Files == null)
            {
                return;
            }

            // All files are selected only when none are; otherwise all are cleared. For example,
            // with 2 of 5 selected, a click deselects all 5.
            var selectFiles = folderModel.SelectedFilesCount == 0;

            foreach (FileModel fileModel in folderModel.Files)
            {
                fileModel.IsSelected = selectFiles;
            }

            // Unlike FileClicked, this handler neither starts nor stops color map loading.
            _dataGrid.SelectedIndex = 0;
            var fileNames = new ReadOnlyCollection<string>(ViewModel.SelectedFiles.Select(f => f.Name).ToList());

            AppSettings.PreviouslyOpenFiles = fileNames;
        }

        #region View
        /// <summary>
        /// Stops any scan, stores the view's settings unless defaults are requested, saves them,
        /// and then lets the base class close the view.
        /// </summary>
        public override bool TryCloseView()
        {
            // The scan stops whether or not settings are saved.
            ViewModel.StopScan();

            // When the default-settings flag is set, nothing is written, so the stored settings
            // stay as they were.
            if (AppSettings.IsSetDefaultGraphicalAndTabularSettings)
            {
                return base.TryCloseView();
            }

            // Save view settings.
            AppSettings.DataManagementIsSampleNumberXAxis = ViewModel.IsSampleNumberXAxis;
            AppSettings.DataManagementDisplayOrganization = ViewModel.DataDisplayOrganization;
            // Outside service mode, fields at or above FieldType.ServiceMode keep the previously
            // saved flag at the same index. The saved list must therefore be at least as long as
            // DataGridFieldsAll, or the indexer throws.
            AppSettings.DataManagementGridFieldsVisibility =
                new ReadOnlyCollection<bool>(
                    ViewModel.DataGridFieldsAll.Select((f, index) => ViewModel.AppContext.IsServiceModeEnabled || f.DisplayField.FieldType < FieldType.ServiceMode
                                    ? f.IsSelected
                                    : AppSettings.DataManagementGridFieldsVisibility[index]).ToArray());
            // These lists hold one entry per chart in ViewModel.Charts order, so entry i in each
            // list describes the same chart.
            AppSettings.DataManagementChartVisibility = new ReadOnlyCollection<bool>(ViewModel.Charts.Select(c => c.IsVisible).ToArray());
            AppSettings.DataManagementLeftGraphFields = new ReadOnlyCollection<DisplayField>(ViewModel.Charts.Select(c => c.LeftGraphConfiguration.DisplayField).ToArray());
            AppSettings.DataManagementRightGraphFields = new ReadOnlyCollection<DisplayField>(ViewModel.Charts.Select(c => c.RightGraphConfiguration.DisplayField).ToArray());

            AppSettings.DataManagementColorMapMinColorIndex =
                new ReadOnlyCollection<int>(ViewModel.Charts.Select(c => c.ColorMapMinColorIndex).ToArray());
            AppSettings.DataManagementColorMapMaxColorIndex =
                new ReadOnlyCollection<int>(ViewModel.Charts.Select(c => c.ColorMapMaxColorIndex).ToArray());
            AppSettings.DataManagementColorMapBeamNumber =
                new ReadOnlyCollection<int>(ViewModel.Charts.Select(c => c.BeamNumber).ToArray());            
            AppSettings.DataManagementColorMapMinColor =
                new ReadOnlyCollection<System.Drawing.Color>(ViewModel.Charts.Select(c => c.ColorMapMinColor).ToArray());
            AppSettings.DataManagementColorMapMaxColor =
                new ReadOnlyCollection<System.Drawing.Color>(ViewModel.Charts.Select(c => c.ColorMapMaxColor).ToArray());
            AppSettings.DataManagementColorRightParameterIndex =
                new ReadOnlyCollection<int>(ViewModel.Charts.Select(c => c.ColorRightIndex).ToArray());
            AppSettings.DataManagementColorLeftParameterIndex =
                new ReadOnlyCollection<int>(ViewModel.Charts.Select(c => c.ColorLeftIndex).ToArray());
            AppSettings.DataManagementProfileField = ViewModel.ProfileField;

            // Saved once, after every setting has been assigned, and before the base close runs.
            AppSettings.Save();
            return base.TryCloseView();
        }

        #endregion

        #region File Context Menu
        /// <summary>
        /// Opens a modal dialog that shows the device configuration stored in the recorded file
        /// behind the clicked menu item.
        /// </summary>
        private void ShowSystemConfiguration(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = ((MenuItem)sender);
                var fileModel = (FileModel)item.DataContext;
                // The full path is the downloads folder joined with the file's relative path.
                var fileName = Path.Combine(AppSettings.DownloadedFilesFolder, fileModel.FileInfo.RelativePath);
                var fileInfo = new RecordedFileInfo(fileName);
                var configuration = fileInfo.DeviceConfiguration;
                var viewer = new RecordedFileConfigurationViewerDialog(ViewModel.Resolver, Path.GetFileName(fileName), configuration)
                                 {
                                     Owner = Window.GetWindow(this),
                                 };
                // ShowDialog blocks until the viewer is closed; its owner is this view's window.
                viewer.ShowDialog();
            }
            catch (Exception ex)
            {
                // Exception types the helper reports are handled; any other is rethrown with its
                // original stack trace.
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }
            }
        }
        #endregion

        #region DataChart
        /// <summary>
        /// Each organization handler only sets the matching flag on the view model.
        /// </summary>
        private void DataOrganizationBySiteName(object sender, RoutedEventArgs e)
        {
            ViewModel.IsDataOrganizedBySiteName = true;
        }

        private void DataOrganizationByFileName(object sender, RoutedEventArgs e)
        {
            ViewModel.IsDataOrganizedByFileName = true;
        }

        private void DataOrganizationBySerialNumber(object sender, RoutedEventArgs e)
        {
            ViewModel.IsDataOrganizedBySerialNumber = true;
        }

        /// <summary>
        /// Initialize contour plot mouse navigator. 
        /// </summary>
        private void InitializeProfileChart()
        {
            // Loaded can fire more than once; UpdateCharMenu returns at once after its first run.
            _profileChart.Loaded += (s, ea) => { UpdateCharMenu(); };

            // To allow particular fields to take over the mouse.
            _profileChart.Children.RemoveAll(typeof(MouseNavigation));
            // The selection check always returns false, so this navigator never lets a selection
            // start.
            var navigator = new CustomChartsMouseNavigation(true) { CheckAllowSelectionFunction = () => false };
            _profileChart.Children.Add(navigator);

            // Both profile axes use the same custom major tick provider.
            _profileChart.MainVerticalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
            _profileChart.MainHorizontalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();

            // The design-time designer gets no data-context wiring.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContextChanged += (print, lope) =>
                    {
                        //// Whenever the data context changes.  Profile graphs need to be refreshed when change things in the model.
                        //// The data context is reset when returning to data management from tools using parity checker, verity, etc.

                        if (ViewModel != null)
                        {
                            // Create the data grid columns which bind to the model since the model may have updated the columns (i.e. Density Referred Compensation.)
                            CreateDataGridFieldsAndGraphs();

                            // The graph is built with the view model present at the first
                            // data-context change and is then kept for later ones.
                            if (_profileGraph == null)
                            {
                                _profileGraph = new ProfileGraph(ViewModel);
                                _profileChart.Children.Add(_profileGraph);
                            }

                            // This handler runs on every property change. Only a new, non-null
                            // ProfileDataModel with a profile field set recomputes the visible
                            // area; the label update and redraw run for any property.
                            ViewModel.PropertyChanged +=
                                (sender, e) =>
                                {
                                    if (_profileGraph != null)
                                    {
                                        if (e.PropertyName == "ProfileDataModel" && ViewModel.ProfileDataModel != null && ViewModel.ProfileField != ProfileDisplayFields.NoneProfileField)
                                        {
                                            #region Plot Field
                                            // Plot the field as an x-horiztonal axis and the vertical can be Y metres (meters) "depth".

                                            var xMin = ViewModel.ProfileField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.ProfileDataModel.ValueMin ?? 0);
                                            // A missing minimum or maximum is treated as 0 in base
                                            // units before conversion to the display unit.
                                            var xMax = ViewModel.ProfileField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.ProfileDataModel.ValueMax ?? 0);

                                            // Check to see if there is a min visible span (in the display unit) between the min and max values (so for instance, temperature
                                            // have a minimum visual span of 0.1k between a 15C and 15C. Otherwise lines in the graph are lost.
                                            var minSpan = UiUtilities.GetDisplayMinimumGraphSpan(ViewModel.ProfileField.Unit);
                                            // For example, xMin 2.00, xMax 2.04 and minSpan 0.1
                                            // give span 0.04, so each side is widened by 0.03, to
                                            // 1.97 and 2.07.
                                            var span = Math.Abs(xMin - xMax);
                                            if (span < minSpan)
                                            {
                                                xMin = xMin - ((minSpan - span) / 2);
                                                xMax = xMax + ((minSpan - span) / 2);
                                            }

                                            var instrumentPosition = ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelInstrumentPosition.Y;
                                            // A NaN instrument position is treated as the surface,
                                            // 0.
                                            if (double.IsNaN(instrumentPosition))
                                            {
                                                instrumentPosition = 0;
                                            }

                                            // For orientations other than DownLooking and
                                            // SideLookingLeft, the vertical range stays 0 to
                                            // Depth.
                                            var yMin = PresentationConstants.LengthUnit.ConvertFromBaseUnit(0); // zero is the surface.

                                            var yMax = PresentationConstants.LengthUnit.ConvertFromBaseUnit(ViewModel.ProfileDataModel.Depth);

                                            // Y Axis needs to be inverted. So instead, choose a percentage of the y axis to start from.
                                            if (ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking ||
                                            ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
                                            {
                                                // Because && binds tighter than ||, this reads as
                                                // (right-edge down-looking or left-edge
                                                // side-looking-left) with TrapezoidOpen, or
                                                // TrapezoidClosed on its own with any survey origin.
                                                if ((ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater &&
                                                      ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.DownLooking) ||
                                                     (ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.SurveyOrigin
                                                      == SurveyOrigin.LeftEdgeOfWater && ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
                                                    && ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.TrapezoidOpen || ViewModel.ProfileDataModel.DeviceConfiguration.ChannelShapeConfiguration.ChannelType == ChannelType.TrapezoidClosed)
                                                {
                                                    // For example, position 2 and CellEnd 5 give yMax 2
                                                    // and yMin 0.9 × (2 − 5) = −2.7, both before unit
                                                    // conversion.
                                                    yMax = PresentationConstants.LengthUnit.ConvertFromBaseUnit(instrumentPosition);
                                                    yMin = PresentationConstants.LengthUnit.ConvertFromBaseUnit(0.9 * (instrumentPosition - ViewModel.ProfileDataModel.CellEnd));
                                                }
                                                else
                                                {
                                                    // For example, CellEnd 5 and position 2 give yMax 5
                                                    // × 1.1 + 2 = 7.5 and yMin 2 × 0.9 = 1.8, before
                                                    // unit conversion.
                                                    yMax = PresentationConstants.LengthUnit.ConvertFromBaseUnit((ViewModel.ProfileDataModel.CellEnd * 1.1) + instrumentPosition);
                                                    yMin = PresentationConstants.LengthUnit.ConvertFromBaseUnit(instrumentPosition * 0.9);
                                               }
                                            }

                                            var minYSpan = UiUtilities.GetDisplayMinimumGraphSpan(PresentationConstants.LengthUnit);
                                            var ySpan = Math.Abs(yMin - yMax);
                                            // A vertical range narrower than the minimum grows
                                            // only at yMax; yMin is left where it is.
                                            if (ySpan < minYSpan)
                                            {
                                                yMax += minYSpan - ySpan;
                                            }

                                            // Hard bound respect the specifications that the profile depth cannot exceed the instrument depth.
                                            var visible =
                                                new DataRect(new Point(xMin, yMin), new Point(xMax, yMax))
                                                    .ZoomOutFromCenter(1.1);
                                            // The rectangle is enlarged about its centre by a
                                            // factor of 1.1, so the data does not touch the edges.
                                            _profileChart.Visible = visible;

                                            // Need to explicitly set viewport relatively first, otherwise graph vertical is not automatically adjusted for some reason.
                                            _profileGraph.SetValue(Viewport2D.ContentBoundsProperty, visible);
                                            #endregion
                                        }

                                        // The vertical label is rebuilt and copied into the text
                                        // element on every property change.
                                        ViewModel.UpdateProfileChartVerticalLabel();
                                        _profileChartVerticalLabelText.Text = ViewModel.ProfileChartVerticalLabel;

                                        // Redraw is requested after any property change once the
                                        // graph exists.
                                        _profileGraph.ScheduleRefreshGraph();
                                    }
                                };

                            // Toggling a profile element only redraws when a profile field is
                            // chosen and the graph exists.
                            ViewModel.ProfileElementsVisibilityItemChanged += (by, @do) =>
                                {
                                    if (ViewModel.ProfileField != ProfileDisplayFields.NoneProfileField && _profileGraph != null)
                                    {
                                        _profileGraph.ScheduleRefreshGraph();
                                    }
                                };
                        }
                    };
            }
            else
            {
                // In design mode, color map loading is stopped only if a view model is already
                // attached.
                if (ViewModel != null)
                {
                    ViewModel.StopLoadColorMap();
                }
            }
        }

        /// <summary>
        /// Trims the profile chart's default context menu down to its first three items, once per
        /// view instance.
        /// </summary>
        private void UpdateCharMenu()
        {
            // Used to cache that we already updated chart context menu because the event handler would be triggered many times.
            if (_chartMenuUpdated)
            {
                return;
            }

            // The flag is set before trimming, so later Loaded events return at once.
            _chartMenuUpdated = true;

            // show minimal 3 elements: Cursors, Zoom In, Zoom Out
            while (_profileChart.DefaultContextMenu.StaticMenuItems.Count > 3)
            {
                // remove last very item
                _profileChart.DefaultContextMenu.StaticMenuItems.RemoveAt(_profileChart.DefaultContextMenu.StaticMenuItems.Count - 1);
            }
        }

        /// <summary>
        /// Scrolls the grid to the given sample only while the table is visible. UpdateLayout then
        /// forces layout so the row is in place right away.
        /// </summary>
        internal void DataGridScrollIntoView(DisplaySample selectedSample)
        {
            if (ViewModel.IsTableVisible)
            {
                _dataGrid.ScrollIntoView(selectedSample);
                _dataGrid.UpdateLayout();
            }
        }
        #endregion

        #region Error Message
        /// <summary>
        /// Has no body; clicking a folder name changes nothing here.
        /// </summary>
        private void FolderClicked(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Has no body; the busy control's Loaded event does nothing.
        /// </summary>
        private void BusyControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// On right-click, removes the second context menu item when the selected files are not
        /// displayed.
        /// </summary>
        private void _stackPanelMenu_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            StackPanel stackPanel = sender as StackPanel;
            if (stackPanel == null)
            {
                return;
            }

            ContextMenu menu = stackPanel.ContextMenu;
            // The removal changes the menu itself, so the item stays gone for later right-clicks
            // on the same panel.
            if (ViewModel != null && !ViewModel.AreSelectedFilesDisplayed && menu != null && menu.Items.Count > 1)
            {
                menu.Items.RemoveAt(1);
            }
        }

        /// <summary>
        /// Remove File from TreeView
        /// </summary>
        private void RemoveFileFromTreeView(object sender, RoutedEventArgs e)
        {
            // Removes the file from the current selection and from the stored selected-files data,
            // then reopens the data management view.
            try
            {
                var item = ((MenuItem)sender);
                var fileModel = (FileModel)item.DataContext;
                var fileName = Path.Combine(AppSettings.DownloadedFilesFolder, fileModel.FileInfo.RelativePath);
                // This reads the same DataContext as fileModel above; both refer to the clicked
                // entry.
                FileModel file = (FileModel)((MenuItem)sender).DataContext;
                file.IsSelected = false;
                // The view model is told of the change after the flag is cleared, so it sees the
                // file as deselected.
                ViewModel.FileSelectionChanged(file);
                List<string> fileNameList = new List<string>();
                foreach (FileModel fileModel1 in ViewModel.SelectedFiles)
                {
                    fileNameList.Add(fileModel1.Name);
                }

                // The stored open-file list is rebuilt from the selection as it stands after the
                // removal.
                AppSettings.PreviouslyOpenFiles = new ReadOnlyCollection<string>(fileNameList);

                // The entry is removed by its full path, built the same way as in
                // ShowSystemConfiguration.
                var db = new FilesDatabase();
                db.RemoveFileFromSelectedFilesDictionary(fileName);

                // Closing and reopening through the main window rebuilds the view. The resolved
                // view model then refreshes its folders while keeping the current file selection.
                var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
                mainWindow.TryCloseCurrentView();
                mainWindow.OpenDataManagement();
                var viewModel = ViewModel.Resolver.Resolve<DataManagementViewModel>();
                viewModel.RefreshFoldersDoNotClearSelectedFiles();
            }
            catch (Exception ex)
            {
                // Common exception types are reported to the user; any other type is rethrown
                // unchanged.
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                    throw;
            }
        }
    }
}
