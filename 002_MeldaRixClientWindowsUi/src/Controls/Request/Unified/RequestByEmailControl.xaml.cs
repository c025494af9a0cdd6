/*
 * Code-behind for the email request form, which connects the recipients token box inside
 * Recipients to the RequestByEmailControlViewModel found in DataContext. Typed text is checked by
 * FormattedEmailParser, and suggestions come from the view model's contact lookup. After each edit
 * the box's error state is copied into HasInvalidAddress. A contact is refused as a token when it
 * is already in Contacts. The address book button opens a window built on the same Contacts list.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified
{
    /// <summary>
    ///     Interaction logic for RequestByEmailControl.xaml
    /// </summary>
    public partial class RequestByEmailControl : UserControl
    {
        /// <summary>
        /// Taken from Recipients during construction, so Reset can later detach from the same
        /// instance.
        /// </summary>
        private AutoCompleteTextBox recipientsTextBox;

        public RequestByEmailControl()
        {
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            Recipients.AddressBookButton.Click += AddressBookButton_Click;
            recipientsTextBox = Recipients.AutoCompleteTextBox;
            recipientsTextBox.ValidateText = RecipientsTextBox_ValidateToken;
            recipientsTextBox.DataRequested = RecipientsTextBox_DataRequestedAsync;
            recipientsTextBox.TextChanged += TokenControl_TextChanged;
            recipientsTextBox.CanAddToken += RecipientsTextBox_CanAddRecipient;
        }

        /// <summary>
        /// Detaches the three event handlers attached in Initialize, but leaves the ValidateText
        /// and DataRequested delegates in place.
        /// </summary>
        public void Reset()
        {
            Recipients.AddressBookButton.Click -= AddressBookButton_Click;
            recipientsTextBox.TextChanged -= TokenControl_TextChanged;
            recipientsTextBox.CanAddToken -= RecipientsTextBox_CanAddRecipient;
        }

        private void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as RequestByEmailControlViewModel;

            // The owner is the nearest BaseWindow ancestor of this control, so the address book
            // opens against the window that hosts the form.
            WindowManager.Show(() => new AddressBookWindow(viewModel?.Contacts, false), false, this.GetVisualParent<BaseWindow>());
        }

        private object RecipientsTextBox_ValidateToken(string arg)
        {
            return FormattedEmailParser.ParseListOfAddresses(arg);
        }

        private async Task<object> RecipientsTextBox_DataRequestedAsync(string text)
        {
            // The text is trimmed before the lookup, so "  ann " is sent as "ann".
            return await (DataContext as RequestByEmailControlViewModel)?.GetContactListAsync(text.Trim());
        }

        private void TokenControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is RequestByEmailControlViewModel viewModel) viewModel.HasInvalidAddress = recipientsTextBox.HasErrors;
        }

        private bool RecipientsTextBox_CanAddRecipient(object recipient)
        {
            var viewModel = DataContext as RequestByEmailControlViewModel;
            // Any token that is not a ContactViewModel is refused.
            if (!(recipient is ContactViewModel contactVm)) return false;

            // With no view model every contact is accepted; otherwise a match on either id or
            // email blocks it, so a new entry whose address is already listed is refused.
            if (viewModel != null)
                if (viewModel.Contacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email))
                    return false;

            return true;
        }
    }
}
