/*
 * Sets up a view with two D3 chart plotters that plot per-beam data from a BeamCheckViewModel: the
 * first chart shows SNR against range and the second shows amplitude against range. The
 * constructor swaps each chart's default mouse navigation for a custom one, sets tick providers
 * and the vertical label format, then links the view model whenever the DataContext changes. When
 * each chart first loads, its context menu is rebuilt once into four items: fit to view, copy
 * screenshot, save screenshot and a scale dialog. The menu handlers write new axis limits into the
 * view model, have it rebuild the chart, and then set the chart's visible rectangle from those
 * limits.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Talrarel.Globals.Localization;
using Talrarel.UI.Dialogs.ChartXYScaleConfiguration;
using Talrarel.UI.Utilities.D3.ChartPlotterNavigation;
using Talrarel.UI.Utilities.D3.Ticks;

namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// Interaction logic for BeamCheckView.xaml
    /// </summary>
    public sealed partial class BeamCheckView
    {
        /// <summary>
        /// Set on the first Loaded call so the menu rebuild runs only once, since WPF can raise
        /// Loaded again when the control re-enters the visual tree and a second pass would trim and
        /// re-add items again.
        /// </summary>
        private bool _chartMenuUpdated;
        private bool _chart2MenuUpdated;
        public bool IsSideLooking;

        /// <summary>
        /// The menu setup has to wait for Loaded, because DefaultContextMenu is only read after the
        /// charts load. The DataContext handler is attached last so design mode can skip it.
        /// </summary>
        public BeamCheckView()
        {
            InitializeComponent();

            // The chart 2 handler is attached here and again further down, so Loaded triggers
            // UpdateChart2Menu twice; its flag turns the second call into a no-op.
            _chart.Loaded += (s, e) => UpdateCharMenu();
            _chart2.Loaded += (s, e) => UpdateChart2Menu();

            // The built-in MouseNavigation is removed before the custom one is added, so only one
            // navigation child handles mouse input on the chart.
            _chart.Children.RemoveAll(typeof (MouseNavigation));
            // The selection check is a function that always returns false, so this navigation is
            // never told that selection is allowed.
            var navigation = new CustomChartsMouseNavigation(true) {CheckAllowSelectionFunction = () => false};
            _chart.Children.Add(navigation);
            _chart.MainVerticalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
            // Only the vertical axis gets the custom label formatter; the horizontal axis keeps
            // the library's default labels.
            _chart.MainVerticalAxis.LabelProvider.SetCustomFormatter(TickFormatter);

            _chart.MainHorizontalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
            _chart2.Loaded += (s, e) => UpdateChart2Menu();

            _chart2.Children.RemoveAll(typeof (MouseNavigation));
            var navigation2 = new CustomChartsMouseNavigation(true) {CheckAllowSelectionFunction = () => false};
            _chart2.Children.Add(navigation2);
            _chart2.MainVerticalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();
            _chart2.MainVerticalAxis.LabelProvider.SetCustomFormatter(TickFormatter);
            
            _chart2.MainHorizontalAxis.AxisControl.TicksProvider = new SensibleMajorTicksProvider();

            // In the designer there is no real view model, so the DataContext wiring below is
            // skipped there.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            DataContextChanged += (sender, e) =>
                {
                    // The outgoing model is detached from its first inner chart by passing null,
                    // so it stops drawing into this view.
                    var oldModel = e.OldValue as BeamCheckViewModel;
                    if (oldModel != null)
                    {
                        oldModel.SetChart(null);
                    }
                    var newModel = e.NewValue as BeamCheckViewModel;
                    if (newModel != null)
                    {
                        // Each newly bound model has all five beam flags switched on before it
                        // gets a chart, so every beam is plotted from the start.
                        newModel.IsBeam0Displayed = true;
                        newModel.IsBeam1Displayed = true;
                        newModel.IsBeam2Shown = true;
                        newModel.IsBeam3Displayed = true;
                        newModel.IsBeam4Displayed = true;
                        newModel.SetChart(_innerChart);
                    }
                    // The same new model is cast a second time and given the second inner chart;
                    // both blocks run together whenever the new value is a BeamCheckViewModel.
                    var newModel2 = e.NewValue as BeamCheckViewModel;
                    if (newModel2 != null)
                    {
                        newModel2.IsBeam0Displayed = true;
                        newModel2.IsBeam1Displayed = true;
                        newModel2.IsBeam2Shown = true;
                        newModel2.IsBeam3Displayed = true;
                        newModel2.IsBeam4Displayed = true;
                        newModel2.SetChart2(_innerChart2);
                    }
                };
        }

        /// <summary>
        /// The code relies on the chart's default static menu holding fit-to-view, copy screenshot
        /// and save screenshot at indexes 0, 1 and 2; it reads those positions by index and casts
        /// them to MenuItem.
        /// </summary>
        private void UpdateCharMenu()
        {
            if (_chartMenuUpdated)
            {
                return;
            }
            _chartMenuUpdated = true;

            // remove custom navigation context menu items
            while (_chart.DefaultContextMenu.StaticMenuItems.Count > 3)
            {
                // Any items past the first three are removed from the end, so only the three items
                // above remain.
                _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(_chart.DefaultContextMenu.StaticMenuItems.Count - 1);
            }

            // get fit to view menu and replace with new menu item
            var fitMenuItem = (MenuItem) _chart.DefaultContextMenu.StaticMenuItems[0];
            fitMenuItem.Header = Lang.DataManagement_FitToView;
            // The original fit item is dropped and replaced by a new MenuItem that copies its
            // header and icon. This leaves out the library's own click handler, so only the
            // handler below runs.
            _chart.DefaultContextMenu.StaticMenuItems.Remove(fitMenuItem);

            var newFitMenuItem = new MenuItem
                {
                    Header = fitMenuItem.Header,
                    Icon = fitMenuItem.Icon
                };
            newFitMenuItem.Click += (s, e) =>
                {
                    if (_chart == null)
                    {
                        return;
                    }
                    // The range maximum is reset to the model's default before the chart is
                    // rebuilt. The view then spans 0 to MaxRangeSnr horizontally and MinSnr to
                    // MaxSnr vertically. MinRangeSnr is left unchanged even though the view starts
                    // at 0.
                    ViewModel.UpdateChart();
                    ViewModel.MaxRangeSnr = ViewModel.DefaultMaxRange;
                    ViewModel.RecreateChart1();
                    var visible = _chart.Visible;
                    visible.XMin = 0;
                    visible.YMin = ViewModel.MinSnr;
                    visible.Width = ViewModel.MaxRangeSnr;
                    visible.Height = ViewModel.MaxSnr - ViewModel.MinSnr;
                    _chart.Visible = visible.ZoomOutFromCenter(1.0);
                };

            // insert fit to view menu item in list
            _chart.DefaultContextMenu.StaticMenuItems.Insert(0, newFitMenuItem);

            // copy screen shot menu item translated
            var copyScreenShotMenuItem = (MenuItem)_chart.DefaultContextMenu.StaticMenuItems[1];
            // The header is set to the localized text, and the item is removed and put back at the
            // same index, so its position stays 1.
            copyScreenShotMenuItem.Header = Lang.DataManagement_CopyScreenShot;
            _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(1);
            _chart.DefaultContextMenu.StaticMenuItems.Insert(1, copyScreenShotMenuItem);


            // save screen shot menu item translated
            var saveScreenShotMenuItem = (MenuItem)_chart.DefaultContextMenu.StaticMenuItems[2];
            saveScreenShotMenuItem.Header = Lang.DataManagement_SaveScreenShot;
            _chart.DefaultContextMenu.StaticMenuItems.RemoveAt(2);
            _chart.DefaultContextMenu.StaticMenuItems.Insert(2, saveScreenShotMenuItem);

                // auto scale menu item
                newFitMenuItem = new MenuItem
                {
                    Header = Lang.ChartXYScaleConfiguration_Title
                };
                // This fourth item opens the scale dialog seeded with range 0 to MaxRangeSnr, the
                // SNR limits and both auto-scale flags, with the window that holds this view as
                // its owner.
                newFitMenuItem.Click += (s, e) =>
                {
                    if (_chart == null)
                    {
                        return;
                    }
                    var autoscaleVM = new ChartXYScaleConfigurationModel(ViewModel.Resolver, 0,
                        ViewModel.MaxRangeSnr, ViewModel.MinSnr, ViewModel.MaxSnr,
                        ViewModel.UseAutoScaleZSnr, ViewModel.UseAutoScaleYSnr);
                    var autoscaleW = new ChartXYScaleConfiguration(ViewModel.Resolver, autoscaleVM);
                    autoscaleW.Owner = Window.GetWindow(this);

                    // When ShowDialog returns false, !false is false and the code goes on; when it
                    // returns null, !null is null and ?? true makes it true, so the handler
                    // returns. Together this means it continues only when the dialog result is
                    // true.
                    if (!autoscaleW.ShowDialog() ?? true)
                    {
                        return;
                    }

                    if (autoscaleW.DialogResult != null)
                    {
                        //on ok button
                        ViewModel.UpdateChart();
                        // The dialog's Y-axis limits set the horizontal range limits and its
                        // Z-axis limits set the vertical SNR limits. Each pair is only written
                        // when its auto-scale flag is off, and the SNR values are cast to int,
                        // which drops any fraction.
                        if (!autoscaleW.ViewModel.AutoScaleZAxis)
                        {
                            ViewModel.MinRangeSnr = autoscaleW.ViewModel.YaxisMinimum.Value;
                            ViewModel.MaxRangeSnr = autoscaleW.ViewModel.YaxisMaximum.Value;
                        }
                        if (!autoscaleW.ViewModel.AutoScaleYAxis)
                        {
                            ViewModel.MaxSnr = (int) autoscaleW.ViewModel.ZaxisMaximum.Value;
                            ViewModel.MinSnr = (int) autoscaleW.ViewModel.ZaxisMinimum.Value;
                        }
                        ViewModel.UseAutoScaleYSnr = autoscaleW.ViewModel.AutoScaleYAxis;
                        ViewModel.UseAutoScaleZSnr = autoscaleW.ViewModel.AutoScaleZAxis;
                    }

                    ViewModel.RecreateChart1();
                    var visible = _chart.Visible;
                    // Worked example: MinRangeSnr 100, MaxRangeSnr 500, MinSnr -10, MaxSnr 40 give
                    // XMin 100, Width 400, YMin -10, Height 50. Visible is read into a local,
                    // changed, and then assigned back.
                    visible.XMin = ViewModel.MinRangeSnr;
                    visible.YMin = ViewModel.MinSnr;
                    visible.Width = ViewModel.MaxRangeSnr - ViewModel.MinRangeSnr;
                    visible.Height = ViewModel.MaxSnr - ViewModel.MinSnr;
                    _chart.Visible = visible.ZoomOutFromCenter(1.0);
                };

                // The item is appended, so the final menu order is fit, copy, save, scale.
                _chart.DefaultContextMenu.StaticMenuItems.Add(newFitMenuItem);


        }

        /// <summary>
        /// Same rebuild as UpdateCharMenu, but for the amplitude chart, using the Amp limits and
        /// RecreateChart2.
        /// </summary>
        private void UpdateChart2Menu()
        {
            if (_chart2MenuUpdated)
            {
                return;
            }
            _chart2MenuUpdated = true;

            // remove custom navigation context menu items
            while (_chart2.DefaultContextMenu.StaticMenuItems.Count > 3)
            {
                _chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(_chart2.DefaultContextMenu.StaticMenuItems.Count - 1);
            }

            // get fit to view menu and replace with new menu item
            var fitMenuItem = (MenuItem) _chart2.DefaultContextMenu.StaticMenuItems[0];
            fitMenuItem.Header = Lang.DataManagement_FitToView;
            _chart2.DefaultContextMenu.StaticMenuItems.Remove(fitMenuItem);

            var newFitMenuItem = new MenuItem
                {
                    Header = fitMenuItem.Header,
                    Icon = fitMenuItem.Icon
                };
            newFitMenuItem.Click += (s, e) =>
                {
                    if (_chart2 == null)
                    {
                        return;
                    }
                    ViewModel.UpdateChart();
                    // Resets MaxRangeAmp to the default range and shows 0 to that value
                    // horizontally and MinAmp to MaxAmp vertically.
                    ViewModel.MaxRangeAmp = ViewModel.DefaultMaxRange;
                    ViewModel.RecreateChart2();
                    var visible = _chart2.Visible;
                    visible.XMin = 0;
                    visible.YMin = ViewModel.MinAmp;
                    visible.Width = ViewModel.MaxRangeAmp;
                    visible.Height = ViewModel.MaxAmp - ViewModel.MinAmp;
                    _chart2.Visible = visible.ZoomOutFromCenter(1.0);
                };

            // insert fit to view menu item in list
            _chart2.DefaultContextMenu.StaticMenuItems.Insert(0, newFitMenuItem);

            // copy screen shot menu item translated
            var copyScreenShotMenuItem = (MenuItem)_chart2.DefaultContextMenu.StaticMenuItems[1];
            copyScreenShotMenuItem.Header = Lang.DataManagement_CopyScreenShot;
            _chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(1);
            _chart2.DefaultContextMenu.StaticMenuItems.Insert(1, copyScreenShotMenuItem);


            // save screen shot menu item translated
            var saveScreenShotMenuItem = (MenuItem)_chart2.DefaultContextMenu.StaticMenuItems[2];
            saveScreenShotMenuItem.Header = Lang.DataManagement_SaveScreenShot;
            _chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(2);
            _chart2.DefaultContextMenu.StaticMenuItems.Insert(2, saveScreenShotMenuItem);



            // auto scale menu item
            newFitMenuItem = new MenuItem
                {
                    Header = Lang.ChartXYScaleConfiguration_Title
                };
            newFitMenuItem.Click += (s, e) =>
                {
                    if (_chart2 == null)
                    {
                        return;
                    }
                    // Unlike the SNR dialog, the vertical minimum is seeded with 0 and not MinAmp,
                    // so the dialog opens with 0 as the lower amplitude limit.
                    var autoscaleVM = new ChartXYScaleConfigurationModel(ViewModel.Resolver, 0,
                                                                         ViewModel.MaxRangeAmp, 0,
                                                                         ViewModel.MaxAmp,
                                                                         ViewModel.UseAutoScaleZAmp,
                                                                         ViewModel.UseAutoScaleYAmp);
                    var autoscaleW = new ChartXYScaleConfiguration(ViewModel.Resolver, autoscaleVM);
                    autoscaleW.Owner = Window.GetWindow(this);

                    if (!autoscaleW.ShowDialog() ?? true)
                    {
                        return;
                    }

                    if (autoscaleW.DialogResult != null)
                    {
                        //on ok button
                        ViewModel.UpdateChart();
                        // The mapping matches chart 1: the dialog's Y-axis limits become the range
                        // limits and its Z-axis limits become the amplitude limits, truncated to
                        // int.
                        if (!autoscaleW.ViewModel.AutoScaleZAxis)
                        {
                            ViewModel.MinRangeAmp = autoscaleW.ViewModel.YaxisMinimum.Value;
                            ViewModel.MaxRangeAmp = autoscaleW.ViewModel.YaxisMaximum.Value;
                        }
                        if (!autoscaleW.ViewModel.AutoScaleYAxis)
                        {
                            ViewModel.MaxAmp = (int) autoscaleW.ViewModel.ZaxisMaximum.Value;
                            ViewModel.MinAmp = (int) autoscaleW.ViewModel.ZaxisMinimum.Value;
                        }
                        ViewModel.UseAutoScaleYAmp = autoscaleW.ViewModel.AutoScaleYAxis;
                        ViewModel.UseAutoScaleZAmp = autoscaleW.ViewModel.AutoScaleZAxis;
                    }

                    ViewModel.RecreateChart2();
                    var visible = _chart2.Visible;
                    visible.XMin = ViewModel.MinRangeAmp;
                    visible.YMin = ViewModel.MinAmp;
                    visible.Width = ViewModel.MaxRangeAmp - ViewModel.MinRangeAmp;
                    visible.Height = ViewModel.MaxAmp - ViewModel.MinAmp;
                    _chart2.Visible = visible.ZoomOutFromCenter(1.0);
                };

            _chart2.DefaultContextMenu.StaticMenuItems.Add(newFitMenuItem);


        }

        /// <summary>
        /// The view model is disposed before the base close logic runs, and this happens whatever
        /// the base call then returns.
        /// </summary>
        public override bool TryCloseView()
        {
            ViewModel.Dispose();
            return base.TryCloseView();
        }

        #region ChartFormatting

        /// <summary>
        /// Formats each vertical tick value with the shared length-unit format string in the
        /// current UI culture, so the decimal separator follows the user's locale.
        /// </summary>
        private static string TickFormatter(LabelTickInfo<double> info)
        {
            return info.Tick.ToString(PresentationConstants.LengthUnitStringFormat, CultureInfo.CurrentCulture);
        }

        #endregion ChartFormatting
    }
}
