using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace quateRo.View
{
    /// <summary>
    /// Binds a radio button to one value of an enum property: checked when the property holds the
    /// value named in ConverterParameter; checking it writes that value back.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumMatchConverter : MarkupExtension, IValueConverter
    {
        static EnumMatchConverter _converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
            {
                _converter = new EnumMatchConverter();
            }
            return _converter;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unchecked button leaves the property to the button that is now checked.
            if (value is bool isChecked && isChecked)
            {
                return Enum.Parse(targetType, (string)parameter);
            }
            return Binding.DoNothing;
        }
    }
}
