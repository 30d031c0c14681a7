using System.Windows;
using Divelements.SandRibbon;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// A ribbon tab whose DataContext is its typed view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    public class MvvmRibbonTab<TViewModel> : RibbonTab where TViewModel : class
    {
        /// <summary>
        /// The view model: the DataContext, or null while the DataContext is not of this type.
        /// </summary>
        public TViewModel ViewModel
        {
            get { return DataContext as TViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// The window that holds the element, the owner of the dialogs and messages a tab opens;
        /// null while the element is in no window.
        /// </summary>
        protected static Window GetWindow(DependencyObject dependencyObject)
        {
            return Window.GetWindow(dependencyObject);
        }
    }
}
