/*
 * Address book window that shows a contacts collection and keeps each contact's IsSelected flag in
 * step with membership. A ContactSelectedMessage adds a contact to the list or removes it. The
 * collection-changed handler then marks added contacts selected and removed ones unselected.
 * Closing unregisters from the messenger and detaches the collection handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Windows;
using System.Collections.Specialized;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for AddressBookWindow.xaml
    /// </summary>
    public partial class AddressBookWindow : BaseWindow
    {
        public AddressBookWindow(ObservableCollection<ContactViewModel> contacts, bool hideGroups = false)
        {
            InitializeComponent();
            // In the designer no messenger registration or contact loading happens.
            if (IsInDesignMode)
            {
                return;
            }
            Ioc.Messenger.Register<ContactSelectedMessage>(this, HandleContactSelectedMessage);
            SelectedContactsHover.ItemsSource = contacts;
            ContactList.Load(contacts);
            ContactList.HideGroups = hideGroups;
            // The Closing handler detaches through ContactList.Contacts, so it relies on that
            // property exposing this same collection.
            contacts.CollectionChanged += Contacts_CollectionChanged;
            Closing += AddressBookWindow_Closing;
        }

        private void AddressBookWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Ioc.Messenger.Unregister(this);
            ContactList.Contacts.CollectionChanged -= Contacts_CollectionChanged;
        }

        private void Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Every added contact is marked selected, iterating over an array copy of NewItems.
            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Add && notifyCollectionChangedEventArgs.NewItems != null)
            {
                foreach (ContactViewModel addedContact in notifyCollectionChangedEventArgs.NewItems.Cast<ContactViewModel>().ToArray())
                {
                    addedContact.IsSelected = true;
                }
            }
            // Remove and Reset deselect the old items; OldItems is checked for null because a
            // Reset may supply none.
            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Remove ||
                notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Reset)
            {
                if (notifyCollectionChangedEventArgs.OldItems != null)
                {
                    foreach (ContactViewModel removedContact in notifyCollectionChangedEventArgs.OldItems.Cast<ContactViewModel>().ToArray())
                    {
                        removedContact.IsSelected = false;
                    }
                }
            }
        }

        private void HandleContactSelectedMessage(ContactSelectedMessage message)
        {
            // Deselecting removes the contact, which raises CollectionChanged and sets IsSelected
            // to false again through the handler above.
            if (message.ViewModel.IsSelected)
                ContactList.Contacts.TryAddContact(message.ViewModel);
            else
                ContactList.Contacts.Remove(message.ViewModel);
        }
        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }
        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.None;
            }
        }
        /// <summary>
        /// Closing the window raises Closing, which runs the unregistration and handler cleanup.
        /// </summary>
        private void Done_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
