/*
 * Extends the standard TextBox with properties for a label, a required marker, error text, a
 * height and an optional banner template, and rewrites pasted text. The constructor registers a
 * paste handler that, while AcceptsReturn is false, turns line breaks in pasted Unicode text into
 * spaces. Showing the banner changes the border so its top edge is zero. Apart from ShowBanner,
 * the added properties carry no change callback, so the code here only stores them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Controls {
    public class BetterTextBox : TextBox {

        /// <summary>
        /// These values are set locally, and in WPF local values outrank style setters, so a Style
        /// cannot override them; attributes in markup, applied after construction, still can.
        /// </summary>
        public BetterTextBox() {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AcceptsReturn = false;
            // Takes the current thread's culture name, so culture-dependent text features such as
            // spell checking follow that culture.
            Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            LabelFontWeight = FontWeights.Normal;
            DataObject.AddPastingHandler(this, TextBoxPasting);
        }

        /// <summary>
        /// Runs on every paste into this box; AcceptsReturn is read at paste time, so changing it
        /// later takes effect on the next paste.
        /// </summary>
        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e) {
            var dataObject = e.DataObject;
            var isText = dataObject.GetData(DataFormats.UnicodeText) is string;

            // Pastes without a Unicode string pass through unchanged.
            if (!isText) return;

            //If singleline then paste as new line character with a space.
            if (!AcceptsReturn) {
                string text = dataObject.GetData(DataFormats.UnicodeText) as string;
                // Example: "a\r\nb\nc" becomes "a b c"; CRLF is reduced to LF first so one break
                // yields one space rather than two, and a lone carriage return is left as is.
                text = text.Replace("\r\n", "\n").Replace("\n", " ");
                // The replacement object carries only the Unicode text format, so other formats on
                // the original data are no longer offered to the box.
                e.DataObject = new DataObject(DataFormats.UnicodeText, text);
            }
        }

        /// <summary>
        /// Label Text
        /// </summary>
        public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(
            nameof(LabelText),
            typeof(string),
            typeof(BetterTextBox),
            new PropertyMetadata(null)
            );

        public string LabelText {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        /// <summary>
        /// Label Font Weight
        /// </summary>
        public static readonly DependencyProperty LabelFontWeightProperty = DependencyProperty.Register(
            nameof(LabelFontWeight),
            typeof(FontWeight),
            typeof(BetterTextBox),
            new PropertyMetadata(FontWeights.Normal)
            );

        public FontWeight LabelFontWeight {
            get { return (FontWeight)GetValue(LabelFontWeightProperty); }
            set { SetValue(LabelFontWeightProperty, value); }
        }

        /// <summary>
        /// Is Required Property
        /// </summary>
        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(
            nameof(IsRequired),
            typeof(bool),
            typeof(BetterTextBox),
            new PropertyMetadata(default(bool))
            );

        public bool IsRequired {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        /// <summary>
        /// Textbox Height Property - This property is used to set the height of the textbox.
        /// </summary>
        public static readonly DependencyProperty TextBoxHeightProperty = DependencyProperty.Register(
            nameof(TextBoxHeight),
            typeof(double),
            typeof(BetterTextBox),
            new PropertyMetadata(default(double))
            );

        public double TextBoxHeight {
            get { return (double)GetValue(TextBoxHeightProperty); }
            set { SetValue(TextBoxHeightProperty, value); }
        }

        /// <summary>
        /// Show Error State
        /// </summary>
        public static readonly DependencyProperty ShowErrorStateProperty = DependencyProperty.Register(
            nameof(ShowErrorState),
            typeof(bool),
            typeof(BetterTextBox),
            new PropertyMetadata(default(bool))
            );

        public bool ShowErrorState {
            get { return (bool)GetValue(ShowErrorStateProperty); }
            set { SetValue(ShowErrorStateProperty, value); }
        }


        /// <summary>
        /// Error Message - this property sets the error message for the text box.
        /// <note>
        /// Set the <c>Showerrorstate</c> attribute to <code>true</code>
        /// to see the error message under the control.
        /// </note>
        /// </summary>

        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(
            nameof(ErrorMessage),
            typeof(string),
            typeof(BetterTextBox),
            new PropertyMetadata(null)
            );

        public string ErrorMessage {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        /// <summary>
        /// Banner Template for the Control - This property sets the template to be used when <c>ShowBanner</c> is enabled
        /// </summary>

        public static readonly DependencyProperty BannerTemplateProperty =
            DependencyProperty.Register(
                nameof(BannerTemplate),
                typeof(ControlTemplate),
                typeof(BetterTextBox),
                new PropertyMetadata(null));

        public ControlTemplate BannerTemplate {
            get => (ControlTemplate)GetValue(BannerTemplateProperty);
            set => SetValue(BannerTemplateProperty, value);
        }

        /// <summary>
        /// Show a hint/banner above the textbox - this property will toggle it
        /// </summary>

        private static void ShowBannerChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs args) {
            var textBox = dependencyObject as BetterTextBox;
            var value = (bool)args.NewValue;
            // The border is set as a local value; false sets a uniform 1 rather than restoring an
            // earlier value, so a thickness of 2 becomes 1 after the banner is shown and hidden.
            if (textBox != null) textBox.BorderThickness = value ? new Thickness(1, 0, 1, 1) : new Thickness(1);
        }

        /// <summary>
        /// Defaults to false, and the callback fires only on an actual change, so a box whose
        /// banner is never shown keeps its original border.
        /// </summary>
        public static readonly DependencyProperty ShowBannerProperty =
            DependencyProperty.Register(
                nameof(ShowBanner),
                typeof(bool),
                typeof(BetterTextBox),
                new PropertyMetadata(false, ShowBannerChanged));

        public bool ShowBanner {
            get => (bool)GetValue(ShowBannerProperty);
            set => SetValue(ShowBannerProperty, value);
        }
    }
}
