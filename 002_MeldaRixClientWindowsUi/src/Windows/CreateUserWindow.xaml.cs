/*
 * Collects a new contact's details in a window bound to a ContactViewModel. Load must run after
 * construction. It gives the view model an empty Contact and requires all fields. It also installs
 * a create override that marks the contact as selected and as added to the personal address book,
 * then closes the window. The Add button runs that override only after the view model reports that
 * the required information is complete.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class CreateUserWindow : BaseWindow
    {
        #region FRAMEWORKELEMENT INITIALIZATION

        protected ContactViewModel ViewModel
        {
            get { return this.DataContext as ContactViewModel; }
            set { this.DataContext = value; }
        }

        public CreateUserWindow(ContactViewModel viewModel)
        {
            this.InitializeComponent();
            this.Name = "CreateUserWindow";
            this.ViewModel = viewModel;
        }
        #endregion

        public void Load()
        {
            this.ViewModel.Contact = new Contact();

            this.ViewModel.RequireAllInformation = true;

            // Without Load this override stays unset, and Add does nothing because the click
            // handler invokes it through a null-conditional call.
            this.ViewModel.CreateContactOverride = () =>
            {
                this.ViewModel.IsSelected = true;
                this.ViewModel.AddToPersonalAddressBook = true;
                this.Close();
            };
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.AddUser; }
        }        
        
        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty field clears the error state. Only non-empty text that fails the check
            // shows the error, and it appears when focus leaves the box.
            if (!string.IsNullOrEmpty(this.EmailTextBox.Text) && !WeakEmailValidation.IsValidEmailAddress(this.EmailTextBox.Text))
            {
                this.EmailTextBox.ShowErrorState = true;
            } else {
                this.EmailTextBox.ShowErrorState = false;
            }
        }

        /// <summary>
        /// Creates the contact through the override that Load set, once the required fields are given.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.ComputeRequiredInformationComplete();
            if (this.ViewModel.IsRequiredInformationComplete)
            {
                this.ViewModel.CreateContactOverride?.Invoke();
            }
        }
    }
}
