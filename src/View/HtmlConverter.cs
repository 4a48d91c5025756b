/*
 * A one-way binding converter that returns a string value unchanged when the target type is
 * string, and null in every other case. ProvideValue gives every XAML use one shared instance,
 * created on first request.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Diagnostics; //for Debug
using Microsoft.Win32; //for RegistryKey class

namespace quateRo.View
{
	[ValueConversion(typeof(string), typeof(string))]
	public class HtmlConverter : MarkupExtension, IValueConverter
	{
		static HtmlConverter _converter;

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new HtmlConverter();
			}
			return _converter;
		}

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (targetType != typeof(string)) return null;

			string name = value as string;
			if (name == null) return null;
            return name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // Only source-to-target binding is supported, and any attempt to write back throws.
            throw new NotSupportedException();
		}

		#endregion IValueConverter Members
	}
}
