using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;

namespace Talrarel.UI
{
    /// <summary>
    /// View model of the main window: the application context that the window shows (connection
    /// or open file, busy state) and the progress callback of operations started from it.
    /// </summary>
    [Component]
    public sealed class MainWindowModel : ControlModelBase
    {
        public MainWindowModel(IResolver resolver)
            : base(resolver)
        {
            AppContext = resolver.Resolve<AppContextModel>();
        }

        public AppContextModel AppContext { get; private set; }

        /// <summary>
        /// Progress callback of an OperationStatusHandler: lets the window draw while the
        /// operation runs on the UI thread. These operations cannot be cancelled, so it never asks
        /// for an abort.
        /// </summary>
        public bool ReportProgressAndCheckAbort(OperationStatusHandler operationStatusHandler, OperationStatusHandlerReportType reportType)
        {
            UiUtilities.DoEvents();
            return false;
        }
    }
}
