using Talrarel.Framework.UI;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// A field of the data grid and its choice: a selected field has its columns shown and
    /// exported, and its values read from the selected files.
    /// </summary>
    public sealed class DataGridFieldModel : ModelBase
    {
        private readonly DataManagementViewModel _dataManagementViewModel;
        private bool _isSelected;

        public DataGridFieldModel(DataManagementViewModel dataManagementViewModel, DisplayField displayField, bool isSelected)
        {
            _dataManagementViewModel = dataManagementViewModel;
            DisplayField = displayField;
            _isSelected = isSelected;
        }

        public DisplayField DisplayField { get; private set; }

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
                // A field now shown may have to be read from the files.
                _dataManagementViewModel.UpdateFieldCachingRequirements();
            }
        }
    }
}
