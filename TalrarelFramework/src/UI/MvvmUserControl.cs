using System.Windows.Controls;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// A user control whose DataContext is its typed view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    public class MvvmUserControl<TViewModel> : UserControl where TViewModel : class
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
