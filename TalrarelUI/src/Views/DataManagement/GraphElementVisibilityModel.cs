using Talrarel.Framework.UI;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// Whether one element of a chart's field (a beam, a velocity component) is drawn.
    /// </summary>
    public sealed class GraphElementVisibilityModel : ModelBase
    {
        private bool _isVisible = true;

        public GraphElementVisibilityModel(string elementName)
        {
            ElementName = elementName;
        }

        public string ElementName { get; private set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value)
                {
                    return;
                }
                _isVisible = value;
                NotifyPropertyChanged("IsVisible");
            }
        }
    }
}
