/*
 * Code-behind for a UserControl that only declares four dependency properties for its XAML to bind
 * to: a label text, a required flag, a list of items, and a label background. No property has a
 * change callback, so values flow to the visual tree only through bindings or template use.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for RecipientsControl.xaml
    /// </summary>
    public partial class RecipientsControl : UserControl
    {
        public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(RecipientsControl), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(nameof(IsRequired), typeof(bool), typeof(RecipientsControl), new PropertyMetadata(default(bool)));
        /// <summary>
        /// This is typed as the non-generic IList, so any list type can be bound here, including
        /// one that raises change notifications.
        /// </summary>
        public static readonly DependencyProperty ItemsCollectionSourceProperty = DependencyProperty.Register(nameof(ItemsCollectionSource), typeof(IList), typeof(RecipientsControl), new PropertyMetadata(default(IList)));
        /// <summary>
        /// The white default brush is created once in the metadata, so every instance that never
        /// sets LabelBackground shares that single brush object.
        /// </summary>
        public static readonly DependencyProperty LabelBackgroundProperty = DependencyProperty.Register(nameof(LabelBackground), typeof(SolidColorBrush), typeof(RecipientsControl), new PropertyMetadata(new SolidColorBrush(Colors.White)));

        public RecipientsControl()
        {
            InitializeComponent();
        }

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        public IList ItemsCollectionSource
        {
            get { return (IList) GetValue(ItemsCollectionSourceProperty); }
            set { SetValue(ItemsCollectionSourceProperty, value); }
        }

        public SolidColorBrush LabelBackground
        {
            get { return (SolidColorBrush) GetValue(LabelBackgroundProperty); }
            set { SetValue(LabelBackgroundProperty, value); }
        }
    }
}
