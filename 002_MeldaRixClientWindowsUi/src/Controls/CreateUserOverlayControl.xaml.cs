/*
 * Overlay form that fills in a new contact on the ContactViewModel passed to Load. Load gives the
 * view model an empty Contact, requires all fields, and installs a create override that marks the
 * contact selected, flags it for the personal address book and hides the overlay. The create
 * button calls that override only when the required fields are complete. Closing resets and
 * detaches the view model. The email box shows an error state when it loses focus holding text
 * that fails WeakEmailValidation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using AutoNotifier;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for CreateUserOverlayControl.xaml
    /// </summary>
    public partial class CreateUserOverlayControl : UserControl
    {
        protected ContactViewModel ViewModel
        {
            get => DataContext as ContactViewModel;
            set => DataContext = value;
        }

        public CreateUserOverlayControl()
        {
            InitializeComponent();
        }

        public void Load(ContactViewModel viewModel)
        {
            ViewModel = viewModel;

            ViewModel.Contact = new Api.Client.Models.Contact();
            ViewModel.RequireAllInformation = true;
            ViewModel.CreateContactOverride = () =>
            {
                ViewModel.IsSelected = true;
                ViewModel.AddToPersonalAddressBook = true;
                Visibility = Visibility.Collapsed;
            };
        }

        private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty email is not flagged here; completeness is checked when Create is clicked.
            if (!String.IsNullOrEmpty(EmailTextBox.Text) && !WeakEmailValidation.IsValidEmailAddress(EmailTextBox.Text))
            {
                EmailTextBox.ShowErrorState = true;
            }
            else
            {
                EmailTextBox.ShowErrorState = false;
            }
        }

        /// <summary>
        /// Creates the contact through the override that Load set, once the required fields are given.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // Recomputed first so the flag reflects the current field values.
            ViewModel.ComputeRequiredInformationComplete();
            if (ViewModel.IsRequiredInformationComplete)
            {
                ViewModel.CreateContactOverride?.Invoke();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.Reset();
            // With DataContext cleared, Load must be called again before the buttons can use a
            // view model.
            ViewModel = null;
            EmailTextBox.ShowErrorState = false;
            Visibility = Visibility.Collapsed;
        }
    }
}
