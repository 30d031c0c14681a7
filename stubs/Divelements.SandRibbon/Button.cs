// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: the ribbon
// button, which shows a text, raises Activate when clicked, can show a checked state that its
// owner sets, and can drop down a popup (a Menu of further buttons) instead of activating.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Divelements.SandRibbon
{
    /// <summary>
    /// A ribbon button. Clicking it raises <see cref="Activate"/>, or opens its
    /// <see cref="PopupChild"/> when it has one. Its checked state changes only when set.
    /// </summary>
    public class Button : ToggleButton
    {
        #region Dependency properties and events

        /// <summary>
        /// Identifies the <see cref="Activate"/> routed event.
        /// </summary>
        public static readonly RoutedEvent ActivateEvent = EventManager.RegisterRoutedEvent(
            "Activate", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Button));

        /// <summary>
        /// Identifies the <see cref="Text"/> property.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(Button), new FrameworkPropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// Identifies the <see cref="PopupChild"/> property.
        /// </summary>
        public static readonly DependencyProperty PopupChildProperty = DependencyProperty.Register(
            "PopupChild", typeof(UIElement), typeof(Button), new FrameworkPropertyMetadata(null, OnPopupChildChanged));

        #endregion

        private readonly Popup _popup;

        public Button()
        {
            _popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };
            AddLogicalChild(_popup);
        }

        /// <summary>
        /// Raised when the button is clicked (and it has no popup).
        /// </summary>
        public event RoutedEventHandler Activate
        {
            add { AddHandler(ActivateEvent, value); }
            remove { RemoveHandler(ActivateEvent, value); }
        }

        /// <summary>
        /// Text shown on the button.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Element dropped down below the button when it is clicked.
        /// </summary>
        public UIElement PopupChild
        {
            get { return (UIElement)GetValue(PopupChildProperty); }
            set { SetValue(PopupChildProperty, value); }
        }

        /// <summary>
        /// Whether the button shows as checked.
        /// </summary>
        public new bool IsChecked
        {
            get { return base.IsChecked == true; }
            set { base.IsChecked = value; }
        }

        protected override System.Collections.IEnumerator LogicalChildren
        {
            get
            {
                var children = new System.Collections.ArrayList();
                var content = base.LogicalChildren;
                if (content != null)
                {
                    while (content.MoveNext())
                        children.Add(content.Current);
                }
                children.Add(_popup);
                return children.GetEnumerator();
            }
        }

        /// <summary>
        /// The checked state is the owner's to set, so a click leaves it as it is.
        /// </summary>
        protected override void OnToggle()
        {
        }

        protected override void OnClick()
        {
            base.OnClick();
            if (PopupChild != null)
                _popup.IsOpen = !_popup.IsOpen;
            else
                RaiseEvent(new RoutedEventArgs(ActivateEvent, this));
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Button)d).Content = e.NewValue;
        }

        private static void OnPopupChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            var oldChild = e.OldValue as UIElement;
            if (oldChild != null)
                oldChild.RemoveHandler(ActivateEvent, new RoutedEventHandler(button.ClosePopup));
            var newChild = e.NewValue as UIElement;
            button._popup.Child = newChild;
            if (newChild != null)
                newChild.AddHandler(ActivateEvent, new RoutedEventHandler(button.ClosePopup));
        }

        /// <summary>
        /// A button activated in the popup closes it.
        /// </summary>
        private void ClosePopup(object sender, RoutedEventArgs e)
        {
            _popup.IsOpen = false;
        }
    }
}
