/*
 * A ContentControl that carries a token's state as four dependency properties: an error flag, a
 * selection flag, a text form, and the token object. It has no logic of its own, so all of these
 * values come from callers or bindings, and a style or template can then react to them.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Resources;
using Control = System.Windows.Controls.Control;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class TokenInline : ContentControl
    {
        /// <summary>
        /// Both flags start false, so a new token is shown as valid and not selected until a caller
        /// or binding sets them.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(TokenInline), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(TokenInline), new PropertyMetadata(false));
        public static readonly DependencyProperty StringRepresentationProperty = DependencyProperty.Register(nameof(StringRepresentation), typeof(string), typeof(TokenInline), new PropertyMetadata(null));
        /// <summary>
        /// Typed as object, so a token of any kind can be attached without this control knowing its
        /// type.
        /// </summary>
        public static readonly DependencyProperty TokenProperty = DependencyProperty.Register(nameof(Token), typeof(object), typeof(TokenInline), new PropertyMetadata(null));

        public bool HasError
        {
            get { return (bool)GetValue(HasErrorProperty); }
            set { SetValue(HasErrorProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public string StringRepresentation
        {
            get { return (string)GetValue(StringRepresentationProperty); }
            set { SetValue(StringRepresentationProperty, value); }
        }

        public object Token
        {
            get { return GetValue(TokenProperty); }
            set { SetValue(TokenProperty, value); }
        }
    }
}
