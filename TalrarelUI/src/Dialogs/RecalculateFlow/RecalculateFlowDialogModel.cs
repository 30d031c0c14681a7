namespace Talrarel.UI.Dialogs.RecalculateFlow
{
    using System.IO;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// The flow settings a recorded file is read with: its workspace file (.wsp beside it) holds
    /// the channel, flow and water settings and whether the site memory stored at the start of the
    /// file is used; without one, the settings recorded in the file apply.
    /// </summary>
    public sealed class RecalculateFlowDialogModel : ControlModelBase
    {
        private readonly RecordedFileInfo _recordedFileInfo;
        private bool _useSiteMemory;

        public RecalculateFlowDialogModel(IResolver resolver, string fileName)
            : base(resolver)
        {
            FileName = fileName;
            _recordedFileInfo = new RecordedFileInfo(fileName);
            // Site memory is used unless the file's workspace says otherwise.
            _useSiteMemory = _recordedFileInfo.WorkspaceFile == null || _recordedFileInfo.WorkspaceFile.UseSiteMemory;
        }

        public string FileName { get; private set; }

        public bool UseSiteMemory
        {
            get { return _useSiteMemory; }
            set
            {
                if (_useSiteMemory == value)
                {
                    return;
                }
                _useSiteMemory = value;
                NotifyPropertyChanged("UseSiteMemory");
            }
        }

        /// <summary>
        /// Whether the file has a workspace, that is, settings other than those it was recorded
        /// with.
        /// </summary>
        public bool HasWorkspaceFile
        {
            get { return File.Exists(GlobalUtilities.GetWorkspaceFilePath(FileName)); }
        }

        /// <summary>
        /// Writes the file's current settings and the site memory choice to its workspace, so that
        /// the file is read with them from now on.
        /// </summary>
        public void RecalculateWithNewSettings()
        {
            new WorkspaceFile(_recordedFileInfo.DeviceConfiguration, UseSiteMemory).SaveToFile(GlobalUtilities.GetWorkspaceFilePath(FileName));
        }

        /// <summary>
        /// Removes the file's workspace, so that the file is read with the settings it was recorded
        /// with. Throws IOException when the workspace file cannot be deleted.
        /// </summary>
        public void RevertToOriginal()
        {
            if (!GlobalUtilities.TryDeleteFile(GlobalUtilities.GetWorkspaceFilePath(FileName)))
            {
                throw new IOException(Lang.WarningMessage_ErrorRecalculatingFile);
            }
        }
    }
}
