/*
 * Hosts a two-axis chart in which the main plotter draws the left graph against the left vertical
 * axis, and an inner plotter draws the right graph against _rightAxis. Once a view model arrives
 * through DataContext, property changes in it and in its data management and graph configuration
 * models lead to FieldChanged, DataChanged or AdjustHorizontalAxis, and each of these ends in
 * FitToAll. FitToAll works out each side's bounds from the data set extremes, the colour-map
 * ranges and any manual scales, and writes the automatic ranges back to the view model. It then
 * lines up the two vertical scales, sets the visible area and schedules both graphs to redraw. A
 * ten-row panel of checkboxes shows a movable window onto ViewModel.LineOnOff, and a drag
 * selection in the chart selects the nearest sample in the data grid.
 */
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Talrarel.Framework;
using Talrarel.Framework.UI;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.UI.Dialogs.ChartYScaleConfiguration;
using Talrarel.UI.Utilities.D3;
using Talrarel.UI.Utilities.D3.ChartPlotterNavigation;
using Talrarel.UI.Utilities.D3.Ticks;
using Point = System.Windows.Point;

namespace Talrarel.UI.Views.DataManagement
{
  public sealed partial class DataChart : MvvmUserControl<DataChartModel>
  {
    /// <summary>
    /// Used only to scroll the data grid to the sample picked by a selection in the chart.
    /// </summary>
    private readonly DataManagementView _dataManagementView;
    /// <summary>
    /// Set on the first run of UpdateCharMenu, so that later Loaded events do not trim or re-add
    /// the menu items a second time.
    /// </summary>
    private bool _chartMenuUpdated;
    /// <summary>
    /// Zoom restriction on the main viewport. FitToAll replaces its MaxVisible on every fit with
    /// the left data rectangle zoomed out by a factor of 2.
    /// </summary>
    private readonly DataGraphViewportRestriction _viewPortRestriction;
    /// <summary>
    /// Created on the first DataContextChanged and added to _chart. It stays null until then, which
    /// is why every use checks it first.
    /// </summary>
    private DataGraph _dataGraphLeft;
    /// <summary>
    /// Created after _dataGraphLeft and added to _innerChart, so it is drawn with the inner
    /// plotter's vertical transform that FitToAll ties to the right axis.
    /// </summary>
    private DataGraph _dataGraphRight;

    public DataChart(DataManagementView dataManagementView)
    {
      InitializeComponent();
      _dataManagementView = dataManagementView;
      // The context menu rework is put off until the chart is loaded. UpdateCharMenu guards itself
      // against repeated Loaded events.
      _chart.Loaded += (param0, param1) => UpdateCharMenu();
      // Removes the stock MouseNavigation so that only the custom navigation added below handles
      // mouse selection on the chart.
      _chart.Children.RemoveAll(typeof(MouseNavigation));
      // Selection is always allowed and no rectangle is drawn, so a drag works as a pick whose
      // SelectedArea is reported through SelectionApplied.
      var navigation = new CustomChartsMouseNavigation(true)
      {
        CheckAllowSelectionFunction = () => true,
        HideSelectionRectangle = true
      };
      // Finds the sample whose X value is closest to the right edge (XMax) of the selected area.
      // For example, with XMax 12.4 and sample numbers 10, 12 and 15, the distances are 2.4, 0.4
      // and 2.6, so sample 12 is chosen.
      navigation.SelectionApplied += (sender, e) =>
      {
        var displayDataSet = ViewModel.DataManagementViewModel.DisplayDataSet;
        DisplaySample searchedSample;
        if (ViewModel.IsSampleNumberXAxis)
        {
          // Min over nullable doubles returns null for an empty sequence instead of throwing, so
          // an empty data set leaves the handler here without selecting anything.
          var minDistanceToSample = displayDataSet.SamplesOrderedByTime.Min(s =>
            (double?)Math.Abs(s.SampleNumber - e.SelectedArea.XMax));
          if (minDistanceToSample.HasValue == false)
            return;
          // Finds the sample again by recomputing the same distance expression and comparing it
          // for equality. On a tie, the first sample in time order wins.
          searchedSample =
            displayDataSet.SamplesOrderedByTime.First(
              s => minDistanceToSample == Math.Abs(s.SampleNumber - e.SelectedArea.XMax));
        }
        else
        {
          // On the time axis, X values are OLE Automation dates (days as doubles), which are the
          // same units that AdjustHorizontalAxis sets up for the date-time axis.
          var minDistanceToSample =
            displayDataSet.SamplesOrderedByTime.Min(
              s => (double?)Math.Abs(s.SampleTime.ToOADate() - e.SelectedArea.XMax));
          if (minDistanceToSample.HasValue == false)
            return;
          searchedSample =
            displayDataSet.SamplesOrderedByTime.First(
              s =>
                minDistanceToSample ==
                Math.Abs(s.SampleTime.ToOADate() - e.SelectedArea.XMax));
        }
        // Setting SelectedSample also reaches the SelectedSample case of the data management
        // handler below, which schedules both graphs to redraw while the chart is visible.
        _dataManagementView.DataGridScrollIntoView(searchedSample);
        ViewModel.DataManagementViewModel.SelectedSample = searchedSample;
      };
      _chart.Children.Add(navigation);
      // The left and right tick labels are formatted by the unit of each side's display field.
      // FitToAll has already converted the plotted values into that unit.
      _chart.MainVerticalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
      _chart.MainVerticalAxis.LabelProvider.SetCustomFormatter(TickFormatterLeft);

      _rightAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
      _rightAxis.LabelProvider.SetCustomFormatter(TickFormatterRight);
      // Both vertical axes get the same fixed width, so the plot area lines up.
      _rightAxis.Width = _chart.MainVerticalAxis.Width = 45; // if set in xaml, update xaml default also if desired
      ((ContentControl)_chart.MainVerticalAxis.Content).HorizontalAlignment = HorizontalAlignment.Right;

      // The inner plotter draws no grid ticks of its own, so only the main chart's grid is shown
      // beneath both graphs.
      _innerChart.AxisGrid.DrawHorizontalTicks = false;
      _innerChart.AxisGrid.DrawHorizontalMinorTicks = false;
      _innerChart.AxisGrid.DrawVerticalTicks = false;
      _innerChart.AxisGrid.DrawVerticalMinorTicks = false;

      _viewPortRestriction = new DataGraphViewportRestriction(_chart);
      _chart.Viewport.Restrictions.Add(_viewPortRestriction);

      // In the designer there is no view model to wire, so event hooks and graph creation are
      // skipped.
      if (DesignerProperties.GetIsInDesignMode(this))
        return;

      // Runs on every DataContext change. With a non-null view model, it sets up the axes,
      // attaches the handlers that keep the chart in step with the models, and then creates the
      // two graphs once.
      DataContextChanged += (param0, param1) =>
      {
        if (ViewModel != null)
        {
          AdjustHorizontalAxis();
          AdjustVerticalAxesVisibility();
          ViewModel.PropertyChanged += (sender1, e) =>
          {
            // A change of the display field reshows the axes and refits before the colour map data
            // is reloaded. A change in visibility only refits, and a change of the X-axis mode
            // swaps the horizontal axis.
            switch (e.PropertyName)
            {
            case "DisplayField":
              FieldChanged();
              LoadColormapData();
              break;
            case "IsVisible":
              DataChanged();
              LoadColormapData();
              break;
            case "IsSampleNumberXAxis":
              AdjustHorizontalAxis();
              break;
            }
          };
          ViewModel.DataManagementViewModel.PropertyChanged += (sender1, e) =>
          {
            // Data set and selection changes are ignored while the chart is hidden. FitToAll also
            // returns early when it is hidden.
            if (!ViewModel.IsVisible)
              return;
            switch (e.PropertyName)
            {
            case "DisplayDataSet":
              DataChanged();
              LoadColormapData();
              break;
            // A change of selection does not change any bounds, so only a redraw is scheduled.
            case "SelectedSample":
              if (_dataGraphLeft != null)
                _dataGraphLeft.ScheduleRefreshGraph();
              if (_dataGraphRight != null)
                _dataGraphRight.ScheduleRefreshGraph();
              break;
            }
          };
          // A change of either side's display field takes the same FieldChanged path, which
          // updates axis visibility and refits.
          foreach (var configurationModel in new[]
          {
            ViewModel.LeftGraphConfiguration,
            ViewModel.RightGraphConfiguration
          })
          {
            GraphConfigurationControlModel configurationModel1 = configurationModel;
            configurationModel1.PropertyChanged += (sender1, e) =>
            {
              if (e.PropertyName == "DisplayField")
                FieldChanged();
            };
          }
          // One handler is shared by both sides, so a visibility change of any element in either
          // configuration redraws both graphs.
          var elementVisibilityChangedDelegate = new EventHandler((x, y) =>
          {
            if (_dataGraphLeft != null)
              _dataGraphLeft.ScheduleRefreshGraph();
            if (_dataGraphRight != null)
              _dataGraphRight.ScheduleRefreshGraph();
          });
          ViewModel.LeftGraphConfiguration.ElementsVisibilityItemChanged += elementVisibilityChangedDelegate;
          ViewModel.RightGraphConfiguration.ElementsVisibilityItemChanged += elementVisibilityChangedDelegate;
        }

        // Each graph is created only once. Later DataContext changes keep the first instances.
        if (_dataGraphLeft == null)
        {
          _dataGraphLeft = new DataGraph(ViewModel, true);
          _chart.Children.Add(_dataGraphLeft);
        }
        if (_dataGraphRight != null)
          return;
        _dataGraphRight = new DataGraph(ViewModel, false);
        _innerChart.Children.Add(_dataGraphRight);
      };
    }

