/*
 * Formats a DateTime according to the converter parameter. "datetime" gives date and time, "date"
 * gives only the date, and "time" gives only the time. Any other parameter shows the time for
 * today's values and the date for other days. Times use the lower-case AM/PM format info.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class DateTimeConverter : IValueConverter
    {
        /// <summary>
        /// Both patterns are read once when the type initializes, so a later change of the current
        /// culture does not update them.
        /// </summary>
        public static readonly string PreferredDateFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        public static readonly string PreferredTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var returnType = (string)parameter;
            if (value == null)
            {
                return null;
            }

            var dateVal = (DateTime)value;
            if (returnType == "datetime")
            {
                return dateVal.ToString($"{PreferredDateFormat} {PreferredTimeFormat}", CustomDateTimeFormatInfo.LowerCaseInfo);
            }

            if (returnType == "date")
            {
                return dateVal.ToString(PreferredDateFormat);
            }

            // Example: with no parameter, a value from today at 14:05 prints as a time and one
            // from yesterday as a date; today is taken from the local clock.
            if (DateTime.Now.Date == dateVal.Date || returnType == "time")
            {
                return dateVal.ToString(PreferredTimeFormat, CustomDateTimeFormatInfo.LowerCaseInfo);
            }

            return dateVal.ToString(PreferredDateFormat);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
