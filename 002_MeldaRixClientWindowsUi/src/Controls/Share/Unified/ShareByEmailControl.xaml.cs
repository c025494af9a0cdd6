/*
 * Code-behind for an email-sharing control that links an auto-complete recipients box to a
 * ShareByEmailControlViewModel taken from DataContext. Construction hooks the address-book button
 * and the box's validation, lookup, text-change and add-token callbacks, and Reset removes the
 * event handlers. Typed text is parsed into addresses, and suggestions come from the view model's
 * contact search. A token is refused when the view model's Contacts already holds a matching
 * entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls.Automation.Unified;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.Windows;
using WindowManager = MeldaRix.Client.Windows.Ui.Windows.WindowManager;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified {
	public partial class ShareByEmailControl {
		private AutoCompleteTextBox recipientsTextBox = null;

		public ShareByEmailControl() {
			InitializeComponent();
			Initialize();
		}
		
		private void Initialize() {
			this.Recipients.AddressBookButton.Click += AddressBookButton_Click;
			
			recipientsTextBox = this.Recipients.AutoCompleteTextBox;
			recipientsTextBox.ValidateText = RecipientsTextBox_ValidateToken;
			recipientsTextBox.DataRequested = RecipientsTextBox_DataRequestedAsync;
			recipientsTextBox.TextChanged += TokenControl_TextChanged;
			recipientsTextBox.CanAddToken += RecipientsTextBox_CanAddRecipient;
		}

		public void Reset() {
			this.Recipients.AddressBookButton.Click -= AddressBookButton_Click;
			
			recipientsTextBox.TextChanged -= TokenControl_TextChanged;
			recipientsTextBox.CanAddToken -= RecipientsTextBox_CanAddRecipient;
		}
	
		private void AddressBookButton_Click(object sender, RoutedEventArgs e) {
			var viewModel = this.DataContext as ShareByEmailControlViewModel;
			
			// The window is built through a factory that WindowManager calls. If DataContext is
			// not the view model, the window gets null contacts and a false encryption flag.
			Func<AddressBookWindow> addressBookWindow = () => new AddressBookWindow(viewModel?.Contacts, viewModel?.IsEncryptedEmail == true);
			WindowManager.Show(addressBookWindow, false, this.GetVisualParent<BaseWindow>());
		}
				
		private object RecipientsTextBox_ValidateToken(string arg) {
			return FormattedEmailParser.ParseListOfAddresses(arg);
		}

		private async Task<object> RecipientsTextBox_DataRequestedAsync(string text) {
			// Trims the text before the search, so "  anna " and "anna" give the same query.
			return await (this.DataContext as ShareByEmailControlViewModel)?.GetContactListAsync(text.Trim());
		}
		
		private void TokenControl_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
			if (this.DataContext is ShareByEmailControlViewModel viewModel) {
				// Copies the box's error state into the view model after every edit, so the view
				// model can react to an invalid address.
				viewModel.HasInvalidAddress = recipientsTextBox.HasErrors;
			}
		}

		private bool RecipientsTextBox_CanAddRecipient(object recipient) {
			var viewModel = this.DataContext as ShareByEmailControlViewModel;
			// Only ContactViewModel objects can become tokens; any other object is refused.
			if (!(recipient is ContactViewModel contactVm)) {
				return false;
			}

			// A match on either the id or the email counts as a duplicate. A new contact with a
			// different id but an email already in Contacts is refused.
			if (viewModel != null && viewModel.Contacts.Any((c) => {
				    return c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email;
			    })) {
				return false;
			}

			return true;
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
			// Tells the view model that the control has left the visual tree.
			if (this.DataContext is ShareByEmailControlViewModel viewModel) {
				viewModel.OnUnloaded();
			}
		}
	}
}
