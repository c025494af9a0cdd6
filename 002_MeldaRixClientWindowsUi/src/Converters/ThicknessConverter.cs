/*
 * Builds a WPF Thickness from multi-binding values. Four values are used as left, top, right and
 * bottom, and one value becomes a uniform thickness. A null array or any other count gives zero
 * thickness.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ThicknessConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                if (values.Length == 4)
                {
                    // Order follows the Thickness constructor; for example, 1,2,3,4 gives left 1,
                    // top 2, right 3, bottom 4. Invariant culture expects "." decimals in string
                    // inputs.
                    var left = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
                    var top = System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                    var right = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
                    var bottom = System.Convert.ToDouble(values[3], CultureInfo.InvariantCulture);
                    return new Thickness(left, top, right, bottom);
                }

                if (values.Length == 1)
                {
                    // A single value applies the same width to all four sides.
                    var thickness = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
                    return new Thickness(thickness);
                }
            }

            // Two or three values, no values, or a null array all land here.
            return new Thickness(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
