/*
 * Inverts a bool into WPF visibility for bindings: true collapses the element, false shows it, and
 * ConvertBack turns Collapsed back into true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class BooleanToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws on this cast.
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Collapsed;
        }
    }
}
