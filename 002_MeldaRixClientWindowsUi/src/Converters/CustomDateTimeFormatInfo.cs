/*
 * Gives a copy of the current culture's date/time format with lower-case AM/PM designators. Each
 * copy is cached under the original format object, so later reads for the same culture reuse it.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public static class CustomDateTimeFormatInfo
    {
        private static readonly ConcurrentDictionary<DateTimeFormatInfo, DateTimeFormatInfo> Cache =
            new ConcurrentDictionary<DateTimeFormatInfo, DateTimeFormatInfo>();

        public static DateTimeFormatInfo LowerCaseInfo
        {
            get
            {
                var key = CultureInfo.CurrentCulture.DateTimeFormat;
                DateTimeFormatInfo result;
                if (!Cache.TryGetValue(key, out result))
                {
                    // Clone returns a writable copy; the current culture's format can be
                    // read-only, and editing it in place would change formatting for the whole
                    // app.
                    result = (DateTimeFormatInfo) key.Clone();
                    result.AMDesignator = result.AMDesignator.ToLower();
                    result.PMDesignator = result.PMDesignator.ToLower();
                    Cache[key] = result;
                }
                return result;
            }
        }
    }
}
