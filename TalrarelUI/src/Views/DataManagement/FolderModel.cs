/*
 * Builds one FileModel per file info, sorted by name, and tracks how many of them are selected.
 * Nothing stores the count: each file's IsSelected change raises SelectedFilesCount, and the
 * getter counts the files again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Talrarel.Framework.UI;
using FileInfo = Talrarel.BusinessLogic.FileStorage.FileInfo;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A folder of the data management tree: the files of one site name, settings file name or
    /// serial number, by file name.
    /// </summary>
    public sealed class FolderModel : ModelBase
    {
        public FolderModel(DataManagementViewModel dataManagementViewModel, string name, IEnumerable<FileInfo> files)
        {
            Name = name;
            Files = new ReadOnlyCollection<FileModel>(
                files.Select(f => new FileModel(dataManagementViewModel, f)).OrderBy(f => f.Name).ToArray());

            foreach (var file in Files)
            {
                // Only IsSelected changes matter here; the same file also raises DeviceFileData
                // and HasError, which are ignored.
                file.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "IsSelected")
                    {
                        NotifyPropertyChanged("SelectedFilesCount");
                    }
                };
            }
        }

        public string Name { get; private set; }

        public IList<FileModel> Files { get; private set; }

        public int SelectedFilesCount
        {
            // Counted again on each read, so no counter can drift; for example, two selected files
            // out of five gives 2.
            get { return Files.Count(f => f.IsSelected); }
        }
    }
}
