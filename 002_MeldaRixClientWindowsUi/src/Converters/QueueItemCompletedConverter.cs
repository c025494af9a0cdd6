/*
 * Builds the status line for a finished transfer. The line reports either a saved or a
 * download-complete message and stamps it with the last activity time, formatted with the
 * preferred date and time patterns and the lower-case format info.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class QueueItemCompletedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Date and time patterns are joined with a single space into one format string.
            var timestampFormat = DateTimeConverter.PreferredDateFormat + " " + DateTimeConverter.PreferredTimeFormat;
            // Hard cast: a value of any other type throws InvalidCastException, and null fails on
            // the property access below.
            var item = (CompletedTransferViewModel)value;

            if (item.TransferType.IsUpload())
            {
                return string.Format(AppResources.Queue_Saved,
                    item.LastActivityTime.ToString(timestampFormat, CustomDateTimeFormatInfo.LowerCaseInfo));
            }

            return string.Format(AppResources.Queue_DownloadComplete,
                item.LastActivityTime.ToString(timestampFormat, CustomDateTimeFormatInfo.LowerCaseInfo));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
