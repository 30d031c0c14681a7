using System;
using System.Collections.ObjectModel;
using System.Linq;
using Talrarel.Framework.UI;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// One side (left or right axis) of a data chart: the field it plots and which of the field's
    /// elements are drawn.
    /// </summary>
    public sealed class GraphConfigurationControlModel : ModelBase
    {
        private DisplayField _displayField;
        private ReadOnlyCollection<GraphElementVisibilityModel> _elementsVisibility;

        public GraphConfigurationControlModel(DataChartModel dataChartModel, DisplayField displayField)
        {
            DataChartModel = dataChartModel;
            _displayField = displayField;
            ResetElementsVisibility();
        }

        public DataChartModel DataChartModel { get; private set; }

        /// <summary>
        /// The field plotted; DisplayFields.NoneField for an empty side. A new field starts with
        /// all its elements drawn and may have to be read from the files.
        /// </summary>
        public DisplayField DisplayField
        {
            get { return _displayField; }
            set
            {
                if (value == null)
                {
                    value = DisplayFields.NoneField;
                }
                if (_displayField == value)
                {
                    return;
                }
                _displayField = value;
                ResetElementsVisibility();
                NotifyPropertyChanged("DisplayField");
                DataChartModel.DataManagementViewModel.UpdateFieldCachingRequirements();
            }
        }

        /// <summary>
        /// One entry per element of the field, in element order.
        /// </summary>
        public ReadOnlyCollection<GraphElementVisibilityModel> ElementsVisibility
        {
            get { return _elementsVisibility; }
            private set
            {
                _elementsVisibility = value;
                NotifyPropertyChanged("ElementsVisibility");
            }
        }

        /// <summary>
        /// Raised when an element is shown or hidden.
        /// </summary>
        public event EventHandler ElementsVisibilityItemChanged;

        private void ResetElementsVisibility()
        {
            var elementsVisibility = _displayField.ElementNames.Select(n => new GraphElementVisibilityModel(n)).ToArray();
            foreach (var elementVisibility in elementsVisibility)
            {
                elementVisibility.PropertyChanged += (sender, e) =>
                {
                    var handler = ElementsVisibilityItemChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                };
            }
            ElementsVisibility = new ReadOnlyCollection<GraphElementVisibilityModel>(elementsVisibility);
        }
    }
}
