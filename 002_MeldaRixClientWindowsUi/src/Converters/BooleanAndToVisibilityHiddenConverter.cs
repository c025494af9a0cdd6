/*
 * Shows an element only when every bound value converts to true. Otherwise, or while any binding
 * source is still unset, it returns Hidden, which keeps the element's layout space.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class BooleanAndToVisibilityHiddenConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Any(i => i == DependencyProperty.UnsetValue))
            {
                return Visibility.Hidden;
            }

            // An empty value array gives Visible.
            return values.Aggregate(true, (current, value) => current && System.Convert.ToBoolean(value)) ? Visibility.Visible : Visibility.Hidden;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
