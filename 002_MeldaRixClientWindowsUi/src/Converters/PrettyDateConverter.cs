/*
 * Turns a DateTime into a short relative label for display, falling back to the preferred absolute
 * date format for anything too far away. Convert only accepts DateTime values and hands them to
 * GetPrettyDate. GetPrettyDate measures the signed gap to the current local time and sends past
 * gaps to PastDate and future gaps to FutureDate. Each helper returns either a localized phrase or
 * null, and a null makes the caller print the plain date. ConvertBack throws, so only one-way
 * bindings work.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class PrettyDateConverter : IValueConverter
    {
        /// <summary>
        /// Thresholds are in seconds so they can be compared directly with the truncated
        /// TotalSeconds.
        /// </summary>
        private const int OneMinute = 60;
        private const int OneHour = 60 * 60;
        private const int OneDay = 60 * 60 * 24;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime))
            {
                // Non-DateTime input, including null, shows as an empty string rather than
                // failing.
                return "";
            }

            return GetPrettyDate((DateTime)value);
        }

        public static string GetPrettyDate(DateTime d)
        {
            // Positive means d is in the past. A value exactly equal to now has TotalDays of 0,
            // fails the "> 0" test below, and reads as "in one minute".
            TimeSpan s = DateTime.Now.Subtract(d);
            // Gaps of a month or more, about 31 days either way, skip relative wording entirely.
            if (s.TotalDays <= -31 || s.TotalDays >= 31)
            {
                return d.ToString(DateTimeConverter.PreferredDateFormat);
            }

            var result = s.TotalDays > 0 ? PastDate(s) : FutureDate(s);
            // From 7 to 30 days away neither helper has a phrase, so the absolute date is used.
            result = result ?? d.ToString(DateTimeConverter.PreferredDateFormat);

            return result;
        }

        private static string PastDate(TimeSpan s)
        {
            // Both casts truncate, so 1 day 23 hours gives dayDiff 1 ("a day ago").
            int dayDiff = (int)s.TotalDays;
            int secDiff = (int)s.TotalSeconds;

            if (dayDiff == 0)
            {
                if (secDiff < OneMinute)
                {
                    return AppResources.Date_JustNow;
                }
                if (secDiff < 2 * OneMinute)
                {
                    return AppResources.Date_MinuteAgo;
                }
                if (secDiff < OneHour)
                {
                    // Example: 150 seconds floors to 2, filling the minutes-ago template with 2.
                    return string.Format(AppResources.Date_MinutesAgo, Math.Floor((double)secDiff / OneMinute));
                }
                if (secDiff < 2 * OneHour)
                {
                    return AppResources.Date_HourAgo;
                }
                if (secDiff < OneDay)
                {
                    // Example: 10,800 seconds floors to 3 hours.
                    return string.Format(AppResources.Date_HoursAgo, Math.Floor((double)secDiff / OneHour));
                }
            }
            if (dayDiff == 1)
            {
                return AppResources.Date_DayAgo;
            }
            if (dayDiff < 7)
            {
                return string.Format(AppResources.Date_DaysAgo, dayDiff);
            }

            return null;
        }

        private static string FutureDate(TimeSpan s)
        {
            // s is negative here. The casts truncate toward zero and Abs makes them positive, so
            // -90 seconds gives secDiff 90.
            int dayDiff = Math.Abs((int)s.TotalDays);
            int secDiff = Math.Abs((int)s.TotalSeconds);

            if (dayDiff == 0)
            {
                // The future side has no "just now" case, so anything under two minutes ahead
                // reads as "in one minute".
                if (secDiff < 2 * OneMinute)
                {
                    return AppResources.Date_InOneMinute;
                }
                if (secDiff < OneHour)
                {
                    return string.Format(AppResources.Date_InMinutes, Math.Floor((double)secDiff / OneMinute));
                }
                if (secDiff < 2 * OneHour)
                {
                    return AppResources.Date_InOneHour;
                }
                if (secDiff < OneDay)
                {
                    return string.Format(AppResources.Date_InHours, Math.Floor((double)secDiff / OneHour));
                }
            }
            if (dayDiff == 1)
            {
                return AppResources.Date_Tomorrow;
            }
            if (dayDiff < 7)
            {
                return string.Format(AppResources.Date_InDays, dayDiff);
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
