/*
 * Code-behind for a view that draws two DynamicDataDisplay plotters, a signal-to-noise chart and
 * an amplitude chart, each plotted against range. The constructor replaces each plotter's mouse
 * navigation with one that can save images but never selects data, and it sets the tick providers.
 * When a ChannelCheckViewModel arrives as DataContext, the constructor's handler sets its beam
 * flags and hands it the chart graphs and the file grid. When each plotter loads, its context menu
 * is rewritten once; the fit item and the scale-dialog item write axis limits into the view model,
 * then rebuild the plotter's visible rectangle from those values. Closing the view disposes the
 * view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Microsoft.Win32;
using Talrarel.Framework;
using Talrarel.Globals.Localization;
using System.Drawing;
using Talrarel.UI.Dialogs.ChartXYScaleConfiguration;
using Talrarel.UI.Utilities.D3;
using Talrarel.UI.Utilities.D3.ChartPlotterNavigation;
using Talrarel.UI.Utilities.D3.Ticks;

namespace Talrarel.UI.Views.ChannelCheck
{
	public sealed partial class ChannelCheckView : ViewControlBase<ChannelCheckViewModel>
	{
		/// <summary>
		/// Set on the first Loaded of the SNR plotter so the menu rewrite runs only once. Loaded
		/// can fire again when the control re-enters the visual tree, and a second pass would
		/// append another scale item.
		/// </summary>
		private bool _chartMenuUpdated = false;
		/// <summary>
		/// Same one-time guard, for the amplitude plotter's menu.
		/// </summary>
		private bool _chart2MenuUpdated = false;
		public bool IsSideLooking = false;

		public ChannelCheckView()
		{

			InitializeComponent();
			// The plotter's default context menu is only rewritten on Loaded, so the rewrite is
			// deferred to that event.
			_snrChartWindowBeam1.Loaded += delegate
				{
					UpdateSnrChartMenu(_snrChartWindowBeam1);
				};

			// Removing the stock MouseNavigation before adding the custom one keeps two navigation
			// handlers from both reacting to the same mouse input.
			_snrChartWindowBeam1.Children.RemoveAll(typeof(MouseNavigation));
			CustomChartsMouseNavigation mouseNavigationSNR = new CustomChartsMouseNavigation(true); // Allow saving images. Disable selection of data by clicking or dragging 
			mouseNavigationSNR.CheckAllowSelectionFunction = () => { return false; }; // Disable data selection by clicking or dragging
			_snrChartWindowBeam1.Children.Add(mouseNavigationSNR);

			((VerticalAxis)_snrChartWindowBeam1.MainVerticalAxis).AxisControl.TicksProvider =
				new SensibleMajorTicksProvider();
			((VerticalAxis)_snrChartWindowBeam1.MainVerticalAxis).LabelProvider.
				SetCustomFormatter(TickFormatter);

			((HorizontalAxis)_snrChartWindowBeam1.MainHorizontalAxis).AxisControl.TicksProvider =
				new SensibleMajorTicksProvider();

			// Same setup as the SNR plotter, applied to the amplitude plotter.
			_ampChartWindowBeam1.Loaded += delegate
				{
					UpdateAmpChartMenu(_ampChartWindowBeam1);
				};

			_ampChartWindowBeam1.Children.RemoveAll(typeof(MouseNavigation));
			CustomChartsMouseNavigation mouseNavigationAMP = new CustomChartsMouseNavigation(true);// Allow saving images. Disable selection of data by clicking or dragging 
			mouseNavigationAMP.CheckAllowSelectionFunction = () => { return false; }; // Disable data selection by clicking or dragging
			_ampChartWindowBeam1.Children.Add(mouseNavigationAMP);

			((VerticalAxis)_ampChartWindowBeam1.MainVerticalAxis).AxisControl.TicksProvider =
				new SensibleMajorTicksProvider();
			((VerticalAxis)_ampChartWindowBeam1.MainVerticalAxis).LabelProvider.
				SetCustomFormatter(TickFormatter);

			((HorizontalAxis)_ampChartWindowBeam1.MainHorizontalAxis).AxisControl.TicksProvider =
				new SensibleMajorTicksProvider();

			//If not in design mode set default values.
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				//This needs to be done before the binding is performed. 
				DataContextChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
				{
					//Set the variables for this type of file
					if (e.NewValue is ChannelCheckViewModel)
					{
						((ChannelCheckViewModel)e.NewValue).IsBeam0Displayed = true;
						((ChannelCheckViewModel)e.NewValue).IsBeam1Displayed = true;
						((ChannelCheckViewModel)e.NewValue).IsBeam2Displayed = false;
						((ChannelCheckViewModel)e.NewValue).IsBeam3Displayed = false;
						((ChannelCheckViewModel)e.NewValue).IsBeam4Displayed = false;
						((ChannelCheckViewModel)e.NewValue).SetChart(_snrChartBeam1);
						// The grid field may still be null at this point, so the file grid is
						// passed on only when it exists.
						if (_fileSelectionGrid != null)
						{
							((ChannelCheckViewModel)e.NewValue).SetFileSelectionGrid(_fileSelectionGrid);
						}
					}

					// This second block repeats the beam flags and registers the amplitude graph
					// through SetChart2.
					if (e.NewValue is ChannelCheckViewModel)
					{
						((ChannelCheckViewModel)e.NewValue).IsBeam0Displayed = true;
						((ChannelCheckViewModel)e.NewValue).IsBeam1Displayed = true;
						((ChannelCheckViewModel)e.NewValue).IsBeam2Displayed = false;
						((ChannelCheckViewModel)e.NewValue).IsBeam3Displayed = false;
						((ChannelCheckViewModel)e.NewValue).IsBeam4Displayed = false;
						((ChannelCheckViewModel)e.NewValue).SetChart2(_ampChartBeam1);
					}
				};
			}
		}


		private void UpdateFileSelectionGrid(Grid grid)
		{
			// A null grid is ignored, which leaves the view model's current grid in place.
			if (grid == null)
				return;
			ViewModel.SetFileSelectionGrid(grid);
		}


		private void UpdateSnrChartMenu(ChartPlotter chart)
		{
			if (_chartMenuUpdated)
				return;
			_chartMenuUpdated = true;
			// Trims the default menu to its first three entries. The indexes 0, 1 and 2 below rely
			// on those entries being fit, copy and save; a menu with fewer than three items would
			// make the indexing or casts throw.
			while (chart.DefaultContextMenu.StaticMenuItems.Count > 3)
			{
				chart.DefaultContextMenu.StaticMenuItems.RemoveAt(chart.DefaultContextMenu.StaticMenuItems.Count - 1);
			}
			var fitToViewItem = (MenuItem)chart.DefaultContextMenu.StaticMenuItems[0];
			fitToViewItem.Header = Lang.DataManagement_FitToView;
			// The stock fit item is dropped and replaced by a new item with the same header and
			// icon, so the original click handler no longer runs.
			chart.DefaultContextMenu.StaticMenuItems.Remove(@fitToViewItem);
			//Reset method that does work
			MenuItem fitItem = new MenuItem { Header = fitToViewItem.Header, Icon = fitToViewItem.Icon };
			fitItem.Click += delegate
			{
				if (chart == null)
					return;
				ViewModel.UpdateChartsAndData();
				// The x span is padded by 10 percent. For example, a DefaultMaxRange of 50 gives
				// MaxRangeSnr 55, so x shows 0 to 55 and y spans MinSnr to MaxSnr.
				ViewModel.MaxRangeSnr = ViewModel.DefaultMaxRange * 1.1;
				DataRect visible = chart.Visible;
				visible.XMin = 0;
				visible.YMin = ViewModel.MinSnr;
				visible.Width = ViewModel.MaxRangeSnr;
				visible.Height = (ViewModel.MaxSnr - ViewModel.MinSnr);
				chart.Visible = visible.ZoomOutFromCenter(1);
			};
			chart.DefaultContextMenu.StaticMenuItems.Insert(0, fitItem);

			var copyScreenShotItem = (MenuItem)chart.DefaultContextMenu.StaticMenuItems[1];
			copyScreenShotItem.Header = Lang.DataManagement_CopyScreenShot;
			// Removing the item and reinserting it at the same index keeps the relabelled copy
			// item in second place.
			chart.DefaultContextMenu.StaticMenuItems.RemoveAt(1);
			chart.DefaultContextMenu.StaticMenuItems.Insert(1, copyScreenShotItem);

			var saveScreenShotItem = (MenuItem)chart.DefaultContextMenu.StaticMenuItems[2];
			saveScreenShotItem.Header = Lang.DataManagement_SaveScreenShot;
			chart.DefaultContextMenu.StaticMenuItems.RemoveAt(2);
			chart.DefaultContextMenu.StaticMenuItems.Insert(2, saveScreenShotItem);

			// The scale item is appended after the three default entries, so it is always last.
			var xyScaleTimeItem = new MenuItem { Header = Lang.ChartXYScaleConfiguration_Title };
			xyScaleTimeItem.Click += (o, ea) =>
			{
				if (chart == null)
					return;

				// The dialog is seeded with the current limits; x always starts at 0 here,
				// whatever MinRangeSnr holds.
				ChartXYScaleConfigurationModel model = new ChartXYScaleConfigurationModel(
					ViewModel.Resolver,
					xAxisMinimum: 0,
					xAxisMaximum: ViewModel.MaxRangeSnr,
					yAxisMinimum: ViewModel.MinSnr,
					yAxisMaximum: ViewModel.MaxSnr,
					xAutoScale: ViewModel.UseAutoScaleZSnr,
					yAutoScale: ViewModel.UseAutoScaleYSnr);

				ChartXYScaleConfiguration scaleConfigurationDialog = new ChartXYScaleConfiguration(ViewModel.Resolver, model);
				scaleConfigurationDialog.Owner = Window.GetWindow(this);
				bool? result = scaleConfigurationDialog.ShowDialog();
				// A cancelled or closed dialog leaves every limit and the chart untouched.
				if (result == null || result == false)
				{
					return;
				}

				// Reaching this point means the dialog returned true; data is refreshed before the
				// dialog's limits are copied into the view model.
				if (scaleConfigurationDialog.DialogResult.HasValue)
				{
					ViewModel.UpdateChartsAndData();

					// When Z auto-scale is off, the dialog's Y-axis bounds become the range
					// limits. Value throws InvalidOperationException if the dialog left either
					// bound null.
					if (!scaleConfigurationDialog.ViewModel.AutoScaleZAxis)
					{
						ViewModel.MinRangeSnr = scaleConfigurationDialog.ViewModel.YaxisMinimum.Value;
						ViewModel.MaxRangeSnr = scaleConfigurationDialog.ViewModel.YaxisMaximum.Value;
					}

					// When Y auto-scale is off, the Z-axis bounds become the SNR limits, cast to
					// int so any fraction is truncated; for example, 12.7 becomes 12.
					if (!scaleConfigurationDialog.ViewModel.AutoScaleYAxis)
					{
						ViewModel.MaxSnr = (int)scaleConfigurationDialog.ViewModel.ZaxisMaximum.Value;
						ViewModel.MinSnr = (int)scaleConfigurationDialog.ViewModel.ZaxisMinimum.Value;
					}

					// Both auto-scale flags are stored on every accepted dialog, so the next
					// dialog opens with them.
					ViewModel.UseAutoScaleYSnr = scaleConfigurationDialog.ViewModel.AutoScaleYAxis;
					ViewModel.UseAutoScaleZSnr = scaleConfigurationDialog.ViewModel.AutoScaleZAxis;
				}

				//then update the axis's
				DataRect visible2 = chart.Visible;

				// For example, MinRangeSnr 0 and MaxRangeSnr 20 give a width of 22, and MinSnr 5
				// with MaxSnr 30 shows y from 5 to 30.
				visible2.XMin = ViewModel.MinRangeSnr;
				visible2.YMin = ViewModel.MinSnr;
				visible2.Width = (ViewModel.MaxRangeSnr - ViewModel.MinRangeSnr) * 1.1;
				visible2.Height = ViewModel.MaxSnr - ViewModel.MinSnr;

				chart.Visible = visible2.ZoomOutFromCenter(1);
			};

			chart.DefaultContextMenu.StaticMenuItems.Add(xyScaleTimeItem);
		}

		private void UpdateAmpChartMenu(ChartPlotter chart2)
		{
			// One-time guard, as for the SNR menu.
			if(_chart2MenuUpdated)
			return;
			_chart2MenuUpdated = true;
			while (chart2.DefaultContextMenu.StaticMenuItems.Count > 3)
			{
				chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(chart2.DefaultContextMenu.StaticMenuItems.Count - 1);
			}
			var fitToViewItem = (MenuItem)chart2.DefaultContextMenu.StaticMenuItems[0];
			fitToViewItem.Header = Lang.DataManagement_FitToView;
			chart2.DefaultContextMenu.StaticMenuItems.Remove(fitToViewItem);
			//Reset method that does work
			MenuItem fitItem = new MenuItem { Header = fitToViewItem.Header, Icon = fitToViewItem.Icon };
			fitItem.Click += delegate
			{
				if (chart2 == null)
					return;
				ViewModel.UpdateChartsAndData();
				// Same 10 percent padding as the SNR fit: a DefaultMaxRange of 50 gives an
				// amplitude x span of 0 to 55.
				ViewModel.MaxRangeAmp = ViewModel.DefaultMaxRange * 1.1;
				DataRect visible = chart2.Visible;
				visible.XMin = 0;
				visible.YMin = ViewModel.MinAmp;
				visible.Width = ViewModel.MaxRangeAmp;
				visible.Height = ViewModel.MaxAmp - ViewModel.MinAmp;
				chart2.Visible = visible.ZoomOutFromCenter(1);
			};
			chart2.DefaultContextMenu.StaticMenuItems.Insert(0, fitItem);

			var copyScreenShotItem = (MenuItem)chart2.DefaultContextMenu.StaticMenuItems[1];
			copyScreenShotItem.Header = Lang.DataManagement_CopyScreenShot;
			chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(1);
			chart2.DefaultContextMenu.StaticMenuItems.Insert(1, copyScreenShotItem);

			var saveScreenShotItem = (MenuItem)chart2.DefaultContextMenu.StaticMenuItems[2];
			saveScreenShotItem.Header = Lang.DataManagement_SaveScreenShot;
			chart2.DefaultContextMenu.StaticMenuItems.RemoveAt(2);
			chart2.DefaultContextMenu.StaticMenuItems.Insert(2, saveScreenShotItem);

			var xyScaleTimeItem = new MenuItem { Header = Lang.ChartXYScaleConfiguration_Title };
			xyScaleTimeItem.Click += (o, ea) =>
			{
				if (chart2 == null)
					return;

				// Unlike the SNR dialog, y is seeded from 0 rather than from MinAmp.
				ChartXYScaleConfigurationModel model = new ChartXYScaleConfigurationModel(
					ViewModel.Resolver,
					xAxisMinimum: 0,
					xAxisMaximum: ViewModel.MaxRangeAmp, 
					yAxisMinimum: 0,
					yAxisMaximum: ViewModel.MaxAmp,
					xAutoScale: ViewModel.UseAutoScaleZAmp,
					yAutoScale: ViewModel.UseAutoScaleYAmp);

				ChartXYScaleConfiguration scaleConfigurationDialog = new ChartXYScaleConfiguration(ViewModel.Resolver, model);
				scaleConfigurationDialog.Owner = Window.GetWindow(this);
				bool? result = scaleConfigurationDialog.ShowDialog();
				if (result == null || result == false)
				{
					return;
				}

				if (scaleConfigurationDialog.DialogResult.HasValue)
				{
					ViewModel.UpdateChartsAndData();

					if (!scaleConfigurationDialog.ViewModel.AutoScaleZAxis)
					{
						// Same mapping as for the SNR chart: the Y-axis bounds set the range
						// limits, and the Z-axis bounds, truncated to int, set the amplitude
						// limits.
						ViewModel.MinRangeAmp = scaleConfigurationDialog.ViewModel.YaxisMinimum.Value;
						ViewModel.MaxRangeAmp = scaleConfigurationDialog.ViewModel.YaxisMaximum.Value;
					}

					if (!scaleConfigurationDialog.ViewModel.AutoScaleYAxis)
					{
						ViewModel.MaxAmp = (int)scaleConfigurationDialog.ViewModel.ZaxisMaximum.Value;
						ViewModel.MinAmp = (int)scaleConfigurationDialog.ViewModel.ZaxisMinimum.Value;
					}

					ViewModel.UseAutoScaleYAmp = scaleConfigurationDialog.ViewModel.AutoScaleYAxis;
					ViewModel.UseAutoScaleZAmp = scaleConfigurationDialog.ViewModel.AutoScaleZAxis;
				}

				//then update the axis's
				DataRect visible2 = chart2.Visible;

				visible2.XMin = ViewModel.MinRangeAmp;
				visible2.YMin = ViewModel.MinAmp;
				// No 10 percent padding is applied here: MinRangeAmp 0 and MaxRangeAmp 20 give a
				// width of exactly 20, with y running from MinAmp to MaxAmp.
				visible2.Width = ViewModel.MaxRangeAmp - ViewModel.MinRangeAmp;
				visible2.Height = ViewModel.MaxAmp - ViewModel.MinAmp;

				chart2.Visible = visible2.ZoomOutFromCenter(1);
			};

			chart2.DefaultContextMenu.StaticMenuItems.Add(xyScaleTimeItem);
		}


		public override bool TryCloseView()
		{
			// The view model is disposed before the base close runs, whatever that call then
			// returns.
			base.ViewModel.Dispose();
			return base.TryCloseView();
		}


		/// <summary>
		/// Converts the tick to a string
		/// </summary>
		private static string TickFormatter(LabelTickInfo<double> info)
		{
			// Ticks are formatted with the shared length-unit format string and the current
			// culture, so the decimal separator follows the user's locale.
			return info.Tick.ToString(PresentationConstants.LengthUnitStringFormat, CultureInfo.CurrentCulture);
		}
	}
}
