/*
 * Multiplies a numeric binding value by the converter parameter and returns the product as a star
 * GridLength. The parameter must be a boxed double, so text such as "2" yields null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
	public class MultiplicationGridLengthConverter : IValueConverter
	{
		object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is double && parameter is double)
			{
				var dvalue = (double)value;
				var mult = (double)parameter;
				return new GridLength(dvalue * mult, GridUnitType.Star);
			}
			return null;
		}

		object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
