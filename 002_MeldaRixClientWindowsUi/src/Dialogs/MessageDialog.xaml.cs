/*
 * A modal dialog showing one or two lines of message, an optional title and an optional checkbox
 * whose state becomes the OK command parameter. The constructors fill the text blocks directly.
 * The checkbox and info-tip settings reach the XAML only through bindings, which start once the
 * dialog loads and becomes its own DataContext.
 */
using System.Windows;

using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Controls;

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    public partial class MessageDialog : ModalDialog
    {
        public bool CheckboxNeeded { get; set; }
        public bool IsChecked { get; set; }
        public string CheckBoxText { get; set; }

        public bool CheckboxInfoTipNeeded { get; set; }
        public string InfoTipContent { get; set; }

        protected override AnalyticsPage Page => AnalyticsPage.None;

        public MessageDialog(string message) : base(null)
        {
            InitializeComponent();
            // The checkbox properties are plain and set by the caller's initializer after this
            // constructor, so the bindings read them only once the dialog is loaded.
            Loaded += (_, _) => DataContext = this;
            MessageText.Text = message;
            // The one-line form hides the second line explicitly rather than relying on its XAML
            // default.
            MessageLine2Text.Visibility = Visibility.Collapsed;
        }

        public MessageDialog(string message, string message2) : base(null)
        {
            InitializeComponent();
            Loaded += (_, _) => DataContext = this;
            MessageText.Text = message;
            MessageLine2Text.Text = message2;
            MessageLine2Text.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// This chains to the two-line constructor. A null or empty title leaves the title block as
        /// the XAML defines it.
        /// </summary>
        public MessageDialog(string title, string message, string message2) : this(message, message2)
        {
            if (!string.IsNullOrEmpty(title))
            {
                TitleTextBlock.Text = title;
                TitleTextBlock.Visibility = Visibility.Visible;
            }
        }

        protected override void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // This is set before the base handler runs, so that handler already sees the current
            // checkbox state as the parameter.
            OkCommandParameter = IsChecked;
            base.OkButton_Click(sender, e);
        }
    }
}
