using Talrarel.Framework.UI;

namespace Talrarel.UI.Views
{
    /// <summary>
    /// A view that the main window shows: its view model, and the close that the view may refuse.
    /// </summary>
    public interface IViewControl
    {
        IControlModel ViewModel { get; }

        /// <summary>
        /// Closes the view (it leaves the main window); false when the view refuses, e.g. while
        /// it is busy.
        /// </summary>
        bool TryCloseView();
    }
}
