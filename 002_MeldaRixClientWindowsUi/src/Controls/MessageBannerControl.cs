using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A banner that shows one message above a form, such as a warning or an error. It is
    /// collapsed while it has no message.
    /// </summary>
    public class MessageBannerControl : ContentControl
    {
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(MessageBannerControl), new PropertyMetadata(null, OnMessageChanged));

        public MessageBannerControl()
        {
            Visibility = Visibility.Collapsed;
        }

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var banner = (MessageBannerControl)d;
            var message = e.NewValue as string;
            banner.Content = message;
            banner.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
