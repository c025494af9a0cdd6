/*
 * Produces the label for a share expiration by comparing its day count against the predefined
 * ShareExpiration presets. Presets are checked from the longest period down to one day, and the
 * first match wins. Any other count is shown through a generic "after X days" template. Null or
 * non-ShareExpiration input gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ShareExpirationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The "as" cast turns both null and other types into null, so a single check covers
            // both.
            var expiration = value as ShareExpiration;
            if (expiration == null)
            {
                return null;
            }

            // Comparison is by ExpirationDays only, so a separately created instance with a
            // preset's day count still gets that preset's label.
            if (expiration.ExpirationDays == ShareExpiration.Never.ExpirationDays)
            {
                // Never is tested first. If its day count ever equals another preset's, this label
                // would take precedence over the later ones.
                return AppResources.ShareExpiration_Never;
            }

            if (expiration.ExpirationDays == ShareExpiration.Year.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAYear;
            }

            if (expiration.ExpirationDays == ShareExpiration.SixMonths.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterSixMonths;
            }

            if (expiration.ExpirationDays == ShareExpiration.ThreeMonths.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterThreeMonths;
            }

            if (expiration.ExpirationDays == ShareExpiration.Month.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAMonth;
            }

            if (expiration.ExpirationDays == ShareExpiration.Week.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAWeek;
            }

            if (expiration.ExpirationDays == ShareExpiration.ThreeDays.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterThreeDays;
            }

            if (expiration.ExpirationDays == ShareExpiration.OneDay.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterADay;
            }

            // Non-preset counts fill the template directly; for example, 10 days formats the
            // AfterXDays resource with 10.
            return string.Format(AppResources.ShareExpiration_AfterXDays, expiration.ExpirationDays);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
