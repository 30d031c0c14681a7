namespace Talrarel.UI.Dialogs.RecordedFileConfigurationViewer
{
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;

    /// <summary>
    /// Shows, read-only, the system configuration that a recorded file was made with.
    /// </summary>
    public sealed partial class RecordedFileConfigurationViewerDialog : MvvmWindow<RecordedFileConfigurationViewerDialogModel>
    {
        /// <param name="fileName">The file's name, shown in the title.</param>
        /// <param name="deviceConfiguration">The configuration read from the file.</param>
        public RecordedFileConfigurationViewerDialog(IResolver resolver, string fileName, DeviceConfiguration deviceConfiguration)
        {
            InitializeComponent();
            ViewModel = new RecordedFileConfigurationViewerDialogModel(resolver, fileName, deviceConfiguration);
        }
    }
}
