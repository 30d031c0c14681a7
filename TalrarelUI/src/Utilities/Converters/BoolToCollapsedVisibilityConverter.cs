/*
 * A stateless WPF value converter shared through Instance. Only a boxed true gives Visible; false,
 * null or any non-bool gives Collapsed, so the element takes no layout space.
 */
namespace Talrarel.UI.Utilities.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// True shows the element, false collapses it.
    /// </summary>
    public sealed class BoolToCollapsedVisibilityConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new BoolToCollapsedVisibilityConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible maps back to true; Hidden and Collapsed both give false.
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
