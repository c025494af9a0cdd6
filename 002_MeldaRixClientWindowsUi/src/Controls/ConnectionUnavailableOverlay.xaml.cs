using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Holds the overlay's title and message as bindable properties and adds no other behaviour.
    /// </summary>
    public class ConnectionUnavailableOverlay : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// Both texts default to null.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(ConnectionUnavailableOverlay), new PropertyMetadata());
        public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register("MessageText", typeof(string), typeof(ConnectionUnavailableOverlay), new PropertyMetadata());

        #endregion

        public ConnectionUnavailableOverlay()
        {
        }


        #region Public Properties

        /// <summary>
        /// Gets and sets the <see cref="TitleTextProperty"/> for an instance of <see cref="ConnectionUnavailableOverlay"/>
        /// </summary>
        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        /// <summary>
        /// Gets and sets the <see cref="MessageTextProperty"/> for an instance of <see cref="ConnectionUnavailableOverlay"/>
        /// </summary>
        public string MessageText
        {
            get { return (string)GetValue(MessageTextProperty); }
            set { SetValue(MessageTextProperty, value); }
        }

        #endregion Public Properties
    }
}
