// Replacement for Components3's IStatusHandler: the callback through which the device library
// reports the progress and errors of a long operation (file download, recorder format, firmware
// upgrade, configuration upload, start of data collection) and asks whether to abort it.
namespace Components3
{
    /// <summary>
    /// Progress, status and error callback of a long device operation.
    /// </summary>
    public interface IStatusHandler
    {
        /// <summary>
        /// Asks whether the operation is to be aborted; true aborts it.
        /// </summary>
        bool CheckAbort();

        /// <summary>
        /// Reports the progress of the whole operation, 0 to 100.
        /// </summary>
        void ReportProgress(int percent);

        /// <summary>
        /// Reports a status message, such as a retry.
        /// </summary>
        void ReportStatus(string message);

        /// <summary>
        /// Reports an error by its code and message.
        /// </summary>
        void Error(int code, string message);
    }
}
