/*
 * Combines several bound values with logical AND and returns TrueValue or FalseValue, which
 * default to true and false but can be set to any object in markup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class AndConverter : IMultiValueConverter
    {
        public object TrueValue { get; set; }

        public object FalseValue { get; set; }

        public AndConverter()
        {
            this.TrueValue = true;
            this.FalseValue = false;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A still-unset binding source yields FalseValue before any conversion is tried. An
            // empty array yields TrueValue.
            if (values.Any(i => i == DependencyProperty.UnsetValue))
            {
                return this.FalseValue;
            }

            // The && short-circuits, so values after the first false one are never converted.
            bool result = values.Aggregate(true, (current, value) => current && System.Convert.ToBoolean(value));
            
            if (!result)
            {
                return this.FalseValue;
            }

            return this.TrueValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
