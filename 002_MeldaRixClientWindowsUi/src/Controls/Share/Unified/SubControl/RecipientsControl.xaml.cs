/*
 * Declares the settings for a recipients entry control as dependency properties: label text, a
 * required flag, the item list, the label background and whether the address book is shown.
 * Because they are dependency properties, a parent view can set them by binding, and they carry
 * the defaults given when they are registered. The constructor only loads the markup; no other
 * behaviour is defined.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    public partial class RecipientsControl {
        public RecipientsControl() {
            InitializeComponent();
        }
        
        /// <summary>
        /// Defaults to null, so no label text is set until a value is assigned.
        /// </summary>
        public string LabelText {
            get { return (string) GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        /// <summary>
        /// The registered names must match the wrapper property names. Bindings call SetValue
        /// directly and skip the wrappers, so logic placed in a setter would not run for bound
        /// values.
        /// </summary>
        public static readonly DependencyProperty LabelTextProperty = System.Windows.DependencyProperty.Register(
            "LabelText", typeof (string), typeof (RecipientsControl), new PropertyMetadata(
                default(string)));

        public static readonly DependencyProperty IsRequiredProperty = System.Windows.DependencyProperty.Register(
            "IsRequired", typeof(bool), typeof(RecipientsControl), new PropertyMetadata(
                default(bool)));

        /// <summary>
        /// Typed as non-generic IList, so any list can be bound. It defaults to null, so consumers
        /// must handle the case where no list is set.
        /// </summary>
        public System.Collections.IList ItemsCollectionSource
        {
            get { return (System.Collections.IList) GetValue(ItemsCollectionSourceProperty); }
            set { SetValue(ItemsCollectionSourceProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush LabelBackground
        {
            get { return (System.Windows.Media.SolidColorBrush) GetValue(LabelBackgroundProperty); }
            set { SetValue(LabelBackgroundProperty, value); }
        }

        public bool ShowAddressBook
        {
            get { return (bool) GetValue(ShowAddressBookProperty); }
            set { SetValue(ShowAddressBookProperty, value); }
        }

        public static readonly System.Windows.DependencyProperty ItemsCollectionSourceProperty = System.Windows.DependencyProperty.Register(
            "ItemsCollectionSource", typeof (System.Collections.IList), typeof (RecipientsControl), new PropertyMetadata(
                (System.Collections.IList) null));

        /// <summary>
        /// The default brush is created once at registration and is the same object for every
        /// instance that does not set its own brush.
        /// </summary>
        public static readonly System.Windows.DependencyProperty LabelBackgroundProperty = System.Windows.DependencyProperty.Register(
            "LabelBackground", typeof (System.Windows.Media.SolidColorBrush), typeof (RecipientsControl), new PropertyMetadata(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)));

        /// <summary>
        /// Unlike IsRequired, this defaults to true, so it reads as shown unless a caller sets it
        /// to false.
        /// </summary>
        public static readonly DependencyProperty ShowAddressBookProperty = System.Windows.DependencyProperty.Register(
            "ShowAddressBook", typeof (bool), typeof (RecipientsControl), new PropertyMetadata(
                true));
    }
}
