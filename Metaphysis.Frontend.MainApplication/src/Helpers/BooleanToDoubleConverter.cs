/*
 * WPF converter mapping true to 1.0 and false or non-boolean input to 0.0, and mapping back from
 * any double above zero to true.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Metaphysis.Frontend.MainApplication.Helpers {
  public class BooleanToDoubleConverter : IValueConverter {
    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value is bool?) {
        return ((bool?)value).Value ? 1.0 : 0.0;
      }

      return 0.0;
    }

    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value is Double) {
        // E.g. 0.3 gives true, while 0 or a negative value gives false.
        return ((double)value) > 0;
      }

      return false;
    }
  }
}
