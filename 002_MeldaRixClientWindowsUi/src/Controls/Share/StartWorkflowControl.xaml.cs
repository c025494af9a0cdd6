/*
 * Hosts the form for starting a workflow. After Initialize builds the visual tree, both contact
 * token boxes share one set of validation, lookup, duplicate and error handlers. The address book
 * buttons, the workflow type dialog and the date picker act on the InitiateWorkflowViewModel in
 * DataContext. Entries in either box are checked against both Contacts and CcContacts, so one
 * address can sit in only one list.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Interaction logic for StartWorkflowControl.xaml
    /// </summary>
    public partial class StartWorkflowControl : UserControl
    {
        public void Initialize()
        {
            // The named elements used below are created by InitializeComponent, so every hookup
            // must come after this call.
            InitializeComponent();
            // The calendar shows only the span from today to one year ahead.
            DueDatePicker.DisplayDateStart = DateTime.Today;
            DueDatePicker.DisplayDateEnd = DateTime.Today.AddYears(1);

            ActiveContacts.AddressBookButton.Click += AddressBookButton_Click;


            var recipientsTextBox = ActiveContacts.AutoCompleteTextBox;
            // ValidateText and DataRequested are assigned rather than added, so setting them again
            // replaces these handlers instead of stacking them.
            recipientsTextBox.ValidateText = this.RecipientsTextBox_ValidateToken;
            recipientsTextBox.DataRequested = this.RecipientsTextBox_DataRequested;
            recipientsTextBox.TextChanged += TokenControl_TextChanged;
            recipientsTextBox.CanAddToken +=  RecipientsTextBox_CanAddRecipient;

            PassiveContacts.AddressBookButton.Click += CcAddressBookButton_Click;

            var ccRecipientsTextBox = PassiveContacts.AutoCompleteTextBox;
            ccRecipientsTextBox.ValidateText = this.RecipientsTextBox_ValidateToken;
            ccRecipientsTextBox.DataRequested = this.RecipientsTextBox_DataRequested;
            ccRecipientsTextBox.TextChanged += TokenControl_TextChanged;
            ccRecipientsTextBox.CanAddToken += RecipientsTextBox_CanAddRecipient;
        }

        private object RecipientsTextBox_ValidateToken(string arg)
        {
            return FormattedEmailParser.ParseListOfAddresses(arg);
        }

        private bool RecipientsTextBox_CanAddRecipient(object recipient)
        {
            // Any token that is not a ContactViewModel is refused.
            if (!(recipient is ContactViewModel contactVm))
            {
                return false;
            }

            // A contact counts as a duplicate if its view model id or its email matches an entry
            // in either list. For example, a Cc entry with the same email but a different id still
            // blocks adding it to ActiveContacts.
            if (ViewModel.Contacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email) ||
                ViewModel.CcContacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email))
            {
                return false;
            }

            return true;
        }

        private async Task<object> RecipientsTextBox_DataRequested(string text)
        {
            // Surrounding spaces are dropped before lookup, so " abc " and "abc" run the same
            // query.
            return await ViewModel.GetContactList(text.Trim());
        }

        /// <summary>
        /// Reflects both boxes, so the flag stays set while either list has errors.
        /// </summary>
        private void TokenControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.HasInvalidAddress = ActiveContacts.AutoCompleteTextBox.HasErrors || PassiveContacts.AutoCompleteTextBox.HasErrors;
        }

        /// <summary>
        /// Returns null when DataContext holds any other type.
        /// </summary>
        protected InitiateWorkflowViewModel ViewModel { get { return this.DataContext as InitiateWorkflowViewModel; } set { this.DataContext = value; } }


        private void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands the window the view model's Contacts collection and places it relative to the
            // nearest enclosing BaseWindow.
            WindowManager.Show(() => new AddressBookWindow(ViewModel.Contacts, true)
                , relativeWindow: this.GetVisualParent<BaseWindow>());
        }

        private void CcAddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.Show(() => new AddressBookWindow(ViewModel.CcContacts, true)
                , relativeWindow: this.GetVisualParent<BaseWindow>());
        }

        private void EditType_Click(object sender, RoutedEventArgs e)
        {
            var dialog = WindowManager.ShowDialog(() => new WorkflowTypeWindow(ViewModel.WorkflowOptions.WorkflowType)
                , relativeWindow: this.GetVisualParent<BaseWindow>());

            // The dialog's Result is written back as the workflow type whatever was chosen.
            ViewModel.WorkflowOptions.WorkflowType = dialog.Result;

            // Only Approval and Feedback change the label. Any other type leaves the previous
            // wording in place.
            switch (dialog.Result)
            {
                case WorkflowType.Approval:
                    ActiveContacts.LabelText = AppResources.Workflows_ToPrompt;
                    break;
                case WorkflowType.Feedback:
                    ActiveContacts.LabelText = AppResources.Workflows_Participants;
                    break;
            }
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new date can change whether the start command may run, so CanExecute is
            // re-queried. The ?. skips this while no view model is set.
            this.ViewModel?.StartWorkflowCommand.RaiseCanExecuteChanged();
        }
    }
}
