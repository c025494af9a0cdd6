/*
 * Maps a ShareAccessLevel to its localized option label. A non-enum input or any level without a
 * case gets null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ShareAccessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The check runs on the boxed value, so null and other types skip straight to the null
            // result.
            if(value is ShareAccessLevel)
            {
                switch((ShareAccessLevel)value)
                {
                    case ShareAccessLevel.Anonymous:
                        return AppResources.ShareAccessOption_Anonymous;
                    case ShareAccessLevel.RequireUserInfo:
                        return AppResources.ShareAccessOption_RequireUserInfo;
                    case ShareAccessLevel.RequireLoginEmployeesAndClients:
                        return AppResources.ShareAccessOption_RequireLoginEmployeesAndClients;
                    case ShareAccessLevel.RequireLoginEmployeesOnly:
                        return AppResources.ShareAccessOption_RequireLoginEmployeesOnly;
                    // Levels outside the four listed cases have no label and fall through to null.
                    default:
                        break;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
