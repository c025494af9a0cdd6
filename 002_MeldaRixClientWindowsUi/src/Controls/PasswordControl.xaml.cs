/*
 * Labelled password entry whose value is exposed as a SecureString through a Password property
 * that binds two-way by default. The inner PasswordTextBox and that property are synced only when
 * StoreCredential or LoadCredential is called, not on each keystroke.
 */
using System.Security;
using MeldaRix.Client.Windows.Ui.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for PasswordControl.xaml
    /// </summary>
    public partial class PasswordControl : UserControl
    {
        /// <summary>
        /// The default value, default(string), is null, so Password starts as null.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password",
            typeof(SecureString), typeof(PasswordControl), new FrameworkPropertyMetadata(default(string),FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public SecureString Password
        {
            get { return (SecureString) GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register("LabelText",
            typeof (string), typeof (PasswordControl), new PropertyMetadata(string.Empty));

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register("IsRequired",
            typeof (bool), typeof (PasswordControl), new PropertyMetadata(false));
        public bool IsRequired
        {
            get { return (bool) GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        /// <summary>
        /// Height given to the inner text box; defaults to 36.
        /// </summary>
        public static readonly DependencyProperty TextBoxHeightProperty = DependencyProperty.Register("TextBoxHeight",
            typeof (double), typeof (PasswordControl), new PropertyMetadata(36.0));
        public double TextBoxHeight
        {
            get { return (double) GetValue(TextBoxHeightProperty); }
            set { SetValue(TextBoxHeightProperty, value); }
        }

        /// <summary>
        /// Maximum password length, default 20.
        /// </summary>
        public static readonly DependencyProperty PasswordMaxLengthProperty = DependencyProperty.Register("PasswordMaxLengthProperty",
            typeof(int), typeof(PasswordControl), new PropertyMetadata(20));
        public int PasswordMaxLength
        {
            get { return (int)GetValue(PasswordMaxLengthProperty); }
            set { SetValue(PasswordMaxLengthProperty, value); }
        }

        public PasswordControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies the box's SecurePassword into Password, which pushes it out through a two-way
        /// binding.
        /// </summary>
        public void StoreCredential()
        {
            Password = PasswordTextBox.SecurePassword;
        }

        /// <summary>
        /// Fills the box with the plain-text form of Password produced by ConvertToUnSecureString;
        /// Password is expected to have been set first.
        /// </summary>
        public void LoadCredential()
        {
            PasswordTextBox.Password = Password.ConvertToUnSecureString();
        }
    }
}
