// Replacement for Taltevan.C3.Export.MatlabExporter, the maker's own MATLAB exporter. The
// program's export creates one with its status handler and then writes the MAT file itself
// (Talrarel.BusinessLogic.Export.MatlabExporter), so this holds only that handler.
using Components3;

namespace Taltevan.C3.Export
{
    /// <summary>
    /// MATLAB exporter with its progress and abort callback.
    /// </summary>
    public class MatlabExporter
    {
        /// <summary>
        /// Progress and abort callback of the export.
        /// </summary>
        public IStatusHandler StatusHandler { get; set; }
    }
}
