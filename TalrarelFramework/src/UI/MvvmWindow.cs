using System.Windows;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// A window whose DataContext is its typed view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    public class MvvmWindow<TViewModel> : Window where TViewModel : class
    {
        /// <summary>
        /// The view model: the DataContext, or null while the DataContext is not of this type.
        /// </summary>
        public TViewModel ViewModel
        {
            get { return DataContext as TViewModel; }
            set { DataContext = value; }
        }
    }
}
