/*
 * Turns a numeric binding value into a star GridLength by applying one arithmetic step taken from
 * the converter parameter. For example, a value of 200 with the parameter "* 0.5" gives a weight
 * of 100*; anything else yields null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
	public class ArithmeticGridLengthConverter : IValueConverter
	{
		/// <summary>
		/// The pattern is not anchored, so the first operator followed by a number anywhere in the
		/// parameter is used, and the number may carry a leading minus.
		/// </summary>
		const string ArithmeticParseExpression = @"([+\-*/]{1,1})\s{0,}(\-?[\d\.]+)";
		Regex arithmeticRegex = new Regex(ArithmeticParseExpression);

		object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is double && parameter != null)
			{
				var s = parameter.ToString();
				if (s.Length > 0)
				{
					var m = arithmeticRegex.Match(s);

					if (m != null && m.Groups.Count == 3)
					{
						var op = m.Groups[1].Value.Trim();
						var strVal = m.Groups[2].Value;
						// The number is parsed through the locale helper, and a NaN result returns
						// null.
						var arg = Metaphysis.Core.Helpers.LocaleStringToDouble(strVal);

						if (!double.IsNaN(arg))
						{
							var dvalue = (double)value;
							double result = 0;
							switch (op)
							{
								case "+":
									result = dvalue + arg;
									break;
								case "-":
									result = dvalue - arg;
									break;
								case "*":
									result = dvalue * arg;
									break;
								case "/":
									result = dvalue / arg;
									break;
							}
							return new GridLength(result, GridUnitType.Star);
						}
					}
				}
			}
			return null;
		}

		object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
