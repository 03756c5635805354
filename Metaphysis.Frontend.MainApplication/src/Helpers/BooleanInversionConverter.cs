/*
 * WPF one-way converter that negates a boolean binding value; anything that is not a boolean, null
 * included, converts to true.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Metaphysis.Frontend.MainApplication.Helpers {
  public class BooleanInversionConverter : IValueConverter {
    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value is bool?) {
        return !((bool?)value).Value;
      }

      return true;
    }

    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      // Only one-way bindings can use this converter.
      throw new NotSupportedException();
    }
  }
}
