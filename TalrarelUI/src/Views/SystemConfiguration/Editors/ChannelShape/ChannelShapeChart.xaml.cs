/*
 * Sets up a chart of a channel's cross-section and fits its visible region to whatever device
 * configuration is bound as the data context, either directly or through a ClonedDataForDrawing
 * wrapper. The constructor fits the axes with tick providers and label formatting and trims the
 * chart's context menu on load. On each data context change it mirrors the horizontal axis where
 * needed, sets the fixed aspect ratio, and works out a bounding rectangle from the channel type's
 * dimensions or survey points. That rectangle is then padded, converted to display units and
 * applied to the chart. Mouse selection navigation is attached only for irregular and equation
 * channel types, and only after SetParentEditorControl has supplied the editor that receives
 * selections.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System.ComponentModel;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;

    using Microsoft.Research.DynamicDataDisplay;
    using Microsoft.Research.DynamicDataDisplay.Charts;
    using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
    using Microsoft.Research.DynamicDataDisplay.Navigation;

    using Talrarel.UI.Utilities.D3;
    using Talrarel.UI.Utilities.D3.Ticks;

    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System;

    /// <summary>
    /// Interaction logic for ChannelShapeChart.xaml
    /// </summary>
    public sealed partial class ChannelShapeChart
    {
        #region Fields

        /// <summary>
        /// The channel shape editor
        /// </summary>
        private ChannelShapeEditor _channelShapeEditor;

        /// <summary>
        /// The chart menu updated (WIN-64)
        /// </summary>
        private bool _chartMenuUpdated;

        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelShapeChart"/> class.
        /// </summary>
        public ChannelShapeChart()
        {
            // The generated component initialisation must run first, because every later step
            // reads the _chart plotter that it creates.
            this.InitializeComponent();

            // Loaded can fire more than once, for example when the control is re-shown, so
            // UpdateCharMenu guards itself with a flag and trims the menu only on the first call.
            this.Chart.Loaded += (param0, param1) => this.UpdateCharMenu();
            // No editor is set yet at this point, so this call only strips the plotter's default
            // MouseNavigation children and adds nothing.
            this.AdjustMouseNavigation();

            ((VerticalAxis)this.Chart.MainVerticalAxis).AxisControl.TicksProvider = new SensibleMajorTicksProvider();
            ((HorizontalAxis)this.Chart.MainHorizontalAxis).AxisControl.TicksProvider = new SensibleMajorTicksProvider();

            ((VerticalAxis)this.Chart.MainVerticalAxis).LabelProvider.SetCustomFormatter(TickFormatter);
            ((HorizontalAxis)this.Chart.MainHorizontalAxis).LabelProvider.SetCustomFormatter(TickFormatter);

            // In the designer the data-context handler is never attached, so no configuration is
            // read and the chart keeps its default view.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The configuration can arrive wrapped in ClonedDataForDrawing or as a bare
            // DeviceConfiguration; any other value, or null, leaves the chart unchanged.
            this.DataContextChanged += (sender, e) =>
                                            {
                                                var clonedData = e.NewValue as ClonedDataForDrawing;
                                                    DeviceConfiguration config;
                                                if (clonedData != null)
                                                    {
                                                    config = clonedData.DeviceConfiguration;
                                                }
                                                else
                                                {
                                                    config = e.NewValue as DeviceConfiguration;
                                                }
                                                if (config == null)
                                                {
                                                    return;
                                                }

                                                // The axis labels are negated for irregular shapes
                                                // surveyed from the right edge of water and for
                                                // trapezoids viewed side-looking-left, so the shape
                                                // reads in the expected direction; every other case
                                                // restores the identity mapping set by the else
                                                // branch.
                                                if ((config.ChannelShapeConfiguration.ChannelType == ChannelType.Irregular || config.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe) && (config.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater) ||
                                                    (config.ChannelShapeConfiguration.ChannelType == ChannelType.TrapezoidOpen && config.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft) ||
                                                    (config.ChannelShapeConfiguration.ChannelType == ChannelType.TrapezoidClosed && config.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft))
                                                {
                                                    ((HorizontalAxis)this.Chart.MainHorizontalAxis).ConvertFromDouble = d => -d;
                                                    ((HorizontalAxis)this.Chart.MainHorizontalAxis).ConvertToDouble = d => -d;
                                                }
                                                else
                                                {
                                                    ((HorizontalAxis)this.Chart.MainHorizontalAxis).ConvertFromDouble = d => d;
                                                    ((HorizontalAxis)this.Chart.MainHorizontalAxis).ConvertToDouble = d => d;
                                                }

                                                // Runs before the viewport is computed, so the
                                                // aspect-ratio lock matches the new channel type
                                                // before the visible rectangle is applied.
                                                this.AdjustFixedRatioSetting();
                                                
                                                // A unit square is the fallback whenever a case
                                                // below cannot find bounds, for example an irregular
                                                // shape with no usable points or an unhandled
                                                // channel type.
                                                DataRect viewportRestriction = new DataRect(0, 0, 1, 1);
                                                // Reset on every change because the None case
                                                // collapses the vertical axis and it must reappear
                                                // when the type changes again.
                                                this._chart.MainVerticalAxisVisibility = Visibility.Visible;
                                                switch (config.ChannelShapeConfiguration.ChannelType)
                                                {
                                                    case ChannelType.RoundPipe:
                                                        // A round pipe of diameter D is centred on zero
                                                        // horizontally, so D = 2 gives X from -1 to 1 and Y
                                                        // from 0 to 2.
                                                        viewportRestriction = new DataRect(-config.ChannelShapeConfiguration.ChannelPipeDiameter / 2.0, 0, config.ChannelShapeConfiguration.ChannelPipeDiameter, config.ChannelShapeConfiguration.ChannelPipeDiameter);
                                                        break;

                                                    case ChannelType.EllipsePipe:
                                                        // An ellipse pipe is centred horizontally like the
                                                        // round pipe, with its width on X and its height on
                                                        // Y.
                                                        viewportRestriction = new DataRect(-config.ChannelShapeConfiguration.ChannelPipeWidth / 2.0, 0, config.ChannelShapeConfiguration.ChannelPipeWidth, config.ChannelShapeConfiguration.ChannelPipeHeight);
                                                        break;

                                                    case ChannelType.TrapezoidOpen:
                                                    case ChannelType.TrapezoidClosed:
                                                        {
                                                            // The wider of the top and bottom widths sets the
                                                            // rectangle's width, so both edges of the trapezoid
                                                            // fit.
                                                            var maxWidth = Math.Max(config.ChannelShapeConfiguration.ChannelTopWidth, config.ChannelShapeConfiguration.ChannelBottomWidth);
                                                            var minWidth = Math.Min(config.ChannelShapeConfiguration.ChannelTopWidth, config.ChannelShapeConfiguration.ChannelBottomWidth);
                                                            var diffWidth = config.ChannelShapeConfiguration.ChannelTopWidth - config.ChannelShapeConfiguration.ChannelBottomWidth;
                                                            var nbm = 0.0;
                                                            // nbm is negative only when the bottom is wider than
                                                            // the top, and it then shifts the side-looking-right
                                                            // view left. With top 4 and bottom 6, diffWidth is
                                                            // -2 and nbm is -2.
                                                            if (diffWidth < 0)
                                                            {
                                                                nbm = diffWidth;
                                                            }

                                                            // Centred default used when the orientation is
                                                            // neither side-looking-right nor side-looking-left.
                                                            // With max width 6 it spans X from -3 to 3.
                                                            viewportRestriction = new DataRect(-maxWidth / 2.0, 0, maxWidth, config.ChannelShapeConfiguration.ChannelDepth);
                                                            if (config.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingRight)
                                                            {
                                                                // With top 4 and bottom 6 this gives X from -2 with
                                                                // width 8, so -2 to 6. With top 6 and bottom 4, nbm
                                                                // stays 0 and X runs from 0 to 6.
                                                                viewportRestriction = new DataRect(nbm, 0, maxWidth - nbm, config.ChannelShapeConfiguration.ChannelDepth);
                                                            }
                                                            if (config.ChannelShapeConfiguration.IqOrientation == IqOrientation.SideLookingLeft)
                                                            {
                                                                // Side-looking-left puts the whole width to the left
                                                                // of zero, so a max width of 6 spans -6 to 0; the
                                                                // negated axis set above then labels it as positive.
                                                                viewportRestriction = new DataRect(-maxWidth, 0, maxWidth, config.ChannelShapeConfiguration.ChannelDepth);
                                                            }
                                                            break;
                                                        }
                                                    case ChannelType.Irregular:
                                                    case ChannelType.IrregularPipe:
                                                        {
                                                            // Survey points use Y as the horizontal position and
                                                            // Z as the elevation, and NaN entries are skipped so
                                                            // incomplete rows do not spoil the bounds.
                                                            var yValues = from p in config.ChannelShapeConfiguration.ChannelCustomShape where !double.IsNaN(p.Y) select p.Y;
                                                            if (yValues.Any())
                                                            {
                                                                var zValues = from p in config.ChannelShapeConfiguration.ChannelCustomShape where !double.IsNaN(p.Z) select p.Z;

                                                                // An irregular pipe also has a second elevation, Z2,
                                                                // per point, so both Z and Z2 values set the
                                                                // vertical extent.
                                                                if (config.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe)
                                                                {
                                                                    zValues = zValues.Concat(from p in config.ChannelShapeConfiguration.ChannelCustomShape where !double.IsNaN(p.Z2) select p.Z2);
                                                                }
                                        
                                                                // Bounds are replaced only when both a horizontal
                                                                // and a vertical value exist; otherwise the
                                                                // unit-square fallback stays.
                                                                if (zValues.Any())
                                                                {
                                                                    viewportRestriction = new DataRect(new Point(yValues.Min(), zValues.Min()), new Point(yValues.Max(), zValues.Max()));
                                                                }
                                                            }

                                                            break;
                                                        }

                                                    case ChannelType.Equation:
                                                        // For equation channels X is the stage and Y the
                                                        // area, found by sampling every equation across the
                                                        // full stage range of all the equations.
                                                        if (config.ChannelShapeConfiguration.AreaEquations.Any())
                                                        {
                                                            var minH = config.ChannelShapeConfiguration.AreaEquations.Min(ae => ae.MinStage);
                                                            var maxH = config.ChannelShapeConfiguration.AreaEquations.Max(ae => ae.MaxStage);
                                                            var minAreaAtH = double.MaxValue;
                                                            var maxAreaAtH = double.MinValue;
                                                            // The stage steps by 0.01 and the last step is
                                                            // clamped to maxH so the upper end is always
                                                            // sampled. With minH 0 and maxH 0.025, h takes 0,
                                                            // 0.01, 0.02 and then 0.025 before the loop ends. If
                                                            // minH exceeds maxH the loop never runs.
                                                            for (var h = minH; h <= maxH; h = h < maxH && (h + 0.01) > maxH ? maxH : h + 0.01)
                                                            {
                                                                foreach (var ae in config.ChannelShapeConfiguration.AreaEquations)
                                                                {
                                                                    var area = ae.CalculateArea(h);
                                                                    // Stages where an equation yields NaN or infinity
                                                                    // are ignored, so a single bad equation or stage
                                                                    // does not break the range.
                                                                    if (double.IsNaN(area) || double.IsInfinity(area))
                                                                    {
                                                                        continue;
                                                                    }

                                                                    if (minAreaAtH > area)
                                                                    {
                                                                        minAreaAtH = area;
                                                                    }

                                                                    if (maxAreaAtH < area)
                                                                    {
                                                                        maxAreaAtH = area;
                                                                    }
                                                                }
                                                            }

                                                            // A sentinel left at double.MaxValue or
                                                            // double.MinValue means no valid area was found, and
                                                            // the fallback's Y bounds are used instead. Stage
                                                            // and area are converted to display units here
                                                            // because this branch returns before the shared
                                                            // length conversion below.
                                                            viewportRestriction = new DataRect(
                                                                new Point(PresentationConstants.LengthUnit.ConvertFromBaseUnit(minH), minAreaAtH < double.MaxValue ? PresentationConstants.AreaUnit.ConvertFromBaseUnit(minAreaAtH) : viewportRestriction.YMin),
                                                                new Point(PresentationConstants.LengthUnit.ConvertFromBaseUnit(maxH), maxAreaAtH > double.MinValue ? PresentationConstants.AreaUnit.ConvertFromBaseUnit(maxAreaAtH) : viewportRestriction.YMax));
                                                        }
                                                        break;
                                                    
                                                    case ChannelType.None:
                                                        // With no channel shape only the beam range is
                                                        // shown: X from 0 to 1.2 times the first beam's
                                                        // maximum range, Y from -1 to 1, and the vertical
                                                        // axis hidden. This reads BeamInfo[0], so at least
                                                        // one beam entry is needed.
                                                        viewportRestriction = new DataRect(0, -1, config.BeamInfo[0].BeamMaximumRange * 1.2, 2);
                                                        this._chart.MainVerticalAxisVisibility = Visibility.Collapsed;
                                                        break;
                                                }

                                                // Equation charts plot area against stage, so the
                                                // instrument position, the padding and the
                                                // length-unit conversion below do not apply; the
                                                // rectangle is applied as it is.
                                                if (config.ChannelShapeConfiguration.ChannelType == ChannelType.Equation)
                                                {
                                                    this._fixedViewportRestriction.SuggestedVisible = viewportRestriction;
                                                    this._chart.Visible = viewportRestriction;
                                                    return;
                                                }

                                                // Where both coordinates of the instrument position
                                                // are set, the rectangle is enlarged to take it in
                                                // so the instrument stays visible alongside the
                                                // shape.
                                                if (config.ChannelShapeConfiguration.ChannelType != ChannelType.None)
                                                {
                                                    var arrivalPoint = config.ChannelShapeConfiguration.ChannelInstrumentPosition;
                                                    if (!double.IsNaN(arrivalPoint.Y) && !double.IsNaN(arrivalPoint.Z))
                                                    {
                                                        viewportRestriction.Union(new Point(arrivalPoint.Y, config.ChannelShapeConfiguration.ChannelInstrumentPosition.Z));
                                                    }
                                                }

                                                // Scaling by 1.1 about the centre leaves a margin so
                                                // the outline does not touch the chart edges.
                                                viewportRestriction = viewportRestriction.ZoomOutFromCenter(1.1);

                                                // Only irregular shapes surveyed from the right edge
                                                // of water flip the data coordinates; the trapezoid
                                                // side-looking-left case is already laid out at
                                                // negative X above and relies only on the axis label
                                                // negation.
                                                var horizontalWorld = (config.ChannelShapeConfiguration.ChannelType == ChannelType.Irregular || config.ChannelShapeConfiguration.ChannelType == ChannelType.IrregularPipe) && config.ChannelShapeConfiguration.SurveyOrigin == SurveyOrigin.RightEdgeOfWater
                                                                          ? -1
                                                                          : 1;

                                                // Bounds are kept in base units until now and
                                                // converted to display length units here. With
                                                // horizontalWorld -1, an X range of 2 to 10 becomes
                                                // points at -2 and -10, so the viewport spans -10 to
                                                // -2.
                                                var viewport = new DataRect(
                                                    new Point(horizontalWorld * PresentationConstants.LengthUnit.ConvertFromBaseUnit(viewportRestriction.XMin), PresentationConstants.LengthUnit.ConvertFromBaseUnit(viewportRestriction.YMin)),
                                                    new Point(horizontalWorld * PresentationConstants.LengthUnit.ConvertFromBaseUnit(viewportRestriction.XMax), PresentationConstants.LengthUnit.ConvertFromBaseUnit(viewportRestriction.YMax)));

                                                // A NaN width or height, for example from NaN
                                                // channel dimensions, leaves the previous view in
                                                // place instead of applying an unusable rectangle.
                                                if (!(double.IsNaN(viewport.Width) || double.IsNaN(viewport.Height)))
                                                {
                                                    // A shape with no horizontal extent, such as survey
                                                    // points sharing one Y, would give a zero-width
                                                    // view, so both sides are given a minimum of 0.01
                                                    // display units.
                                                    if (viewport.Width < 0.01)
                                                    {
                                                        viewport.Width = 0.01;
                                                    }

                                                    if (viewport.Height < 0.01)
                                                    {
                                                        viewport.Height = 0.01;
                                                    }

                                                    // Both the restriction's suggested region and the
                                                    // chart's visible region are set, so the chart shows
                                                    // the new extent at once and the restriction keeps
                                                    // it as its target.
                                                    this._fixedViewportRestriction.SuggestedVisible = viewport;
                                                    this._chart.Visible = viewport;
                                                }
                                            };
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the chart.
        /// </summary>
        /// <remarks>
        ///   <placeholder>has to have this property for editors to expose the chart directly</placeholder>
        /// </remarks>
        public ChartPlotter Chart
        {
            // Returns the plotter declared in the XAML so containing editors can work with the
            // chart directly.
            get
            {
                return this._chart;
            }
        }
        #endregion

        /// <summary>
        /// Tick formatter function to create the axis tick value labels
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <returns>
        /// The formatted <see cref="string"/> value.
        /// </returns>
        private static string TickFormatter(LabelTickInfo<double> info)
        {
            // Both axes use the length unit's number format in the current culture; in equation
            // charts this format is also applied to the vertical area axis.
            return info.Tick.ToString(PresentationConstants.LengthUnitStringFormat, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Update Chart Menu (WIN-64)
        /// </summary>
        private void UpdateCharMenu()
        {
            // The flag makes the trim happen once per control, since repeated runs would keep
            // removing items from a menu already cut down.
            if (this._chartMenuUpdated)
            {
                return;
            }

            this._chartMenuUpdated = true;
            // Keeps the first three static items and then removes the first, so at most the
            // original second and third remain. With five items, the last two go, then the first,
            // leaving items two and three.
            while (this._chart.DefaultContextMenu.StaticMenuItems.Count > 3)
            {
                this._chart.DefaultContextMenu.StaticMenuItems.RemoveAt(this._chart.DefaultContextMenu.StaticMenuItems.Count - 1);
            }

            if (this._chart.DefaultContextMenu.StaticMenuItems.Count > 0)
            {
                this._chart.DefaultContextMenu.StaticMenuItems.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sets the parent editor control.
        /// </summary>
        /// <param name="channelShapeEditor">
        /// The channel shape editor.
        /// </param>
        public void SetParentEditorControl(ChannelShapeEditor channelShapeEditor)
        {
            // Until this is called _channelShapeEditor is null and AdjustMouseNavigation adds no
            // navigation.
            this._channelShapeEditor = channelShapeEditor;

            // Navigation depends on the channel type, so it is rebuilt whenever the editor's view
            // model reports a ChannelType change.
            this._channelShapeEditor.ViewModel.PropertyChanged += (sender, e) =>
                                                                      {
                                                                          if (e.PropertyName == "ChannelType")
                                                                          {
                                                                              this.AdjustMouseNavigation();
                                                                          }
                                                                      };

            // Applies navigation for the channel type the view model already has, since no
            // property change may follow.
            this.AdjustMouseNavigation();
        }

        /// <summary>
        /// The adjust mouse navigation.
        /// </summary>
        private void AdjustMouseNavigation()
        {
            // Existing MouseNavigation children are removed first, so repeated calls never stack
            // more than one navigation on the chart.
            this.Chart.Children.RemoveAll(typeof(MouseNavigation));
            // Only irregular, irregular pipe and equation types get selection navigation; every
            // other type, or no editor at all, leaves the chart with no mouse navigation.
            if (this._channelShapeEditor == null ||
                (this._channelShapeEditor.ViewModel.ChannelType != ChannelType.Irregular && this._channelShapeEditor.ViewModel.ChannelType != ChannelType.IrregularPipe && this._channelShapeEditor.ViewModel.ChannelType != ChannelType.Equation))
            {
                return;
            }

            var mouseNavigation = new Utilities.D3.ChartPlotterNavigation.CustomChartsMouseNavigation(true);
            // Selections made on the chart are forwarded to the editor's ChartSelectionApplied
            // handler.
            mouseNavigation.SelectionApplied += this._channelShapeEditor.ChartSelectionApplied;
            this.Chart.Children.Add(mouseNavigation);
        }

        /// <summary>
        /// Adjusts the fixed ratio setting.
        /// </summary>
        private void AdjustFixedRatioSetting()
        {
            // Resolves the configuration the same way the data-context handler does, reading the
            // already updated DataContext.
            var clonedData = this.DataContext as ClonedDataForDrawing;
                                                    DeviceConfiguration dConfig;
                                                if (clonedData != null)
                                                    {
                                                    dConfig = clonedData.DeviceConfiguration;
                                                }
                                                else
                                                {
                                                    dConfig = this.DataContext as DeviceConfiguration;
                                                }
                                                if (dConfig == null)
            {
                return;
            }

            // Only round and ellipse pipes keep a fixed aspect ratio, so a circle is not drawn
            // stretched; the other types can stretch to fill the chart.
            this._fixedViewportRestriction.FixedRatio = dConfig.ChannelShapeConfiguration.ChannelType == ChannelType.EllipsePipe || (dConfig.ChannelShapeConfiguration.ChannelType == ChannelType.RoundPipe);
        }
    }
}
