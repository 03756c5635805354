/*
 * Converts a nullable bool to Visibility for WPF bindings: true gives Visible, while false, null
 * and any other value give Hidden. ConvertBack maps Visible to true and everything else to false.
 */
namespace Metaphysis.Frontend.MainApplication.Helpers {
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Controls;

    public class BooleanToVisibilityConverter : IValueConverter {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is Nullable<bool>)
                return ((Nullable<bool>)value).Value ? Visibility.Visible : Visibility.Hidden;
            // Hidden, not Collapsed, so the hidden element keeps its layout space.
            return Visibility.Hidden;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {

            if (value is Visibility)
                return ((Visibility)value) == Visibility.Visible ? (Nullable<bool>)true : (Nullable<bool>)false;
            return (Nullable<bool>)false;
        }
    }
}