    /// <summary>
    /// Called right after DataChanged or FieldChanged in the handlers, so the colour map data is
    /// rebuilt once the bounds have been refit. UpdateColorMapData is called first and
    /// StopLoadColorMap second.
    /// </summary>
    private void LoadColormapData()
    {
      if (ViewModel != null)
        ViewModel.DataManagementViewModel.UpdateColorMapData();
      ViewModel.DataManagementViewModel.StopLoadColorMap();
    }

    /// <summary>
    /// Reads the left field's unit on every call, so the label format follows the current field
    /// without the formatter being registered again.
    /// </summary>
    private string TickFormatterLeft(LabelTickInfo<double> info)
    {
      return info.Tick.ToString(
        UiUtilities.GetDisplayStringFormat(ViewModel.LeftGraphConfiguration.DisplayField.Unit),
        CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Same as TickFormatterLeft, but uses the unit of the right-side display field.
    /// </summary>
    private string TickFormatterRight(LabelTickInfo<double> info)
    {
      return info.Tick.ToString(
        UiUtilities.GetDisplayStringFormat(ViewModel.RightGraphConfiguration.DisplayField.Unit),
        CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Trims the default context menu to its first three items and replaces the first with a custom
    /// "fit to view" item. It relabels the copy and save screenshot items and appends an item that
    /// opens the Y-scale dialog.
    /// </summary>
    private void UpdateCharMenu()
    {
      if (_chartMenuUpdated)
        return;
      _chartMenuUpdated = true;
      // Drops every stock item after the third, starting from the end.
      while (_chart.DefaultContextMenu.StaticMenuItems.Count > 3)
        _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(_chart.DefaultContextMenu.StaticMenuItems.Count - 1);
      // The header is set before the item is removed, so the replacement item takes over the
      // localized text and the original icon but not the original click handler.
      var view1Item = (MenuItem)_chart.DefaultContextMenu.StaticMenuItems[0];
      view1Item.Header = Lang.DataManagement_FitToView;
      _chart.DefaultContextMenu.StaticMenuItems.Remove(view1Item);
      var view2Item = new MenuItem
      {
        Header = view1Item.Header,
        Icon = view1Item.Icon
      };
      // Zooms to the ContentBounds that FitToAll last stored on the left graph, enlarged by a
      // factor of 1.1 around its centre. For example, bounds 100 wide become a visible area 110
      // wide. Nothing happens if no bounds of type DataRect are set.
      view2Item.Click += (param0, param1) =>
      {
        if (_chart == null || _dataGraphLeft == null)
          return;
        var data = _dataGraphLeft.GetValue(Viewport2D.ContentBoundsProperty);
        if (data is DataRect)
          _chart.Visible = ((DataRect)data).ZoomOutFromCenter(1.1);
      };
      _chart.DefaultContextMenu.StaticMenuItems.Insert(0, view2Item);
      var copyScreenItem = (MenuItem)_chart.DefaultContextMenu.StaticMenuItems[1];
      copyScreenItem.Header = Lang.DataManagement_CopyScreenShot;
      // Removing and reinserting at the same index leaves the item in the same position, now
      // carrying the relabelled header.
      _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(1);
      _chart.DefaultContextMenu.StaticMenuItems.Insert(1, copyScreenItem);
      var saveScreenItem = (MenuItem)_chart.DefaultContextMenu.StaticMenuItems[2];
      saveScreenItem.Header = Lang.DataManagement_SaveScreenShot;
      _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(2);
      _chart.DefaultContextMenu.StaticMenuItems.Insert(2, saveScreenItem);
      // The variable is reused for a new, separate menu item that opens the Y-scale configuration.
      view2Item = new MenuItem
      {
        Header = Lang.DataManagement_ConfigureYScales
      };
      // If the dialog is confirmed, all eight Y and Z limits are copied back after going through
      // NaNDoubleToNullDouble. On a side with automatic scaling, the Y limits are then replaced by
      // the automatic range stored by the last FitToAll, before a refit.
      view2Item.Click += (param0, param1) =>
      {
        if (_chart == null)
          return;
        var chartYScaleConfigurationDialog = new ChartYScaleConfigurationDialog(
          ViewModel.Resolver, ViewModel) {Owner = Window.GetWindow(this)};
        bool? dialogResult = chartYScaleConfigurationDialog.ShowDialog();
        if (dialogResult != true)
          return;
        ViewModel.LeftYMin = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.LeftYMin.Value);
        ViewModel.LeftYMax = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.LeftYMax.Value);
        ViewModel.RightYMin = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.RightYMin.Value);
        ViewModel.RightYMax = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.RightYMax.Value);
        ViewModel.LeftZMin = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.LeftZMin.Value);
        ViewModel.LeftZMax = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.LeftZMax.Value);
        ViewModel.RightZMin = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.RightZMin.Value);
        ViewModel.RightZMax = GlobalUtilities.NaNDoubleToNullDouble(chartYScaleConfigurationDialog.ViewModel.RightZMax.Value);
        if (ViewModel.UseAutomaticLeftScaling)
        {
          ViewModel.LeftYMin = ViewModel.LeftYAutoMin;
          ViewModel.LeftYMax = ViewModel.LeftYAutoMax;
        }
        if (ViewModel.UseAutomaticRightScaling)
        {
          ViewModel.RightYMin = ViewModel.RightYAutoMin;
          ViewModel.RightYMax = ViewModel.RightYAutoMax;
        }
        FitToAll();
      };
      _chart.DefaultContextMenu.StaticMenuItems.Add(view2Item);
    }

    public ChartPlotter Chart
    {
      get { return _chart; }
    }

    /// <summary>
    /// A new data set only needs new bounds. Axis visibility depends on the fields, not the data.
    /// </summary>
    private void DataChanged()
    {
      FitToAll();
    }

    /// <summary>
    /// A field change can switch a side to or from NoneField, so axis visibility is updated before
    /// the refit.
    /// </summary>
    private void FieldChanged()
    {
      AdjustVerticalAxesVisibility();
      FitToAll();
    }

    /// <summary>
    /// Replaces the main horizontal axis with either a sample-number axis with integer ticks or a
    /// date-time axis. The date-time axis maps OLE Automation date doubles between UswMinDate and
    /// UswMaxDate, and the refit then recomputes the X bounds in the matching units.
    /// </summary>
    private void AdjustHorizontalAxis()
    {
      if (ViewModel.IsSampleNumberXAxis)
      {
        var sampleAxis = new HorizontalAxis
        {
          AxisControl =
          {
            TicksProvider = new IntegerMajorTicksProvider()
          }
        };
        _chart.MainHorizontalAxis = sampleAxis;
      }
      else
      {
        var timeAxis = new HorizontalDateTimeAxis();
        timeAxis.SetConversion(GlobalConstants.UswMinDate.ToOADate(), GlobalConstants.UswMinDate,
          GlobalConstants.UswMaxDate.ToOADate(), GlobalConstants.UswMaxDate);
        _chart.MainHorizontalAxis = timeAxis;
      }
      FitToAll();
    }

    /// <summary>
    /// A side whose display field is NoneField has its vertical axis collapsed. Any other field
    /// makes it visible.
    /// </summary>
    private void AdjustVerticalAxesVisibility()
    {
      _chart.MainVerticalAxis.Visibility = ViewModel.LeftGraphConfiguration.DisplayField ==
                                           DisplayFields.NoneField
        ? Visibility.Collapsed
        : Visibility.Visible;
      _rightAxis.Visibility = ViewModel.RightGraphConfiguration.DisplayField == DisplayFields.NoneField
        ? Visibility.Collapsed
        : Visibility.Visible;
    }

    /// <summary>
    /// Recomputes the bounds of both sides and pushes them to the view model, the two plotters and
    /// the graphs. It runs after data, field, axis, scale and line-panel changes.
    /// </summary>
    private void FitToAll()
    {
      if (ViewModel.IsVisible == false)
        return;
      // A 0..1 unit rectangle stays in place for a side that is never assigned during the loop.
      var dataRectLeft = new DataRect(0, 0, 1, 1);
      var dataRectRight = new DataRect(0, 0, 1, 1);

      // The line panel is hidden first. It reappears only if one side shows a cell field, because
      // ClickBoxActivate is called later in the loop.
      ClickBoxHide();

      // The right side (false) is processed before the left. dataRectLeft is overwritten on every
      // pass, so it ends up holding the left result. If the left side is NoneField, its pass exits
      // early and dataRectLeft keeps the right side's rectangle.
      foreach (var left in new[] {false, true})
      {
        var gcm = left
          ? ViewModel.LeftGraphConfiguration
          : ViewModel.RightGraphConfiguration;

        if (gcm.DisplayField == DisplayFields.NoneField)
        {
          if (left)
          {
            _leftLegendMin.Visibility = Visibility.Collapsed;
            _leftLegendMax.Visibility = Visibility.Collapsed;
          }
          else
          {
            _rightLegendMin.Visibility = Visibility.Collapsed;
            _rightLegendMax.Visibility = Visibility.Collapsed;
            ClickBoxHide();
          }
          continue;
        }

        // must translate all the units for display
        double min = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.FieldMin[gcm.DisplayField.FieldIndex] ?? 0);
        // Missing field extremes fall back to 0 and 1 before unit conversion.
        double max = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.FieldMax[gcm.DisplayField.FieldIndex] ?? 1);
        // The colour-map range starts from the speed extremes. The numbers are kept in base units,
        // while the legend texts are unit-converted with two decimals. Amplitude, SNR and
        // direction fields replace both below.
        string colorMapMinText = null;
        string colorMapMaxText = null;
        double colorMapMin = 0;
        double colorMapMax = 0;
        if (ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMax != null) {
          colorMapMax = (double)ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMax;
          colorMapMaxText = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMax.Value).ToString("N2");
        }

        if (ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMin != null) {
          colorMapMin = (double)ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMin;
          colorMapMinText = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMin.Value).ToString("N2");
        }

        // hasColorMap marks the five colour-map style fields and hasClickBox marks the five cell
        // fields. The two sets share no field, and only cell fields show the line panel.
        bool hasColorMap = false;
        bool hasClickBox = false;
        if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_VelocityColormap ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_DirectionColormap ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_SpeedDirectionArrows ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_AmpColorMap ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_SnrColormap) {
          hasColorMap = true;
        }

        if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellSpeed ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellDirection ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellVelocityX ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellVelocityY ||
            gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellVelocityZ) {
          hasClickBox = true;
          ClickBoxActivate();
        }

        // Amplitude and SNR maps use their own extremes with one decimal, and these are not
        // unit-converted.
        if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_AmpColorMap) {
          if (ViewModel.DataManagementViewModel.DisplayDataSet.AmpMin != null) {
            colorMapMin = (double)ViewModel.DataManagementViewModel.DisplayDataSet.AmpMin;
            colorMapMinText = ((double)ViewModel.DataManagementViewModel.DisplayDataSet.AmpMin).ToString("N1");
          }

          if (ViewModel.DataManagementViewModel.DisplayDataSet.AmpMax != null) {
            colorMapMax = (double)ViewModel.DataManagementViewModel.DisplayDataSet.AmpMax;
            colorMapMaxText = ((double)ViewModel.DataManagementViewModel.DisplayDataSet.AmpMax).ToString("N1");
          }
        }

        if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_SnrColormap) {
          if (ViewModel.DataManagementViewModel.DisplayDataSet.SnrMin != null) {
            colorMapMin = (double)ViewModel.DataManagementViewModel.DisplayDataSet.SnrMin;
            colorMapMinText = ((double)ViewModel.DataManagementViewModel.DisplayDataSet.SnrMin).ToString("N1");
          }

          if (ViewModel.DataManagementViewModel.DisplayDataSet.SnrMax != null) {
            colorMapMax = (double)ViewModel.DataManagementViewModel.DisplayDataSet.SnrMax;
            colorMapMaxText = ((double)ViewModel.DataManagementViewModel.DisplayDataSet.SnrMax).ToString("N1");
          }
        }

        // Direction extremes are wrapped by 360 degrees. A minimum below -80 is raised and one
        // above 260 is lowered, while a maximum uses 280 as its upper limit. For example, a
        // minimum of 270 becomes -90 and a maximum of 300 becomes -60.
        if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_DirectionColormap) {
          if (ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMin != null) {
            colorMapMin = (double)ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMin;
            if (colorMapMin < -80)
              colorMapMin = colorMapMin + 360;
            if (colorMapMin > 260)
              colorMapMin = colorMapMin - 360;
            colorMapMinText = colorMapMin.ToString("N1");
          }

          if (ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMax != null) {
            colorMapMax = (double)ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMax;
            if (colorMapMax < -80)
              colorMapMax = colorMapMax + 360;
            if (colorMapMax > 280)
              colorMapMax = colorMapMax - 360;
            colorMapMaxText = colorMapMax.ToString("N1");
          }
        }

        // For cell fields, the Y range comes from the speed extremes in display units. Cell speed
        // uses SpeedMin..SpeedMax, while velocity components use a symmetric range; for example,
        // SpeedMax 2.5 gives -2.5..2.5. The symmetric range is applied only when SpeedMin is set.
        if (hasClickBox) {
          if (ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMax != null)
            max = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMax.Value);

          if (ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMin != null) {
            if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellSpeed)
              min = gcm.DisplayField.Unit.ConvertFromBaseUnitOrNoUnit(ViewModel.DataManagementViewModel.DisplayDataSet.SpeedMin.Value);
            else
              min = -max;
          }

          // Cell direction uses raw degree extremes, with the same wrapping as the direction
          // colour map.
          if (gcm.DisplayField.SampleField.NativeName == Lang.Parameter_CellDirection) {
            if (ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMin != null)
              min = (double)ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMin;
            if (min < -80)
              min = min + 360;
            if (min > 260)
              min = min - 360;
            if (ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMax != null)
              max = (double)ViewModel.DataManagementViewModel.DisplayDataSet.DirectionMax;
            if (max < -80)
              max = max + 360;
            if (max > 280)
              max = max - 360;
          }

          // The automatic range is always recorded. With automatic scaling, the side's actual Y
          // limits are also set to it.
          if (left == true) {
            if (ViewModel.UseAutomaticLeftScaling) {
              ViewModel.LeftYMin = min;
              ViewModel.LeftYMax = max;
              ViewModel.LeftYAutoMax = max;
              ViewModel.LeftYAutoMin = min;

            } else {
              ViewModel.LeftYAutoMax = max;
              ViewModel.LeftYAutoMin = min;
            }
          } else {
            if (ViewModel.UseAutomaticRightScaling) {
              ViewModel.RightYMin = min;
              ViewModel.RightYMax = max;
              ViewModel.RightYAutoMax = max;
              ViewModel.RightYAutoMin = min;

            } else {
              ViewModel.RightYAutoMax = max;
              ViewModel.RightYAutoMin = min;
            }
          }
        }

        // For colour maps, the Y axis shows depth, from 0 to MaxDepthRange converted into the
        // length unit, with a base value of 1.0 when MaxDepthRange is missing.
        if (hasColorMap) {
          max = 1;
          min = 0;

          max = PresentationConstants.LengthUnit.ConvertFromBaseUnit(
            ViewModel.DataManagementViewModel.DisplayDataSet.MaxDepthRange ?? 1.0);
          // The legend and Z range are updated only when both legend texts exist, meaning both
          // colour-map extremes are known.
          if (colorMapMinText != null && colorMapMaxText != null) {
            if (left == true) {
              // With automatic colour scaling, the Z limits follow the data range. Otherwise,
              // manual Z limits win where they are set, fall back to the data range where they are
              // not, and the texts are reformatted with one decimal.
              if (ViewModel.UseAutomaticLeftColorScaling) {
                ViewModel.LeftZAutoMax = colorMapMax;
                ViewModel.LeftZAutoMin = colorMapMin;

 
                ViewModel.LeftZMax = colorMapMax;
                ViewModel.LeftZMin = colorMapMin;

              } else {
                colorMapMin = ViewModel.LeftZMin ?? colorMapMin;
                colorMapMax = ViewModel.LeftZMax ?? colorMapMax;

                colorMapMinText = colorMapMin.ToString("N1");
                colorMapMaxText = colorMapMax.ToString("N1");

                ViewModel.LeftZMax = colorMapMax;
                ViewModel.LeftZMin = colorMapMin;
              }


              _leftLegendMin.Visibility = Visibility.Visible;

              _leftLegendMax.Visibility = Visibility.Visible;
              // The legend text colours are built channel by channel from the view model's
              // colour-map minimum and maximum colours.
              _leftLegendMin.Foreground = new SolidColorBrush(Color.FromArgb(ViewModel.ColorMapMinColor.A,
                ViewModel.ColorMapMinColor.R, ViewModel.ColorMapMinColor.G, ViewModel.ColorMapMinColor.B));
              _leftLegendMax.Foreground = new SolidColorBrush(Color.FromArgb(ViewModel.ColorMapMaxColor.A,
                ViewModel.ColorMapMaxColor.R, ViewModel.ColorMapMaxColor.G, ViewModel.ColorMapMaxColor.B));
              _leftLegendMin.Text = colorMapMinText;
              _leftLegendMax.Text = colorMapMaxText;

              ViewModel.LeftYAutoMin = min;
              ViewModel.LeftYAutoMax = max;
            } else {
              if (ViewModel.UseAutomaticRightColorScaling) {
                ViewModel.RightZAutoMax = colorMapMax;
                ViewModel.RightZAutoMin = colorMapMin;

                ViewModel.RightZMax = colorMapMax;
                ViewModel.RightZMin = colorMapMin;

              } else {
                colorMapMin = ViewModel.RightZMin ?? colorMapMin;
                colorMapMax = ViewModel.RightZMax ?? colorMapMax;
          
                colorMapMinText = colorMapMin.ToString("N1");
                colorMapMaxText = colorMapMax.ToString("N1");

                ViewModel.RightZMax = colorMapMax;
                ViewModel.RightZMin = colorMapMin;
              }

              _rightLegendMin.Visibility = Visibility.Visible;
              _rightLegendMax.Visibility = Visibility.Visible;
              _rightLegendMin.Foreground = new SolidColorBrush(Color.FromArgb(ViewModel.ColorMapMinColor.A,
                ViewModel.ColorMapMinColor.R, ViewModel.ColorMapMinColor.G, ViewModel.ColorMapMinColor.B));
              _rightLegendMax.Foreground = new SolidColorBrush(Color.FromArgb(ViewModel.ColorMapMaxColor.A,
                ViewModel.ColorMapMaxColor.R, ViewModel.ColorMapMaxColor.G, ViewModel.ColorMapMaxColor.B));
              _rightLegendMin.Text = colorMapMinText;
              _rightLegendMax.Text = colorMapMaxText;

              ViewModel.RightYAutoMin = min;
              ViewModel.RightYAutoMax = max;
              // The right colour map collapses the left legends. The left side is processed
              // afterwards, so it can show them again.
              _leftLegendMin.Visibility = Visibility.Collapsed;
              _leftLegendMax.Visibility = Visibility.Collapsed;
            }
          }
        } else {
          if (left) {
            _leftLegendMin.Visibility = Visibility.Collapsed;
            _leftLegendMax.Visibility = Visibility.Collapsed;
          } else {
            _rightLegendMin.Visibility = Visibility.Collapsed;
            _rightLegendMax.Visibility = Visibility.Collapsed;
          }
        }

        // Narrow non-colour-map ranges are widened equally on both sides up to the unit's minimum
        // span. For example, with a minimum span of 1, the range 5..5.2 becomes 4.6..5.6.
        var minimumSpan = UiUtilities.GetDisplayMinimumGraphSpan(
          left
            ? ViewModel.LeftGraphConfiguration.DisplayField.Unit
            : ViewModel.RightGraphConfiguration.DisplayField.Unit);

        var currentSpan = Math.Abs(min - max);

        if (currentSpan < minimumSpan && !hasColorMap)
        {
          min -= (minimumSpan - currentSpan) / 2;
          max += (minimumSpan - currentSpan) / 2;
        }
        // A colour map without MaxDepthRange falls back to the automatic Y range currently stored
        // in the view model for that side.
        if (hasColorMap && ViewModel.DataManagementViewModel.DisplayDataSet.MaxDepthRange == null) {
          if (left) {
            min = ViewModel.LeftYAutoMin;
            max = ViewModel.LeftYAutoMax;
          } else {
            min = ViewModel.RightYAutoMin;
            max = ViewModel.RightYAutoMax;
          }
        }

        // This final automatic range is what the Y-scale dialog handler copies into the limits
        // when automatic scaling is on.
        if (left) {
          ViewModel.LeftYAutoMin = min;
          ViewModel.LeftYAutoMax = max;
        } else {
          ViewModel.RightYAutoMin = min;
          ViewModel.RightYAutoMax = max;
        }

        // Manual limits override the range only when both are set. Nearly equal limits are spread
        // apart; for example, 3 and 3 become 2.9995..3.0005. Because of the null check, the ??
        // defaults never apply.
        if (!ViewModel.UseAutomaticLeftScaling) {
          if (left && ViewModel.LeftYMin != null && ViewModel.LeftYMax != null) {
            min = ViewModel.LeftYMin ?? 0;
            max = ViewModel.LeftYMax ?? 1;
            if (Math.Abs(min - max) < 0.0001) {
              min = min - 0.0005;
              max = max + 0.0005;
            }
          }
        }

        if (!ViewModel.UseAutomaticRightScaling) {
          if (!left && ViewModel.RightYMin != null && ViewModel.RightYMax != null) {
            min = ViewModel.RightYMin ?? 0;
            max = ViewModel.RightYMax ?? 1;
            if (Math.Abs(min - max) < 0.0001) {
              min = min - 0.0005;
              max = max + 0.0005;
            }
          }
        }


        // For sample numbers, a single-sample set is widened by one; for example, only sample 7
        // gives 7..8. For times, the range is clamped to the allowed date range and lasts at least
        // 60 seconds.
        DataRect dataRect;
        if (ViewModel.IsSampleNumberXAxis)
        {
          int sampleNumberMin = ViewModel.DataManagementViewModel.DisplayDataSet.SampleNumberMin ?? 0;
          int sampleNumberMax = ViewModel.DataManagementViewModel.DisplayDataSet.SampleNumberMax ?? 1;
          if (sampleNumberMin == sampleNumberMax)
            sampleNumberMax++;
          dataRect = new DataRect(new Point(sampleNumberMin, min), new Point(sampleNumberMax, max));
        }
        else
        {
          DateTime sampleTimeMin = ViewModel.DataManagementViewModel.DisplayDataSet.SampleTimeMin ?? GlobalConstants.UswMinDate;
          if (sampleTimeMin < GlobalConstants.UswMinDate)
            sampleTimeMin = GlobalConstants.UswMinDate;
          DateTime sampleTimeMax = ViewModel.DataManagementViewModel.DisplayDataSet.SampleTimeMax ?? GlobalConstants.UswMaxDate;
          if (sampleTimeMax > GlobalConstants.UswMaxDate)
            sampleTimeMax = GlobalConstants.UswMaxDate;
          if ((sampleTimeMax - sampleTimeMin).TotalSeconds < 60)
            sampleTimeMax = sampleTimeMin.AddSeconds(60);
          dataRect = new DataRect(new Point(sampleTimeMin.ToOADate(), min),
            new Point(sampleTimeMax.ToOADate(), max));
        }

        dataRectLeft = dataRect;
        if (!left)
          dataRectRight = dataRect;
      }

      // MaxVisible is cleared while the new visible area is set, and is set again afterwards from
      // the new left rectangle.
      _viewPortRestriction.MaxVisible = null;
      if (_chart != null && _innerChart != null)
      {
        // Finds the right-axis value that lines up with the left value 0 by a linear mapping
        // between the two Y ranges. For example, with left -5..5 and right 0..100, the result is 0
        // + 5 * 100 / 10 = 50. The inner transform is then given the pairs left 0 with right 50
        // and left 5 with right 100.
        var rightOnLeftPositionYMin = dataRectRight.YMin + (0 - dataRectLeft.YMin)
                          * (dataRectRight.YMax - dataRectRight.YMin)
                          / (dataRectLeft.YMax - dataRectLeft.YMin);
        _innerChart.SetVerticalTransform(0, rightOnLeftPositionYMin,
          dataRectLeft.YMax, dataRectRight.YMax);

        // Adds a 10% margin. If any edge or size nearly matches the current visible area, the
        // rectangle is shrunk very slightly, so the assigned value differs in that dimension.
        var expandDataRectLeft = dataRectLeft.ZoomOutFromCenter(1.1);
        if (Math.Abs(expandDataRectLeft.XMin - _chart.Visible.XMin) < 0.0000001 ||
            Math.Abs(expandDataRectLeft.YMin - _chart.Visible.YMin) < 0.0000001 ||
            Math.Abs(expandDataRectLeft.Width - _chart.Visible.Width) < 0.0000001 ||
            Math.Abs(expandDataRectLeft.Height - _chart.Visible.Height) < 0.0000001)
        {
          expandDataRectLeft = expandDataRectLeft.ZoomInToCenter(1.005);
        }
        _chart.Visible = expandDataRectLeft;
      }
      // Limits zooming out to twice the left data rectangle around its centre.
      _viewPortRestriction.MaxVisible =
        dataRectLeft.ZoomOutFromCenter(2);

      // The stored ContentBounds are also what the "fit to view" menu item zooms to.
      if (_dataGraphLeft != null)
      {
        _dataGraphLeft.SetValue(Viewport2D.ContentBoundsProperty, dataRectLeft);
        _dataGraphLeft.ScheduleRefreshGraph();
      }
      if (_dataGraphRight == null)
        return;
      _dataGraphRight.SetValue(Viewport2D.ContentBoundsProperty, dataRectRight);
      _dataGraphRight.ScheduleRefreshGraph();
    }

    /// <summary>
    /// FitToAll calls ClickBoxActivate when a cell field is shown, and that copies every visible
    /// checkbox state into LineOnOff. This is how a checkbox click reaches the line flags before
    /// the redraw.
    /// </summary>
    private void _line1CheckBox_Click(object sender, RoutedEventArgs e)
    {
      FitToAll();
      if (_dataGraphLeft != null)
        _dataGraphLeft.ScheduleRefreshGraph();
      if (_dataGraphRight != null)
        _dataGraphRight.ScheduleRefreshGraph();
    }

    /// <summary>
    /// Shows the ten-row line panel. Row k stands for line number _line1Text + k - 1, is coloured
    /// by palette index k - 1, and copies its checkbox state into LineOnOff at that zero-based
    /// index. Rows whose index reaches 128 are hidden and not written. For example, with _line1Text
    /// 121, rows 9 and 10 map to indices 128 and 129 and are hidden.
    /// </summary>
    private void ClickBoxActivate()
    {
      _lineLabel.Visibility = Visibility.Visible;
      _showAllButton.Visibility = Visibility.Visible;
      _hideAllButton.Visibility = Visibility.Visible;
      _lineDownButton.Visibility = Visibility.Visible;
      _lineUpButton.Visibility = Visibility.Visible;

      // Only the first row's text is parsed. The later rows are assumed to follow it one by one,
      // which the up and down buttons keep true.
      int lineIndex = Convert.ToInt16(_line1Text.Text) - 1;

      _line1Text.Visibility = Visibility.Visible;
      _line1Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(0));
      _line1CheckBox.Visibility = Visibility.Visible;
      _line1CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(0));
      if (_line1CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line2Text.Visibility = Visibility.Visible;
      _line2Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(1));
      _line2CheckBox.Visibility = Visibility.Visible;
      _line2CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(1));
      if (_line2CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line3Text.Visibility = Visibility.Visible;
      _line3Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(2));
      _line3CheckBox.Visibility = Visibility.Visible;
      _line3CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(2));
      if (_line3CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line4Text.Visibility = Visibility.Visible;
      _line4Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(3));
      _line4CheckBox.Visibility = Visibility.Visible;
      _line4CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(3));
      if (_line4CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line5Text.Visibility = Visibility.Visible;
      _line5Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(4));
      _line5CheckBox.Visibility = Visibility.Visible;
      _line5CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(4));
      if (_line5CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line6Text.Visibility = Visibility.Visible;
      _line6Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(5));
      _line6CheckBox.Visibility = Visibility.Visible;
      _line6CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(5));
      if (_line6CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line7Text.Visibility = Visibility.Visible;
      _line7Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(6));
      _line7CheckBox.Visibility = Visibility.Visible;
      _line7CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(6));
      if (_line7CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line8Text.Visibility = Visibility.Visible;
      _line8Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(7));
      _line8CheckBox.Visibility = Visibility.Visible;
      _line8CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(7));
      if (_line8CheckBox.IsChecked == true)
        ViewModel.LineOnOff[lineIndex] = true;
      else
        ViewModel.LineOnOff[lineIndex] = false;
      lineIndex += 1;

      _line9Text.Visibility = Visibility.Visible;
      _line9Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(8));
      _line9CheckBox.Visibility = Visibility.Visible;
      _line9CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(8));
      if (lineIndex < 128) { 
        if (_line9CheckBox.IsChecked == true)
          ViewModel.LineOnOff[lineIndex] = true;
        else
          ViewModel.LineOnOff[lineIndex] = false;
      } else {
        _line9Text.Visibility = Visibility.Hidden;
        _line9CheckBox.Visibility = Visibility.Hidden;
      }
      lineIndex += 1;

      _line10Text.Visibility = Visibility.Visible;
      _line10Text.Foreground = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(9));
      _line10CheckBox.Visibility = Visibility.Visible;
      _line10CheckBox.Background = new SolidColorBrush(CommonColorList.GetWindowsLineColorByIndex(9));
      if (lineIndex < 128) {
        if (_line10CheckBox.IsChecked == true)
          ViewModel.LineOnOff[lineIndex] = true;
        else
          ViewModel.LineOnOff[lineIndex] = false;
      } else {
        _line10Text.Visibility = Visibility.Hidden;
        _line10CheckBox.Visibility = Visibility.Hidden;
      }
    }

    /// <summary>
    /// Hides the whole line panel without touching checkbox states or LineOnOff.
    /// </summary>
    private void ClickBoxHide()
    {
      _lineLabel.Visibility = Visibility.Collapsed;
      _showAllButton.Visibility = Visibility.Collapsed;
      _hideAllButton.Visibility = Visibility.Collapsed;
      _lineDownButton.Visibility = Visibility.Collapsed;
      _lineUpButton.Visibility = Visibility.Collapsed;
      _line1Text.Visibility = Visibility.Collapsed;
      _line1CheckBox.Visibility = Visibility.Collapsed;
      _line2Text.Visibility = Visibility.Collapsed;
      _line2CheckBox.Visibility = Visibility.Collapsed;
      _line3Text.Visibility = Visibility.Collapsed;
      _line3CheckBox.Visibility = Visibility.Collapsed;
      _line4Text.Visibility = Visibility.Collapsed;
      _line4CheckBox.Visibility = Visibility.Collapsed;
      _line5Text.Visibility = Visibility.Collapsed;
      _line5CheckBox.Visibility = Visibility.Collapsed;
      _line6Text.Visibility = Visibility.Collapsed;
      _line6CheckBox.Visibility = Visibility.Collapsed;
      _line7Text.Visibility = Visibility.Collapsed;
      _line7CheckBox.Visibility = Visibility.Collapsed;
      _line8Text.Visibility = Visibility.Collapsed;
      _line8CheckBox.Visibility = Visibility.Collapsed;
      _line9Text.Visibility = Visibility.Collapsed;
      _line9CheckBox.Visibility = Visibility.Collapsed;
      _line10Text.Visibility = Visibility.Collapsed;
      _line10CheckBox.Visibility = Visibility.Collapsed;

    }
    /// <summary>
    /// Sets every line flag. When a cell field is shown, the following FitToAll copies the visible
    /// rows' checkbox states back over their flags through ClickBoxActivate.
    /// </summary>
    private void _showAllButton_Click(object sender, RoutedEventArgs e)
    {
      for (int lineType = 0; lineType < ViewModel.LineOnOff.Length; lineType++)
        ViewModel.LineOnOff[lineType] = true;
      FitToAll();
      if (_dataGraphLeft != null)
        _dataGraphLeft.ScheduleRefreshGraph();
      if (_dataGraphRight != null)
        _dataGraphRight.ScheduleRefreshGraph();
    }

    /// <summary>
    /// Clears every line flag. As with "show all", the refit then restores the visible rows' flags
    /// from their checkboxes when a cell field is shown.
    /// </summary>
    private void _hideAllButton_Click(object sender, RoutedEventArgs e)
    {
      for (int lineType = 0; lineType < ViewModel.LineOnOff.Length; lineType++)
        ViewModel.LineOnOff[lineType] = false;
      FitToAll();
      if (_dataGraphLeft != null)
        _dataGraphLeft.ScheduleRefreshGraph();
      if (_dataGraphRight != null)
        _dataGraphRight.ScheduleRefreshGraph();
    }

    /// <summary>
    /// Moves the window ten lines down, clamped so that row k never goes below line k. For example,
    /// rows 21..30 become 11..20, and 5..14 becomes 1..10. Each row clears its old flag and sets
    /// its new one, whatever its checkbox shows. Rows 9 and 10 may have held 129 or 130 after
    /// moving up, so their old flag is cleared only below 128, and they are shown again once they
    /// fall back into range.
    /// </summary>
    private void _lineDownButton_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.LineOnOff[Convert.ToInt16(_line1Text.Text) - 1] = false;
      var i = Convert.ToInt16(_line1Text.Text) - 10;
      if (i < 1) i = 1;
      ViewModel.LineOnOff[i - 1] = true;
      _line1Text.Text = i.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line2Text.Text) - 1] = false;
      var i2 = Convert.ToInt16(_line2Text.Text) - 10;
      if (i2 < 2) i2 = 2;
      ViewModel.LineOnOff[i2 - 1] = true;
      _line2Text.Text = i2.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line3Text.Text) - 1] = false;
      var i3 = Convert.ToInt16(_line3Text.Text) - 10;
      if (i3 < 3) i3 = 3;
      ViewModel.LineOnOff[i3 - 1] = true;
      _line3Text.Text = i3.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line4Text.Text) - 1] = false;
      var i4 = Convert.ToInt16(_line4Text.Text) - 10;
      if (i4 < 4) i4 = 4;
      ViewModel.LineOnOff[i4 - 1] = true;
      _line4Text.Text = i4.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line5Text.Text) - 1] = false;
      var i5 = Convert.ToInt16(_line5Text.Text) - 10;
      if (i5 < 5) i5 = 5;
      ViewModel.LineOnOff[i5 - 1] = true;
      _line5Text.Text = i5.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line6Text.Text) - 1] = false;
      var i6 = Convert.ToInt16(_line6Text.Text) - 10;
      if (i6 < 6) i6 = 6;
      ViewModel.LineOnOff[i6 - 1] = true;
      _line6Text.Text = i6.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line7Text.Text) - 1] = false;
      var i7 = Convert.ToInt16(_line7Text.Text) - 10;
      if (i7 < 7) i7 = 7;
      ViewModel.LineOnOff[i7 - 1] = true;
      _line7Text.Text = i7.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line8Text.Text) - 1] = false;
      var i8 = Convert.ToInt16(_line8Text.Text) - 10;
      if (i8 < 8) i8 = 8;
      ViewModel.LineOnOff[i8 - 1] = true;
      _line8Text.Text = i8.ToString();

      if (Convert.ToInt16(_line9Text.Text) < 128) {
        ViewModel.LineOnOff[Convert.ToInt16(_line9Text.Text) - 1] = false;
      }
      var i9 = Convert.ToInt16(_line9Text.Text) - 10;
      if (i9 < 9) i9 = 9;
      if (i9 < 129) {
         ViewModel.LineOnOff[i9 - 1] = true;
         _line9Text.Visibility = Visibility.Visible;
         _line9CheckBox.Visibility = Visibility.Visible;
      } else {
         _line9Text.Visibility = Visibility.Hidden;
         _line9CheckBox.Visibility = Visibility.Hidden;
      }
      _line9Text.Text = i9.ToString();

      if (Convert.ToInt16(_line10Text.Text) < 128) {
        ViewModel.LineOnOff[Convert.ToInt16(_line10Text.Text) - 1] = false;
      }
      var i10 = Convert.ToInt16(_line10Text.Text) - 10;
      if (i10 < 10) i10 = 10;
      if (i10 < 129) {
         ViewModel.LineOnOff[i10 - 1] = true;
         _line10Text.Visibility = Visibility.Visible;
         _line10CheckBox.Visibility = Visibility.Visible;
      } else {
         _line10Text.Visibility = Visibility.Hidden;
         _line10CheckBox.Visibility = Visibility.Hidden;
      }
      _line10Text.Text = i10.ToString();
      if (_dataGraphLeft != null)
        _dataGraphLeft.ScheduleRefreshGraph();
      if (_dataGraphRight != null)
        _dataGraphRight.ScheduleRefreshGraph();
    }

    private void _lineUpButton_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.LineOnOff[Convert.ToInt16(_line1Text.Text) - 1] = false;
      var i = Convert.ToInt16(_line1Text.Text) + 10;
      if (i > 121) i = 121;
      ViewModel.LineOnOff[i - 1] = true;
      _line1Text.Text = i.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line2Text.Text) - 1] = false;
      var i2 = Convert.ToInt16(_line2Text.Text) + 10;
      if (i2 > 122) i2 = 122;
      ViewModel.LineOnOff[i2 - 1] = true;
      _line2Text.Text = i2.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line3Text.Text) - 1] = false;
      var i3 = Convert.ToInt16(_line3Text.Text) + 10;
      if (i3 > 123) i3 = 123;
      ViewModel.LineOnOff[i3 - 1] = true;
      _line3Text.Text = i3.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line4Text.Text) - 1] = false;
      var i4 = Convert.ToInt16(_line4Text.Text) + 10;
      if (i4 > 124) i4 = 124;
      ViewModel.LineOnOff[i4 - 1] = true;
      _line4Text.Text = i4.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line5Text.Text) - 1] = false;
      var i5 = Convert.ToInt16(_line5Text.Text) + 10;
      if (i5 > 125) i5 = 125;
      ViewModel.LineOnOff[i5 - 1] = true;
      _line5Text.Text = i5.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line6Text.Text) - 1] = false;
      var i6 = Convert.ToInt16(_line6Text.Text) + 10;
      if (i6 > 126) i6 = 126;
      ViewModel.LineOnOff[i6 - 1] = true;
      _line6Text.Text = i6.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line7Text.Text) - 1] = false;
      var i7 = Convert.ToInt16(_line7Text.Text) + 10;
      if (i7 > 127) i7 = 127;
      ViewModel.LineOnOff[i7 - 1] = true;
      _line7Text.Text = i7.ToString();

      ViewModel.LineOnOff[Convert.ToInt16(_line8Text.Text) - 1] = false;
      var i8 = Convert.ToInt16(_line8Text.Text) + 10;
      if (i8 > 128) i8 = 128;
      ViewModel.LineOnOff[i8 - 1] = true;
      _line8Text.Text = i8.ToString();

      if (Convert.ToInt16(_line9Text.Text) < 128) {
        ViewModel.LineOnOff[Convert.ToInt16(_line9Text.Text) - 1] = false;
      }
      var i9 = Convert.ToInt16(_line9Text.Text) + 10;
      if (i9 > 129) i9 = 129;
      if (i9 < 129) {
         ViewModel.LineOnOff[i9 - 1] = true;
      } else {
         _line9Text.Visibility = Visibility.Hidden;
         _line9CheckBox.Visibility = Visibility.Hidden;
      }
      _line9Text.Text = i9.ToString();

      if (Convert.ToInt16(_line10Text.Text) < 128) {
        ViewModel.LineOnOff[Convert.ToInt16(_line10Text.Text) - 1] = false;
      }
      var i10 = Convert.ToInt16(_line10Text.Text) + 10;
      if (i10 > 130) i10 = 130;
      if (i10 < 129) {
         ViewModel.LineOnOff[i10 - 1] = true;
      } else {
         _line10Text.Visibility = Visibility.Hidden;
         _line10CheckBox.Visibility = Visibility.Hidden;
      }
      _line10Text.Text = i10.ToString();
      if (_dataGraphLeft != null)
        _dataGraphLeft.ScheduleRefreshGraph();
      if (_dataGraphRight != null)
        _dataGraphRight.ScheduleRefreshGraph();
    }
  }
}
