using System;
using Components3;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Collects the progress and errors that the device library reports during a long operation
    /// (download, recorder format, firmware upgrade, configuration upload, start of data
    /// collection) and passes each report to the caller's callback, whose answer tells whether to
    /// abort.
    /// </summary>
    public class OperationStatusHandler : IStatusHandler
    {
        private readonly Func<OperationStatusHandler, OperationStatusHandlerReportType, bool> _reportProgressAndCheckAbort;

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationStatusHandler"/> class.
        /// </summary>
        /// <param name="reportProgressAndCheckAbort">Called on each report; returns true to abort the operation.</param>
        public OperationStatusHandler(Func<OperationStatusHandler, OperationStatusHandlerReportType, bool> reportProgressAndCheckAbort)
        {
            _reportProgressAndCheckAbort = reportProgressAndCheckAbort;
            IsInvalidPathErrorsOnly = true;
        }

        /// <summary>
        /// The message of the first error reported, or null when none was.
        /// </summary>
        public string FirstReportedError { get; private set; }

        /// <summary>
        /// False once an error is reported that is not an "Invalid path:" error.
        /// </summary>
        public bool IsInvalidPathErrorsOnly { get; private set; }

        /// <summary>
        /// True once an error about the FPGA is reported; cleared by ClearFpgaError.
        /// </summary>
        public bool FpgaUpgradeErrorOccurred { get; private set; }

        /// <summary>
        /// The last progress reported, 0 to 100.
        /// </summary>
        public double ReportedProgressPercent { get; private set; }

        public void ClearFpgaError()
        {
            FpgaUpgradeErrorOccurred = false;
        }

        public bool CheckAbort()
        {
            return _reportProgressAndCheckAbort(this, OperationStatusHandlerReportType.CheckAbort);
        }

        public void ReportProgress(int percent)
        {
            ReportedProgressPercent = percent;
            _reportProgressAndCheckAbort(this, OperationStatusHandlerReportType.ReportProgress);
        }

        public void ReportStatus(string message)
        {
            _reportProgressAndCheckAbort(this, OperationStatusHandlerReportType.ReportStatus);
        }

        public void Error(int code, string message)
        {
            if (FirstReportedError == null)
            {
                FirstReportedError = message;
            }
            if (message == null || !message.Contains("Invalid path:"))
            {
                IsInvalidPathErrorsOnly = false;
            }
            if (message != null && message.IndexOf("FPGA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                FpgaUpgradeErrorOccurred = true;
            }
        }
    }
}
