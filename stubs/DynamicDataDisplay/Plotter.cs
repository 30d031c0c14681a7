// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the plotter control, which holds
// chart elements (graphs, axes, navigation) and lays them out around a plot area.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Common;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A control that holds plotter elements in <see cref="Children"/>. Its plot area is in the
    /// middle; vertical axes and titles sit to its left and right, horizontal axes below it.
    /// </summary>
    [ContentProperty("Children")]
    public abstract class Plotter : ContentControl
    {
        private readonly PlotterChildrenCollection _children;
        private readonly Grid _centralGrid;
        private readonly StackPanel _leftPanel;
        private readonly StackPanel _rightPanel;
        private readonly StackPanel _bottomPanel;
        private readonly Dictionary<IPlotterElement, Panel> _placed = new Dictionary<IPlotterElement, Panel>();

        /// <param name="withSidePanels">False for a plotter shown inside another plotter's plot
        /// area, which puts its axes beside its host's plot area.</param>
        protected Plotter(bool withSidePanels)
        {
            _children = new PlotterChildrenCollection(this);
            _centralGrid = new Grid { ClipToBounds = true };
            _centralGrid.SizeChanged += (sender, e) => OnPlotAreaSizeChanged(e.NewSize);

            if (!withSidePanels)
            {
                Content = _centralGrid;
                return;
            }

            _leftPanel = new StackPanel { Orientation = Orientation.Horizontal };
            _rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
            _bottomPanel = new StackPanel { Orientation = Orientation.Vertical };

            var layout = new Grid { Background = Brushes.White };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetColumn(_leftPanel, 0);
            Grid.SetColumn(_centralGrid, 1);
            Grid.SetColumn(_rightPanel, 2);
            Grid.SetRow(_bottomPanel, 1);
            Grid.SetColumn(_bottomPanel, 1);
            layout.Children.Add(_leftPanel);
            layout.Children.Add(_centralGrid);
            layout.Children.Add(_rightPanel);
            layout.Children.Add(_bottomPanel);
            Content = layout;
        }

        public PlotterChildrenCollection Children
        {
            get { return _children; }
        }

        /// <summary>
        /// The plot area; elements placed here fill it.
        /// </summary>
        internal Grid CentralGrid
        {
            get { return _centralGrid; }
        }

        /// <summary>
        /// The panel beside the plot area for an axis or title at the given place, or null when
        /// this plotter has none (yet).
        /// </summary>
        internal virtual Panel GetSidePanel(AxisPlacement placement)
        {
            switch (placement)
            {
                case AxisPlacement.Left:
                    return _leftPanel;
                case AxisPlacement.Right:
                    return _rightPanel;
                default:
                    return _bottomPanel;
            }
        }

        internal void OnChildAdded(IPlotterElement element)
        {
            element.OnPlotterAttached(this);
            PlaceElement(element);
            OnContentBoundsChanged();
        }

        internal void OnChildRemoving(IPlotterElement element)
        {
            UnplaceElement(element);
            element.OnPlotterDetaching(this);
        }

        /// <summary>
        /// Shows an element: an axis or title beside the plot area, any other UIElement that has not
        /// placed itself in the plot area.
        /// </summary>
        internal void PlaceElement(IPlotterElement element)
        {
            var uiElement = element as UIElement;
            if (uiElement == null || _placed.ContainsKey(element) || LogicalTreeHelper.GetParent(uiElement) != null || VisualTreeHelper.GetParent(uiElement) != null)
                return;

            Panel panel;
            var sideElement = element as ISideElement;
            if (sideElement != null)
            {
                panel = GetSidePanel(sideElement.Placement);
                if (panel == null)
                    return;
                if (sideElement.IsOutermost && sideElement.Placement == AxisPlacement.Left)
                    panel.Children.Insert(0, uiElement);
                else
                    panel.Children.Add(uiElement);
            }
            else
            {
                panel = _centralGrid;
                panel.Children.Add(uiElement);
            }
            _placed.Add(element, panel);
        }

        internal void UnplaceElement(IPlotterElement element)
        {
            Panel panel;
            if (!_placed.TryGetValue(element, out panel))
                return;
            panel.Children.Remove((UIElement)element);
            _placed.Remove(element);
        }

        internal void OnChildRemoved()
        {
            OnContentBoundsChanged();
        }

        /// <summary>
        /// Called when an element is added or removed, or changes its content bounds.
        /// </summary>
        internal virtual void OnContentBoundsChanged()
        {
        }

        /// <summary>
        /// The union of the content bounds of the elements, in this plotter's data coordinates, or
        /// null when none has any.
        /// </summary>
        internal virtual DataRect? GetContentBounds()
        {
            DataRect? bounds = null;
            foreach (var element in _children)
            {
                DataRect? elementBounds = null;
                var injected = element as InjectedPlotter;
                if (injected != null)
                {
                    elementBounds = injected.GetContentBoundsInHost();
                }
                else
                {
                    var dependencyObject = element as DependencyObject;
                    if (dependencyObject != null && dependencyObject.ReadLocalValue(Viewport2D.ContentBoundsProperty) != DependencyProperty.UnsetValue)
                        elementBounds = (DataRect)dependencyObject.GetValue(Viewport2D.ContentBoundsProperty);
                }
                if (elementBounds.HasValue)
                    bounds = bounds.HasValue ? DataRect.Union(bounds.Value, elementBounds.Value) : elementBounds.Value;
            }
            return bounds;
        }

        protected virtual void OnPlotAreaSizeChanged(Size size)
        {
        }
    }

    /// <summary>
    /// An element shown beside the plot area rather than in it.
    /// </summary>
    internal interface ISideElement
    {
        AxisPlacement Placement { get; }

        /// <summary>
        /// Whether the element goes outside the axes on its side (a title).
        /// </summary>
        bool IsOutermost { get; }
    }

    /// <summary>
    /// A plotter with a two-dimensional viewport: which data rectangle its plot area shows.
    /// </summary>
    public abstract class Plotter2D : Plotter
    {
        private readonly Viewport2D _viewport;

        protected Plotter2D(bool withSidePanels)
            : base(withSidePanels)
        {
            _viewport = new Viewport2D(this);
        }

        public Viewport2D Viewport
        {
            get { return _viewport; }
        }

        /// <summary>
        /// The data rectangle shown in the plot area.
        /// </summary>
        public DataRect Visible
        {
            get { return _viewport.Visible; }
            set { _viewport.Visible = value; }
        }

        /// <summary>
        /// Converts between data coordinates and coordinates of the plot area.
        /// </summary>
        public CoordinateTransform Transform
        {
            get { return _viewport.Transform; }
        }

        internal override void OnContentBoundsChanged()
        {
            _viewport.OnContentChanged();
        }

        protected override void OnPlotAreaSizeChanged(Size size)
        {
            _viewport.Output = new Rect(0, 0, size.Width, size.Height);
        }
    }
}
