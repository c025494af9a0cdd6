/*
 * Computes a right padding equal to the first value, the available width, minus the sum of the
 * remaining double values and a fixed 23, clamped at zero.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class GridViewPaddingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double value = (double)values[0];
            // OfType skips values that are not doubles, such as unset bindings.
            var valuesSum = values.Skip(1).OfType<double>().Sum(i => i);
            if (parameter is double)
            {
                // Example: width 500, columns 200 and 100, and a parameter of 50 give 500 - 250 -
                // 23 = 227.
                valuesSum -= (double)parameter;
            }
            return new Thickness(0, 0, Math.Max(0, value - valuesSum - 23), 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
