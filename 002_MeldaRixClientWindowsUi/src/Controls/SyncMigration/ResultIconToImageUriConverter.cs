/*
 * A one-way binding converter that turns an icon file name into an SVG image loaded from the
 * application's common assets folder.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using global::MeldaRix.Client.Windows.Ui.Resources;

    public class ResultIconToImageUriConverter : IValueConverter
    {
        private const string UriPrefix = "pack://application:,,,/MeldaRix;component/Assets/Common/";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a string, including null, yields null and no image.
            if (value == null || !(value is string))
            {
                return null;
            }

            // For example, the value "done.svg" becomes the pack URI prefix followed by
            // "done.svg".
            var imageUriString = $"{UriPrefix}{value}";
            return SvgImage.FromUri(new Uri($"{imageUriString}"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
