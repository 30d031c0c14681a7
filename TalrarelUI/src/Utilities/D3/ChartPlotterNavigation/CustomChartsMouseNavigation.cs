/*
 * Extends the chart library's mouse navigation with selection. An allowed left press captures the
 * mouse and records its start point, moves redraw a dashed rectangle, and the release ends capture
 * and raises SelectionApplied with the area in data coordinates. Presses that are not allowed, and
 * releases without a selection, go to the base class. Losing capture cancels a selection without
 * raising the event.
 */
namespace Talrarel.UI.Utilities.D3.ChartPlotterNavigation
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Microsoft.Research.DynamicDataDisplay;
    using Microsoft.Research.DynamicDataDisplay.Navigation;

    /// <summary>
    /// The mouse navigation of the product's charts: while selection is allowed, a click or a
    /// rectangle dragged with the left button selects data (SelectionApplied); otherwise dragging
    /// moves the view. The wheel zooms either way.
    /// </summary>
    public class CustomChartsMouseNavigation : MouseNavigation
    {
        /// <summary>
        /// Drawn over the chart but not hit-testable, so it never takes mouse events from this
        /// element; it stays collapsed except during a drag.
        /// </summary>
        private readonly Rectangle _selectionRectangle = new Rectangle
            {
                Stroke = Brushes.DimGray,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

        /// <summary>
        /// Non-null only while a selection holds mouse capture; it is cleared by EndSelection, or
        /// at once when capture fails.
        /// </summary>
        private Point? _selectionStart;

        /// <param name="allowSaveImage">Whether the chart's menu (copy and save the picture) opens
        /// over the plot area.</param>
        public CustomChartsMouseNavigation(bool allowSaveImage)
        {
            Children.Add(_selectionRectangle);
            if (!allowSaveImage)
            {
                ContextMenuOpening += (sender, e) => e.Handled = true;
            }
        }

        /// <summary>
        /// Raised when a selection is made.
        /// </summary>
        public event EventHandler<SelectionAppliedEventArgs> SelectionApplied;

        /// <summary>
        /// Asked at each press of the left button whether it selects; none means it does.
        /// </summary>
        public Func<bool> CheckAllowSelectionFunction { get; set; }

        /// <summary>
        /// Whether the rectangle being selected is left undrawn.
        /// </summary>
        public bool HideSelectionRectangle { get; set; }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // No plotter, an already handled press, or a veto from CheckAllowSelectionFunction
            // leaves the press to the base class.
            if (Plotter == null || e.Handled || (CheckAllowSelectionFunction != null && !CheckAllowSelectionFunction()))
            {
                base.OnMouseLeftButtonDown(e);
                return;
            }

            _selectionStart = e.GetPosition(this);
            // If capture fails the start point is dropped, so later moves and the release do not
            // act as a selection.
            if (CaptureMouse())
            {
                UpdateSelectionRectangle(_selectionStart.Value);
                e.Handled = true;
            }
            else
            {
                _selectionStart = null;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_selectionStart.HasValue)
            {
                UpdateSelectionRectangle(e.GetPosition(this));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_selectionStart.HasValue)
            {
                base.OnMouseLeftButtonUp(e);
                return;
            }

            var start = _selectionStart.Value;
            var end = e.GetPosition(this);
            // The state is reset before the event is raised. Because _selectionStart is already
            // null when capture is released, OnLostMouseCapture does not end the selection a
            // second time.
            EndSelection();
            e.Handled = true;

            var plotter = Plotter as Plotter2D;
            if (plotter == null)
            {
                return;
            }

            // A release closer than the system drag distances on both axes counts as a click; with
            // 4-pixel limits, a 3 by 2 pixel move is a click and a 5 pixel move is a drag.
            var isClick = Math.Abs(end.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                          Math.Abs(end.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance;
            var transform = plotter.Transform;
            // A click yields a zero-size area at the release point, and a drag yields the area
            // between the press and release points; both are converted from screen to data
            // coordinates.
            var selectedArea = isClick
                                   ? new DataRect(transform.ScreenToData(end), transform.ScreenToData(end))
                                   : new DataRect(transform.ScreenToData(start), transform.ScreenToData(end));

            // Copied to a local so that a handler removed between the check and the call cannot
            // cause a call on null.
            var handler = SelectionApplied;
            if (handler != null)
            {
                handler(this, new SelectionAppliedEventArgs(selectedArea, isClick));
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture taken away by another window or control cancels the selection, and
            // SelectionApplied is not raised.
            if (_selectionStart.HasValue)
            {
                EndSelection();
            }
        }

        private void UpdateSelectionRectangle(Point corner)
        {
            if (HideSelectionRectangle)
            {
                return;
            }

            var start = _selectionStart.Value;
            // Min and Abs give a positive size in any drag direction: start (50, 40) and corner
            // (20, 60) give left 20, top 40, width 30, height 20.
            SetLeft(_selectionRectangle, Math.Min(start.X, corner.X));
            SetTop(_selectionRectangle, Math.Min(start.Y, corner.Y));
            _selectionRectangle.Width = Math.Abs(corner.X - start.X);
            _selectionRectangle.Height = Math.Abs(corner.Y - start.Y);
            _selectionRectangle.Visibility = Visibility.Visible;
        }

        private void EndSelection()
        {
            _selectionStart = null;
            _selectionRectangle.Visibility = Visibility.Collapsed;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }
    }
}
