/*
 * Shows a contact list from an address-book view model and keeps the list's selection in step with
 * a caller-owned Contacts collection. Load stores Contacts, then asynchronously resolves the view
 * model, loads it, optionally drops the group address book and resyncs the selection. User
 * selection changes are copied into each contact's IsSelected. Typing three or more characters
 * schedules a search query, while shorter text cancels it and reloads the current address book.
 * The internalChange flag silences the selection and collection handlers while the control
 * replaces the list itself. IsBusyOverride combines the view model's busy state with the control's
 * own search state.
 */
using AutoNotifier;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for ContactSelectorControl.xaml
    /// </summary>
    public partial class ContactSelectorControl : UserControl, IAutoNotifier, INotifyPropertyChanged
    {
        public static readonly DependencyProperty BusyMessageProperty = DependencyProperty.Register("BusyMessage", typeof(string), typeof(ContactSelectorControl), new PropertyMetadata(AppResources.ContactsLoading));
        /// <summary>
        /// Later changes go to HideGroups_PropertyChanged, which adds or removes the group entry on
        /// a view model that is already loaded.
        /// </summary>
        public static readonly DependencyProperty HideGroupsProperty = DependencyProperty.Register("HideGroups", typeof(bool), typeof(ContactSelectorControl), new PropertyMetadata(false, HideGroups_PropertyChanged));

        /// <summary>
        /// Both search icons are built once per control and swapped as the search field gains and
        /// loses focus.
        /// </summary>
        private readonly DrawingImage searchFocusedImage = Client.Windows.Ui.Resources.SvgImage.FromUri(ImageResources.SearchDark);
        private readonly DrawingImage searchImage = Client.Windows.Ui.Resources.SvgImage.FromUri(ImageResources.Search);
        /// <summary>
        /// Set while the control switches address books or applies search results, so
        /// ItemsControl_OnSelectionChanged and ShareContacts_CollectionChanged ignore the events
        /// this causes instead of writing IsSelected or resyncing again.
        /// </summary>
        private bool internalChange = false;
        private readonly Lazy<IUIDispatcherService> dispatcherService;
        /// <summary>
        /// Lets every keystroke call Run while CancelExisting can drop a run that has not finished.
        /// </summary>
        private readonly DelayedTask searchTask;
        /// <summary>
        /// Read after the awaited query, so results that arrive after CancelSearch are dropped and
        /// do not overwrite the reloaded address book.
        /// </summary>
        private volatile bool searchCancelled = false;
        /// <summary>
        /// The control's own busy flag, combined with ViewModel.IsBusy in IsBusyOverride.
        /// </summary>
        private bool isBusyOverride;
        private ObservableCollection<ContactViewModel> contacts;

        public ContactSelectorControl()
        {
            // Subscriptions made on Loaded are removed on Unloaded and made again if the control
            // loads again.
            Loaded += ContactSelectorControl_Loaded;
            Unloaded += ContactSelectorControl_Unloaded;
            InitializeComponent();
            dispatcherService = new Lazy<IUIDispatcherService>(() => ServiceLocator.Current.GetInstance<IUIDispatcherService>());
            searchTask = new DelayedTask(GetSearchResultsAsync, 500, true, Ioc.DispatcherService);
        }

        /// <summary>
        /// LoadAsync is not awaited, so Load returns before the address book is loaded and the
        /// selection is synced.
        /// </summary>
        public void Load(ObservableCollection<ContactViewModel> contactList)
        {
            Contacts = contactList;
            LoadAsync().Forget();
        }

        private void ContactSelectorControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires again or
            // LoadAsync has already subscribed.
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            if (Contacts != null)
            {
                Contacts.CollectionChanged -= ShareContacts_CollectionChanged;
                Contacts.CollectionChanged += ShareContacts_CollectionChanged;
            }
            ItemsControl.SelectionChanged -= ItemsControl_OnSelectionChanged;
            ItemsControl.SelectionChanged += ItemsControl_OnSelectionChanged;
        }

        private void ContactSelectorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            Contacts.CollectionChanged -= ShareContacts_CollectionChanged;
            ItemsControl.SelectionChanged -= ItemsControl_OnSelectionChanged;
        }

        /// <summary>
        /// IsBusyOverride's getter reads ViewModel.IsBusy, so a change there is raised as a change
        /// of IsBusyOverride.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WindowsAddressBookViewModel.IsBusy))
            {
                OnPropertyChanged(nameof(IsBusyOverride));
            }
        }

        /// <summary>
        /// DataContext cast, so any other DataContext type reads as null.
        /// </summary>
        private WindowsAddressBookViewModel ViewModel
        {
            get => DataContext as WindowsAddressBookViewModel;
            set => DataContext = value;
        }

        private async Task LoadAsync()
        {
            // The registered AddressBookViewModel must be a WindowsAddressBookViewModel, or this
            // cast throws.
            ViewModel = (WindowsAddressBookViewModel)ServiceLocator.Current.GetInstance<AddressBookViewModel>();
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            await ViewModel.LoadAsync();
            // Groups are filtered and the selection resynced only after the awaited load has
            // finished.
            RemoveDistributionGroupsAddressBook();
            AddressBookPopup.DataContext = ViewModel;
            ResyncSelectedItems();
        }

        /// <summary>
        /// Removes every Group entry when HideGroups is true and does nothing otherwise. Re-adding
        /// the entry is done only by HideGroups_PropertyChanged.
        /// </summary>
        private void RemoveDistributionGroupsAddressBook()
        {
            if (HideGroups)
            {
                ViewModel.AddressBooks.Remove(b => b.AddressBookType == AddressListType.Group);
            }
        }

        /// <summary>
        /// Makes the selected items equal Contacts: first it drops selected items not in Contacts,
        /// then it adds contacts that are not selected. Example: selected {A,B}, Contacts {B,C}: A
        /// is removed, B is kept and C is added, giving {B,C}. The handler is detached so these
        /// changes do not write IsSelected.
        /// </summary>
        private void ResyncSelectedItems()
        {
            ItemsControl.SelectionChanged -= ItemsControl_OnSelectionChanged; // Unsubscribe while we are syncing

            // Header selectedItems
            for (var i = 0; i < ItemsControl.SelectedItems.Count; i++)
            {
                if (!Contacts.Contains<object>(ItemsControl.SelectedItems[i]))
                {
                    // Decrementing makes the loop check this index again, because RemoveAt shifts
                    // the next item into it.
                    ItemsControl.SelectedItems.RemoveAt(i--);
                }
            }

            foreach (var contact in Contacts)
            {
                if (!ItemsControl.SelectedItems.Contains(contact))
                {
                    ItemsControl.SelectedItems.Add(contact);
                }
            }

            // Resubscribe after syncing
            ItemsControl.SelectionChanged += ItemsControl_OnSelectionChanged;
        }

        /// <summary>
        /// Every added or removed item must be a ContactViewModel, or the Cast throws.
        /// </summary>
        private void ItemsControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (internalChange)
            {
                return;
            }

            dispatcherService.Value.CheckBeginInvokeOnUI(() =>
            {
                if (e.AddedItems != null)
                {
                    foreach (var item in e.AddedItems.Cast<ContactViewModel>())
                    {
                        item.IsSelected = true;
                    }
                }

                if (e.RemovedItems != null)
                {
                    foreach (var item in e.RemovedItems.Cast<ContactViewModel>())
                    {
                        item.IsSelected = false;
                    }
                }
            });
        }

        private void AddressBookPopup_Click(object sender, RoutedEventArgs e)
        {
            AddressBookPopup.IsOpen = true;
        }

        /// <summary>
        /// The switch runs with internalChange set so that reloading the list does not write
        /// IsSelected. The resync then selects the Contacts entries in the new list.
        /// </summary>
        private async void AddressBook_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AddressBookPopup.IsOpen = false;

            if (AddressBookList.SelectedItem is AddressBookDropdownItem item)
            {
                SelectedAddressListType = item.AddressBookType;
                internalChange = true;
                await ViewModel.SwitchAddressBookAsync(SelectedAddressListType);
                RemoveDistributionGroupsAddressBook();
                ResyncSelectedItems();
                internalChange = false;
            }
        }

        private void SearchField_TextChanged(object sender, TextChangedEventArgs args)
        {
            // The no-results text is refreshed on every keystroke, including below the
            // three-character threshold.
            NoResultsPrompt.Text = string.Format(AppResources.ContactsSearch_NoMatches, SearchField.Text);

            if (SearchField.Text.Length < 3)
            {
                CancelSearch();
                return;
            }

            searchCancelled = false;
            VisualStateManager.GoToState(this, Search.Name, true);
            searchTask.Run();
        }

        private async Task GetSearchResultsAsync()
        {
            // Checked again because the text is read only when the delayed task runs, not when it
            // was scheduled.
            if (SearchField.Text.Length < 3)
            {
                CancelSearch();
                return;
            }

            IsBusyOverride = true;
            // Replacing CurrentCollection changes the list, so the handlers are silenced. The
            // finally block resets both flags even if the query throws.
            internalChange = true;

            try
            {
                // Searches the type chosen in the dropdown (Personal until one is picked), whereas
                // ReloadAddressBookAsync uses ViewModel.SelectedAddressBook.
                var contacts = await ViewModel.ContactService.GetMeldaRixContactsAsync(SelectedAddressListType, SearchField.Text);

                if (!searchCancelled)
                {
                    // The view model gets a new collection instead of having its current one
                    // edited.
                    ViewModel.CurrentCollection = new ObservableCollection<ContactViewModel>(contacts);

                    NoResultsContainer.Visibility = ViewModel.CurrentCollection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                    ResyncSelectedItems();
                }
            }
            finally
            {
                internalChange = false;
                IsBusyOverride = false;
            }
        }

        /// <summary>
        /// Marks any in-flight query to be discarded, drops a pending one, returns to the Normal
        /// visual state and restores the unfiltered list.
        /// </summary>
        private void CancelSearch()
        {
            NoResultsContainer.Visibility = Visibility.Collapsed;
            searchCancelled = true;
            searchTask.CancelExisting();
            VisualStateManager.GoToState(this, Normal.Name, true);
            // Reloads the current address book in the background, to undo the search filter.
            ReloadAddressBookAsync().Forget();
        }

        private async Task ReloadAddressBookAsync()
        {
            internalChange = true;
            try
            {
                // Reloads the view model's selected address book type with the handlers silenced,
                // and the finally block clears the flag again.
                await ViewModel.SwitchAddressBookAsync(ViewModel.SelectedAddressBook.AddressBookType);
                RemoveDistributionGroupsAddressBook();
                ResyncSelectedItems();
            }
            finally
            {
                internalChange = false;
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // The empty text raises TextChanged below the threshold, which cancels the search and
            // reloads. Refocusing keeps ClearButton visible through GotFocus.
            SearchField.Text = "";
            SearchField.Focus();
        }

        private void SearchField_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchFocusedImage;
            ClearButton.Visibility = Visibility.Visible;
        }

        private async void SearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchImage;
            // Yields once so focus has moved before it is checked. If focus went to ClearButton,
            // the button stays visible for its click.
            await Task.Delay(1);
            if (!ClearButton.IsFocused && string.IsNullOrEmpty(SearchField.Text))
            {
                ClearButton.Visibility = Visibility.Collapsed;
            }
        }

        public object SelectedItems
        {
            // The live selected-items collection of the list, exposed as object.
            get { return ItemsControl.SelectedItems; }
        }

        public bool IsBusyOverride
        {
            // False while no view model is set. Otherwise true when either the view model or the
            // control's search is busy.
            get => ViewModel != null && (ViewModel.IsBusy || isBusyOverride);
            set
            {
                if (isBusyOverride != value)
                {
                    isBusyOverride = value;
                    OnPropertyChanged(nameof(IsBusyOverride));
                }
            }
        }

        /// <summary>
        /// A string to display while the loading indicator is active.
        /// </summary>
        public string BusyMessage
        {
            get => (string)GetValue(BusyMessageProperty);
            set => SetValue(BusyMessageProperty, value);
        }

        public ObservableCollection<ContactViewModel> Contacts
        {
            get => contacts;
            // Moves the CollectionChanged handler from the old list to the new one. The removal
            // before the addition keeps one subscription alongside the one made in Loaded.
            set
            {
                if (contacts != null)
                {
                    contacts.CollectionChanged -= ShareContacts_CollectionChanged;
                }

                contacts = value;

                if (contacts != null)
                {
                    contacts.CollectionChanged -= ShareContacts_CollectionChanged;
                    contacts.CollectionChanged += ShareContacts_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Caller edits to Contacts are mirrored into the list selection, except during the
        /// control's own reloads.
        /// </summary>
        private void ShareContacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (internalChange)
            {
                return;
            }

            ResyncSelectedItems();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private AddressListType selectedAddressListType = AddressListType.Personal;
        public AddressListType SelectedAddressListType
        {
            get => selectedAddressListType;
            // Only AddressBook_SelectionChanged assigns this value.
            private set
            {
                if (!selectedAddressListType.Equals(value))
                {
                    selectedAddressListType = value;
                    OnPropertyChanged(nameof(SelectedAddressListType));
                }
            }
        }

        /// <summary>
        /// Runs only on an actual value change. Before the view model exists it returns, and
        /// LoadAsync applies HideGroups later. Setting it to false appends a new Group entry to
        /// AddressBooks.
        /// </summary>
        private static void HideGroups_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ContactSelectorControl)d;

            if (control.ViewModel == null)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                control.ViewModel.AddressBooks.Remove(b => b.AddressBookType == AddressListType.Group);
            }
            else
            {
                control.ViewModel.AddressBooks.Add(new AddressBookDropdownItem(AddressListType.Group, AppResources.AddressBook_Groups));
            }
        }

        public bool HideGroups
        {
            get { return (bool)GetValue(HideGroupsProperty); }
            set { SetValue(HideGroupsProperty, value); }
        }
    }
}
