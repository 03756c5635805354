/***************************************************************************
* File description:                                                        *
* -----------------                                                        *
*    UI value-converters for the application (data-binding).               *
*                                                                          *
***************************************************************************/
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    /// <summary>
    /// Binary switch - equal to parameter (zero by default) - (0.5) else (1.0)
    /// </summary>
    public class BinarySwitchConverter : IValueConverter
    {
        /// <summary>
        /// Returns 0.5 when a Double value equals the Double parameter and 1.0 otherwise, for
        /// example as an opacity for zero weights.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With no parameter the comparison is against 0.0, so a value of 0.0 gives 0.5 and 0.3
            // gives 1.0.
            if (parameter == null)
                parameter = 0.0;

            // Both must be boxed Doubles. A string parameter, as written by a plain XAML
            // ConverterParameter, or a non-Double value yields null.
            if (value is Double && parameter is Double)
            {
                Double single = (Double)parameter;
                Double val = (Double)value;
                return val == single ? 0.5 : 1.0;
            }
            return null;
        }

        /// <summary>
        /// One-way only: any binding that writes back through this converter gets an exception.
        /// </summary>
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
