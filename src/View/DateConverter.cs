/*
 * A one-way WPF binding converter that rewrites a date string as day.month.year. ProvideValue
 * creates one instance on the first XAML use and hands that same instance to every later use.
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
	public class DateConverter : MarkupExtension, IValueConverter
	{
		static DateConverter _converter;

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new DateConverter();
			}
			return _converter;
		}

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A target type other than string, or a value that is not a string, gives null.
			if (targetType != typeof(string)) return null;

			if (!(value is string)) return null;

            DateTime date;
            // Parsing uses the invariant culture and ignores the culture argument. Text read as
            // day 4 of month 3 comes out as 04.03 followed by the four-digit year. Text that does
            // not parse gives null.
            if (!DateTime.TryParse(value.ToString(),
											 System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return null;
            return date.ToString("dd.MM.yyyy");
        }

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion IValueConverter Members
	}
}
