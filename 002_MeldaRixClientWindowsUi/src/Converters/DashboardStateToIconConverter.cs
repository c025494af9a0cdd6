/*
 * Maps dashboard states to status icons. Syncing, SyncPaused and UpdatingRecents share the large
 * info icon and UpToDate gets the success icon. Any other state, null, or a value of another type
 * returns null, so no image is shown.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    /// <summary>
    ///     Converts the specified <see cref="DashboardState"/> to a relevant <see cref="ImageSource"/> instance.
    /// </summary>
    public class DashboardStateToIconConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is DashboardState))
            {
                return null;
            }

            switch ((DashboardState)value)
            {
                // Stacked case labels let the in-progress states share one icon.
                case DashboardState.Syncing:
                case DashboardState.SyncPaused:
                case DashboardState.UpdatingRecents:
                    return SvgImage.FromUri(ImageResources.InfoLarge);
                case DashboardState.UpToDate:
                    return SvgImage.FromUri(ImageResources.Success);
                // Any other named state, or a number cast to the enum that has no name, ends here.
                default:
                    return null;
            }
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
