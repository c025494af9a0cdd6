/*
 * Formats a DateTime with the UI's DateTimeConverter, passing component as the converter parameter
 * along with the current thread's culture.
 */
using MeldaRix.Client.Windows.Ui.Converters;
using System;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class DateTimeExtensions
    {
        public static object GetConvertedDateTime(this DateTime source, string component)
        {
            var converter = new DateTimeConverter();
            return converter.Convert(source, typeof(string), component, System.Threading.Thread.CurrentThread.CurrentCulture);
        }
    }
}
