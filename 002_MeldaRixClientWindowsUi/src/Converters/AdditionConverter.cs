/*
 * Adds numbers for bindings, parsing every operand with the invariant culture so a string such as
 * "5.5" reads the same in any locale. The single-value form adds the bound value to the converter
 * parameter, so 10 and "5.5" give 15.5. The multi-value form sums all bound values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class AdditionConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) + System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A value that fails conversion is skipped rather than failing the whole sum, so {3,
        /// "abc", "2.5"} gives 5.5. A null or empty array gives 0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double result = 0;
            if (values != null && values.Any())
            {
                values.ToList().ForEach(val =>
                {
                    try
                    {
                        result = result + System.Convert.ToDouble(val, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // Intentionally Left Blank
                    }
                });
            }

            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
