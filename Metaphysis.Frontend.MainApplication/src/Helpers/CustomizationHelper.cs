/*
 * Converts between the text form of a coefficient group and CoefficientGroup objects, both for WPF
 * bindings and for TypeDescriptor-based lookups. Parsing goes through the CoefficientGroup
 * constructor, which reports failure through an out flag that is turned into an ArgumentException.
 * Formatting returns the group's DataString. A null input gives an empty group or an empty string
 * instead of an error. The description provider and descriptor route converter lookups to
 * CoefficientTypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Windows.Data;
using System.Xml.Schema;
using System.Xml.Serialization;
using Metaphysis.Core.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
	/// <summary>
	/// For bindings, Convert parses a string into a group and ConvertBack returns the group's text.
	/// </summary>
	[ValueConversion(typeof(TransformMatrix), typeof(string))]
	public class CoefficientConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			ArgumentException e = new ArgumentException("The input must be a valid string", "value");
			if (value == null) return new CoefficientGroup();
			// Only an exact string type is accepted, and anything else throws the exception built
			// above.
			if (value.GetType() != typeof(string)) throw e;

			bool error = false;
			// The constructor reports a parse failure through error rather than throwing, so the
			// failure is raised here instead.
			CoefficientGroup result = new CoefficientGroup(value as string, out error);

			if (error) throw e;
			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			ArgumentException e = new ArgumentException("The input must be a valid coefficient group", "value");
			if (value == null) return "";
			if (value.GetType() != typeof(CoefficientGroup)) throw e;

			bool error = false;
			CoefficientGroup group = (value as CoefficientGroup);

			if (error) throw e;
			return group.DataString;
		}
	}

	/// <summary>
	/// Handles the same conversions as a TypeConverter and is handed out by CoefficientDescriptor.
	/// </summary>
	public class CoefficientTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string)) return true;
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(CoefficientGroup)) return true;
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value == null) return new CoefficientGroup();
			if (value is string)
				return this.ConvertFromString(value as string);

			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// A null value becomes an empty string when a string is requested, and an empty group
			// otherwise.
			if (value == null) return destinationType == typeof(string) ? (object)"" : new CoefficientGroup();
			if (value is CoefficientGroup)
				return this.ConvertToString(value as CoefficientGroup);

			return base.ConvertTo(context, culture, value, destinationType);
		}

		public object ConvertFromString(string text)
		{
			ArgumentException e = new ArgumentException("The input must be a valid string", "value");
			// Null or empty text gives an empty group rather than a parse error.
			if (String.IsNullOrEmpty(text)) return new CoefficientGroup();

			bool error = false;
			CoefficientGroup group = new CoefficientGroup(text, out error);

			if (error) throw e;
			return group;
		}

		public string ConvertToString(object value)
		{
			ArgumentException e = new ArgumentException("The input must be a valid coefficient group", "value");
			if (value == null) return "";
			if (value.GetType() != typeof(CoefficientGroup)) throw e;

			bool error = false;
			CoefficientGroup group = (value as CoefficientGroup);

			if (error) throw e;
			return group.DataString;
		}
	}

	/// <summary>
	/// Returns a CoefficientDescriptor whatever type and instance are passed, since both arguments
	/// are ignored.
	/// </summary>
	public class CoefficientDescriptionProvider : TypeDescriptionProvider
	{
		public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
		{
			return new CoefficientDescriptor();
		}
	}

	public class CoefficientDescriptor : CustomTypeDescriptor
	{
		/// <summary>
		/// Each converter lookup through this descriptor gets a new CoefficientTypeConverter.
		/// </summary>
		public override TypeConverter GetConverter()
		{
			return new CoefficientTypeConverter();
		}
	}
}
