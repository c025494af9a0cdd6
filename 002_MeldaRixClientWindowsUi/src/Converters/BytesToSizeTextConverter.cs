/*
 * Formats a byte count as size text for display and wraps it in parentheses when the converter
 * parameter is the boolean true; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models.Helpers;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class BytesToSizeTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object useParantheses, CultureInfo culture)
        {
            // Convert.ToInt64 accepts boxed numbers and numeric strings, and turns null into 0.
            var s = FileSizeHelper.GetFileSizeStringFromBytesWithoutTrailingZeros(System.Convert.ToInt64(value));
            // A parameter written as the text True in XAML arrives as a string, not a bool, so it
            // adds no parentheses.
            if (useParantheses != null && useParantheses is bool && (bool)useParantheses)
            {
                return "(" + s + ")";
            }
            return s;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
