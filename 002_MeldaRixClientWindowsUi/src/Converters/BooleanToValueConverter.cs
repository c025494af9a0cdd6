using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    /// <summary>
    /// Converts a boolean to one of two values set in XAML; anything that is not true converts to
    /// FalseValue. Converting back gives true only for a value equal to TrueValue.
    /// </summary>
    public class BooleanToValueConverter<T> : IValueConverter
    {
        public T TrueValue { get; set; }

        public T FalseValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool boolValue && boolValue ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T typedValue && EqualityComparer<T>.Default.Equals(typedValue, TrueValue);
        }
    }
}
