/*
 * Content control that adds a Title string property, defaulting to null, for its template or style
 * to show.
 */
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class CardViewControl : ContentControl
    {
        #region Public Static Properties
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(CardViewControl), new PropertyMetadata(null));
        #endregion
        #region Constructors
        public CardViewControl()
        {
            // Set as a local value, which outranks any style setter, so a style cannot change the
            // one-unit border unless the value is cleared.
            BorderThickness = new Thickness(1);
        }
        #endregion
        #region Properties
        #region Public
        /// <summary>
        /// Gets and sets the <see cref="TitleProperty"/> for an instance of <see cref="CardViewControl"/>
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        #endregion
        #endregion
    }
}
