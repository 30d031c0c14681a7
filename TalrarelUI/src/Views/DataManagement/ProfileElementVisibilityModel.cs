/*
 * One toggle row per profile element, showing its name and chart colour. Changing IsVisible raises
 * its own change notification and then tells the owning DataManagementViewModel, which holds the
 * list of these models that ProfileGraph reads.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using System.Windows.Media;

    using Talrarel.Framework.UI;

    public class ProfileElementVisibilityModel : ModelBase
    {
        private bool _isVisible = true;
        private readonly DataManagementViewModel _dataManagementViewModel;

        public ProfileElementVisibilityModel(DataManagementViewModel dataManagementViewModel, int elementIndex)
        {
            _dataManagementViewModel = dataManagementViewModel;

            // elementIndex must be a valid index into the current ProfileField's ElementNames.
            ElementName = _dataManagementViewModel.ProfileField.ElementNames[elementIndex];

            // The palette index wraps with a modulo, so elements past the palette length reuse its
            // colours. With a palette of 6, element 7 gets colour 1. This matches the pens that
            // ProfileGraph picks by the same modulo.
            Background = new SolidColorBrush(PresentationConstants.ChartElementColors[elementIndex % PresentationConstants.ChartElementColors.Count]);
            Foreground = new SolidColorBrush(UiUtilities.GetForegroundColor(Background.Color));
        }

        public string ElementName { get; private set; }

        public SolidColorBrush Foreground { get; private set; }

        public SolidColorBrush Background { get; private set; }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                // Setting the same value returns early, so neither this binding nor the parent
                // view model hears about a change that did not happen.
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                NotifyPropertyChanged("IsVisible");

                // The parent is notified only after the field is updated, so anything it triggers
                // reads the new value.
                _dataManagementViewModel.NotifyProfileElementsVisibilityItemChanged();
            }
        }
    }
}
