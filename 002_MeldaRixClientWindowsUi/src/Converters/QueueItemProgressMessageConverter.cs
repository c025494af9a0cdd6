/*
 * Chooses the progress text for a queued transfer from four bound values: an error flag, a
 * TransferStatus, a progress string and a TransferType. A failure message takes priority. Uploads
 * show a fixed saving message naming the application. Every other transfer passes the bound string
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class QueueItemProgressMessageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Order of bindings matters: [0] bool, [1] TransferStatus, [2] string, [3]
            // TransferType. A null array, or any slot of the wrong type such as an unresolved
            // binding's UnsetValue, falls to the empty string.
            if (values?[0] is bool && values[1] is TransferStatus &&
                values[2] is string && values[3] is TransferType)
            {
                var hasError = (bool)values[0];
                var status = (TransferStatus)values[1];

                if (QueueItemHelper.HasItemFailed(hasError, status))
                {
                    return AppResources.QueueItemFailedMessage;
                }

                if (((TransferType)values[3]).IsUpload())
                {
                    return string.Format(AppResources.Queue_Saving, Globals.AppTitle);
                }

                // Downloads display the supplied message as is.
                return values[2];
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
