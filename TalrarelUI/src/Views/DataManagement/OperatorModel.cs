using Talrarel.Framework.UI;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// An operator named in the recorded files, ticked to show only that operator's files.
    /// </summary>
    public sealed class OperatorModel : ModelBase
    {
        private bool _isSelected;

        public OperatorModel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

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
            }
        }
    }
}
