/*
 * Wraps a device file entry for a selectable list, adding a selection flag and free-text notes
 * that raise change notifications.
 */
namespace Talrarel.UI.Views.DataDownload
{
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;

    public class FileModel : ModelBase
    {
        private bool _isSelected;
        private string _notes;

        public FileModel(DeviceFileInfo deviceFileInfo)
        {
            this.DeviceFileInfo = deviceFileInfo;
            // A file with bytes already downloaded starts with the partially downloaded note;
            // otherwise the notes start as null.
            if (this.DeviceFileInfo.BytesAlreadyDownloaded > 0)
            {
                _notes = Lang.DataDownload_partiallydownloaded;
            }
        }

        public DeviceFileInfo DeviceFileInfo { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Equal values return early, so PropertyChanged fires only on a real change; Notes
                // does the same, comparing strings by value.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public string Notes
        {
            get { return _notes; }
            set
            {
                if (_notes == value)
                {
                    return;
                }

                _notes = value;
                NotifyPropertyChanged("Notes");
            }
        }
    }
}
