using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Management.Wpf
{
    /// <summary>
    /// Shows an element for true and collapses it for false or no value.
    /// </summary>
    public class NullableBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value as bool? == true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
