/*
 * Builds an avatar element for a contact view model. Ids starting with "g" get the group image.
 * Any other contact gets a 30-pixel grey circle with its initials centred on top. A missing view
 * model or contact gives null, and converting back is not implemented.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ContactToIconConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var contactVm = value as ContactViewModel;
            // The as cast makes any other type null, and the null-conditional covers both a null
            // view model and a null contact.
            if (contactVm?.Contact == null)
            {
                return null;
            }
            // The comparison is case-sensitive, so an id starting with "G" takes the initials
            // path.
            if (contactVm.Contact.Id.StartsWith("g"))
            {
                return new Image { Source = SvgImage.FromUri(ImageResources.GroupAvatar) };
            }
            // New elements are built on every call because a WPF element can have only one parent,
            // so one instance cannot be shared between rows.
            var textBlock = new TextBlock
            {
                Text = new FormattedDisplayNameHelper(contactVm.Contact).GetInitials(),
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#4d4d4d"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 14,
                FontFamily = new FontFamily("SegoeUI"),
                FontSize = 14
            };

            var ellipse = new Ellipse()
            {
                Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#dcdcdc"),
                Width = 30,
                Height = 30,
            };
            
            var g = new Grid();
            // Children in the same Grid cell draw in insertion order, so the circle is added first
            // and the initials render on top of it.
            g.Children.Add(ellipse);
            g.Children.Add(textBlock);
            
            return g;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
