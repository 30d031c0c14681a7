/*
 * Holds the state the data download view binds to: the connected device's new files wrapped as
 * FileModel items, the selection state, and the progress and cancel flags that DataDownloadView
 * writes while downloading. The file list is built once in the constructor from
 * AppContext.Connection.DeviceInfo.NewFiles, so files that appear later are not picked up without
 * a new view model. Each property setter returns early when the value is unchanged, so change
 * notifications fire only on real changes.
 */
namespace Talrarel.UI.Views.DataDownload
{
    using System;
    using System.Linq;
    using Framework.UI;
    using Framework.Ioc;
    using Framework.UI.Collections;
    using Globals;
    using System.Windows;
    using Framework;

    public class DataDownloadViewModel : ControlModelBase
    {
        /// <summary>
        /// True while any file is selected; only the ItemChanged handler in the constructor writes
        /// it.
        /// </summary>
        private bool _hasSelection;
        private bool _isBusy;
        private double _operationProgressPercentage;
        private int _downloadingNumberOfFiles;
        private int _downloadingCurrentFile;
        private bool _isCanceling;

        public DataDownloadViewModel(IResolver resolver) : base(resolver)
        {
            AppContext = base.Resolver.Resolve<AppContextModel>();

            // Files are ordered by creation time, oldest first.
            this.Files = new NotifyItemsChangedObservableCollection<FileModel>(AppContext.Connection.DeviceInfo.NewFiles.Select(f => new FileModel(f)).OrderBy(f => f.DeviceFileInfo.CreationTime).ToList());

            this.Files.ItemChanged += (sender, e) =>
            {
                // The flag is recomputed over the whole list rather than toggled, so it stays
                // correct when several items are selected or deselected.
                if (e.PropertyName.StringIsNullEmptyOrValue("IsSelected"))
                {
                    this.HasSelection = this.Files.Any(f => f.IsSelected);
                }
            };
        }

        public AppContextModel AppContext { get; private set; }

        public NotifyItemsChangedObservableCollection<FileModel> Files { get; private set; }

        public bool HasSelection
        {
            get
            {
                return _hasSelection;
            }
            private set
            {
                if (_hasSelection == value)
                {
                    return;
                }

                _hasSelection = value;

                this.NotifyPropertyChanged();
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;

                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Download sets this to 0 at the start and 100 at the end, and ReportProgressAndCheckAbort
        /// fills in the values between.
        /// </summary>
        public double OperationProgressPercentage
        {
            get
            {
                return _operationProgressPercentage;
            }
            set
            {
                if (_operationProgressPercentage == value)
                {
                    return;
                }

                _operationProgressPercentage = value;

                this.NotifyPropertyChanged();
            }
        }

        public int DownloadingNumberOfFiles
        {
            get
            {
                return _downloadingNumberOfFiles;
            }
            set
            {
                if (_downloadingNumberOfFiles == value)
                {
                    return;
                }

                _downloadingNumberOfFiles = value;

                this.NotifyPropertyChanged();
            }
        }

        public int DownloadingCurrentFile
        {
            get
            {
                return _downloadingCurrentFile;
            }
            set
            {
                if (_downloadingCurrentFile == value)
                {
                    return;
                }

                _downloadingCurrentFile = value;

                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set by the view's Cancel handler and read by both the download loop and the status
        /// callback; Download and FormatClicked reset it to false before starting.
        /// </summary>
        public bool IsCanceling
        {
            get
            {
                return _isCanceling;
            }
            set
            {
                if (_isCanceling == value)
                {
                    return;
                }

                _isCanceling = value;

                this.NotifyPropertyChanged();
            }
        }
    }
}
