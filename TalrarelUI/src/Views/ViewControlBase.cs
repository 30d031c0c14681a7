/*
 * A base user control for views. Closing a view asks the main window to remove the current view,
 * and closing always succeeds.
 */
using Talrarel.Framework.UI;

namespace Talrarel.UI.Views
{
    public class ViewControlBase<TViewModel> : MvvmUserControl<TViewModel>, IViewControl where TViewModel : class, IControlModel
    {
        public virtual bool TryCloseView()
        {
            var viewModel = ViewModel;
            var mainViewModel = viewModel.Resolver.Resolve<MainWindow>();
            mainViewModel.RemoveCurrentView();
            return true;
        }

        IControlModel IViewControl.ViewModel => ViewModel;
    }
}
