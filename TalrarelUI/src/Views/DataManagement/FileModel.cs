using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using FileInfo = Talrarel.BusinessLogic.FileStorage.FileInfo;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A recorded file in the data management tree. Selecting it adds it to the view model's
    /// selected files and reads it in the background with the fields needed for display;
    /// DeviceFileData changes when the reading is done (or, on deselection, is cleared).
    /// </summary>
    public sealed class FileModel : ModelBase
    {
        private readonly DataManagementViewModel _dataManagementViewModel;
        private bool _isSelected;
        private bool _hasError;
        private DisplayFileData _displayFileData;
        private CancellationTokenSource _loadCancellationTokenSource;

        public FileModel(DataManagementViewModel dataManagementViewModel, FileInfo fileInfo)
        {
            _dataManagementViewModel = dataManagementViewModel;
            FileInfo = fileInfo;
            Name = Path.GetFileNameWithoutExtension(fileInfo.RelativePath);
        }

        public FileInfo FileInfo { get; private set; }

        /// <summary>
        /// The file name without its extension.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The full path of the file: files in the database are kept relative to the downloaded
        /// files folder, selected files by their full path.
        /// </summary>
        public string FilePath
        {
            get { return Path.Combine(AppSettings.DownloadedFilesFolder, FileInfo.RelativePath); }
        }

        /// <summary>
        /// The data read from the file; null while the file is not selected or is being read, or
        /// when it could not be read.
        /// </summary>
        public DeviceFileData DeviceFileData
        {
            get { return _displayFileData == null ? null : _displayFileData.DeviceFileData; }
        }

        internal DisplayFileData DisplayFileData
        {
            get { return _displayFileData; }
        }

        /// <summary>
        /// Set when the last reading of the file failed.
        /// </summary>
        public bool HasError
        {
            get { return _hasError; }
            private set
            {
                if (_hasError == value)
                {
                    return;
                }
                _hasError = value;
                NotifyPropertyChanged("HasError");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");

                if (_isSelected)
                {
                    _dataManagementViewModel.FileSelectionChanged(this);
                    StartLoading();
                }
                else
                {
                    // The data are cleared while the file is still in the selected files, so the
                    // view model sees the change and drops its samples.
                    StopLoading();
                    SetDisplayFileData(null);
                    _dataManagementViewModel.FileSelectionChanged(this);
                }
            }
        }

        /// <summary>
        /// Reads the file again with the fields the view model now needs, keeping it selected.
        /// </summary>
        public void UnselectReselectWithCurrentDataSettings()
        {
            IsSelected = false;
            IsSelected = true;
        }

        private void StartLoading()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            _loadCancellationTokenSource = cancellationTokenSource;
            // A copy, so a later change of the needed fields does not reach this reading.
            var fieldsNeededForDisplay = (bool[])_dataManagementViewModel.GetCurrentNonSystemFieldsNeededForDisplay().Clone();
            var filePath = FilePath;

            Task.Factory.StartNew(() =>
            {
                DisplayFileData displayFileData = null;
                Exception error = null;
                try
                {
                    displayFileData = DisplayFileData.Load(filePath, Name, fieldsNeededForDisplay, cancellationTokenSource);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // The result is taken on the dispatcher, and only if this reading was not
                // superseded by a deselection or a newer reading.
                GlobalConstants.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_loadCancellationTokenSource != cancellationTokenSource)
                    {
                        return;
                    }
                    _loadCancellationTokenSource = null;
                    HasError = error != null;
                    SetDisplayFileData(displayFileData);
                }));
            });
        }

        private void StopLoading()
        {
            if (_loadCancellationTokenSource != null)
            {
                _loadCancellationTokenSource.Cancel();
                _loadCancellationTokenSource = null;
            }
        }

        internal void SetDisplayFileData(DisplayFileData displayFileData)
        {
            if (_displayFileData == displayFileData)
            {
                return;
            }
            _displayFileData = displayFileData;
            NotifyPropertyChanged("DeviceFileData");
        }
    }
}
