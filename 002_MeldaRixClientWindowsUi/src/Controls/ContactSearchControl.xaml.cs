/*
 * Runs a debounced contact search for a share dialog and shows the results in a selectable list,
 * whose picks mark contacts as selected. Load stores the share target and resolves the address
 * book view model, which becomes the DataContext. Typing three or more characters while the user
 * is connected runs GetSearchResultsAsync through a DelayedTask; that method refills the view
 * model's CurrentCollection. The collection-changed handler then copies CurrentCollection into the
 * list on the UI thread. CancelSearch, selection changes and the clear button hide the results
 * again, and the shared internalChange and searchCancelled flags keep an in-flight or self-caused
 * update from acting as a user choice.
 */
using System;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using AutoNotifier;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Util.Extensions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for ContactSearchControl.xaml
    /// </summary>
    public partial class ContactSearchControl : UserControl, IAutoNotifier, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the first adorner taken off the search field by RemoveAdorner, so AddAdorner can
        /// put that same instance back later.
        /// </summary>
        Adorner searchFieldAdorner;
        ShareBaseViewModel targetViewModel;
        SfWindowsItemViewModel targetItem;
        bool isBusyOverride;
        /// <summary>
        /// Search icon shown while the field has focus; searchImage is swapped in when focus
        /// leaves.
        /// </summary>
        readonly DrawingImage searchFocusedImage = SvgImage.FromUri(ImageResources.SearchDark);
        readonly DrawingImage searchImage = SvgImage.FromUri(ImageResources.Search);
        readonly Lazy<IAppService> appService;
        readonly Lazy<IIdentityService> identityService;
        readonly DelayedTask searchTask;
        readonly Lazy<IUIDispatcherService> dispatcherService;
        string noResultsPromptText;
        Visibility noResultsPromptVisibility;
        /// <summary>
        /// True while this control changes the collection or switches address books, so
        /// ItemsControl_OnSelectionChanged ignores the selection events that change raises.
        /// </summary>
        bool internalChange;
        /// <summary>
        /// Read after the awaited contact fetch resumes. Once CancelSearch sets it, results that
        /// arrive late are dropped instead of replacing the default address book.
        /// </summary>
        volatile bool searchCancelled;

        /// <summary>
        /// Defaults to the loading text from AppResources until a host sets another message.
        /// </summary>
        public static readonly DependencyProperty BusyMessageProperty =
            DependencyProperty.Register("BusyMessage", typeof (string), typeof (ContactSearchControl),
                new FrameworkPropertyMetadata(AppResources.ContactsLoading));

        public static readonly DependencyProperty ShowAddressBookProperty =
            DependencyProperty.Register("ShowAddressBook", typeof (bool), typeof (ContactSearchControl),
                new PropertyMetadata(true));

        /// <summary>
        /// Set to true only by the collection-changed handler. Cancel, clear, selection and unload
        /// all reset it to false.
        /// </summary>
        public static readonly DependencyProperty HasSearchResultsProperty =
            DependencyProperty.Register("HasSearchResults", typeof (bool), typeof (ContactSearchControl),
                new PropertyMetadata(false));

        public ContactSearchControl()
        {
            // The handlers are attached before InitializeComponent. The three services are
            // resolved lazily, on first use, not here.
            Loaded += ContactSearchControl_Loaded;
            Unloaded += ContactSearchControl_Unloaded;
            InitializeComponent();
            appService = new Lazy<IAppService>(() => { return ServiceLocator.Current.GetInstance<IAppService>(); });
            identityService =
                new Lazy<IIdentityService>(() => { return ServiceLocator.Current.GetInstance<IIdentityService>(); });
            dispatcherService =
                new Lazy<IUIDispatcherService>(() => { return ServiceLocator.Current.GetInstance<IUIDispatcherService>(); });
            // Every qualifying text change calls searchTask.Run, and the search itself runs as
            // GetSearchResultsAsync through this DelayedTask.
            searchTask = new DelayedTask(GetSearchResultsAsync, 500, true, Ioc.DispatcherService);
        }

#region Event Handlers

        void ContactSearchControl_Loaded(object sender, RoutedEventArgs routedEventArgs)
        {
            ItemsControl.SelectionChanged += ItemsControl_OnSelectionChanged;

            if (ViewModel != null)
            {
                // Removing the handler before adding it keeps one subscription, even when Loaded
                // fires again or Load was called earlier.
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
          
            // The control starts with both the result panel and the no-matches prompt hidden.
            HideResultsVisuals();
        }

        void ContactSearchControl_Unloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if(ViewModel != null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            ItemsControl.SelectionChanged -= ItemsControl_OnSelectionChanged;
            HasSearchResults = false;
        }
#endregion


        /// <summary>
        /// IsBusyOverride reads ViewModel.IsBusy, so a change to IsBusy is passed on as a change to
        /// IsBusyOverride for bindings to re-read.
        /// </summary>
        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsBusy")
            {
                OnPropertyChanged("IsBusyOverride");
            }
        }

        /// <summary>
        /// Must run before any search, because it sets ViewModel; the search and cancel paths read
        /// ViewModel and CurrentCollection from here on.
        /// </summary>
        public void Load(ShareBaseViewModel targetViewModel, SfWindowsItemViewModel targetItem)
        {
            TargetViewModel = targetViewModel;
            TargetItem = targetItem;
            SearchResultsPanel.Visibility = Visibility.Hidden;

            // Key yields a new GUID on each read, so each call passes the locator a different key.
            ViewModel = (WindowsAddressBookViewModel) ServiceLocator.Current.GetInstance<AddressBookViewModel>(Key);
            // The unsubscribe-then-subscribe pair keeps repeated Load calls from attaching the
            // handler twice.
            ViewModel.CurrentCollection.CollectionChanged -= ViewModelCurrentCollection_CollectionChanged;
            ViewModel.CurrentCollection.CollectionChanged += ViewModelCurrentCollection_CollectionChanged;
        }

        public WindowsAddressBookViewModel ViewModel
        {
            get { return DataContext as WindowsAddressBookViewModel; }
            set { DataContext = value; }
        }

        public ShareBaseViewModel TargetViewModel
        {
            get { return targetViewModel; }
            set
            {
                if (targetViewModel == value)
                {
                    return;
                }
                targetViewModel = value;
                OnPropertyChanged("TargetViewModel");
            }
        }

        public SfWindowsItemViewModel TargetItem
        {
            get { return targetItem; }
            private set
            {
                if (targetItem == value)
                {
                    return;
                }
                targetItem = value;
                OnPropertyChanged("TargetItem");
            }
        }

        public string Key
        {
            get { return Guid.NewGuid().ToString(); }
        }

        void ViewModelCurrentCollection_CollectionChanged(object sender,
            NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Refills the list on the UI thread from a snapshot of CurrentCollection. A contact is
            // marked IsAdded when it is already selected or already in TargetItem's ACL. For
            // example, an unselected contact that is absent from the ACL gets IsAdded = false.
            dispatcherService.Value.CheckBeginInvokeOnUI(() =>
            {
                var newValue = ViewModel.CurrentCollection.ToList();
                newValue.AsParallel().ForAll(cvm => cvm.IsAdded = cvm.IsSelected || cvm.IsInItemAcl(TargetItem));
                ItemsControl.Items.ReplaceWithRange(newValue);
            });

            HasSearchResults = ItemsControl.Items.Count > 0;
        }

        public bool IsBusyOverride
        {
            // Busy when this control's own search is running, or when the view model itself
            // reports busy. If ViewModel is null, only the local flag counts.
            get { return isBusyOverride || ViewModel?.IsBusy == true; }
            set
            {
                if (isBusyOverride == value)
                {
                    return;
                }
                isBusyOverride = value;
                OnPropertyChanged("IsBusyOverride");
            }
        }

        public string BusyMessage
        {
            get { return (string)GetValue(BusyMessageProperty); }
            set { SetValue(BusyMessageProperty, value); }
        }

        public string NoResultsPromptText
        {
            get { return noResultsPromptText; }
            set
            {
                if (noResultsPromptText == value)
                {
                    return;
                }
                noResultsPromptText = value;
                OnPropertyChanged("NoResultsPromptText");
            }
        }

        public Visibility NoResultsPromptVisibility
        {
            get { return noResultsPromptVisibility; }
            set
            {
                if (noResultsPromptVisibility.Equals(value))
                {
                    return;
                }
                noResultsPromptVisibility = value;
                OnPropertyChanged("NoResultsPromptVisibility");
            }
        }

        void SearchField_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchFocusedImage;
            ClearButton.Visibility = Visibility.Visible;
        }

        async void SearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchImage;
            // Yields once before checking, so a focus move to ClearButton has taken effect. The
            // clear button hides only when it did not get focus and the field is empty.
            await Task.Delay(1);
            if (!ClearButton.IsFocused && string.IsNullOrEmpty(SearchField.Text))
            {
                ClearButton.Visibility = Visibility.Hidden;
            }
        }

        void SearchField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The no-matches text is rebuilt on every keystroke, so it always quotes the current
            // query.
            NoResultsPromptText = string.Format(AppResources.ContactsSearch_NoMatches, SearchField.Text);
            // A query shorter than three characters, or a disconnected user, cancels the search.
            // For example, "ab" cancels, while "abc" clears searchCancelled and starts a search.
            if (SearchField.Text.Length < 3 || !appService.Value.UserConnectionService.IsUserConnected)
            {
                CancelSearch();
            }
            else
            {
                searchCancelled = false;
                VisualStateManager.GoToState(this, SearchState.Name, true);
                searchTask.Run();
            }
        }

        async Task GetSearchResultsAsync()
        {
            try
            {
                // The text is checked again here because it may have shrunk after this run was
                // scheduled.
                if (SearchField.Text.Length < 3)
                {
                    CancelSearch();
                    return;
                }
                IsBusyOverride = true;
                // Raised before the fetch and lowered in finally, so the clear and refill below
                // cannot be treated as a user selection.
                internalChange = true;
                var results = await ViewModel?.ContactService.GetAllContactsAsync(SearchField.Text);
                if (!searchCancelled)
                {
                    // CurrentCollection is cleared, then refilled. Each change raises
                    // CollectionChanged, which repopulates ItemsControl.
                    ViewModel.CurrentCollection.Clear();
                    ViewModel.CurrentCollection.AddRange(results);
                    // Exactly one of the result panel and the no-matches prompt is visible after a
                    // search that was not cancelled.
                    if (ViewModel.CurrentCollection.Any())
                    {
                        NoResultsPromptVisibility = Visibility.Hidden;
                        SearchResultsPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        NoResultsPromptVisibility = Visibility.Visible;
                        SearchResultsPanel.Visibility = Visibility.Hidden;
                    }
                }

            }
            catch(Exception e)
            {
                // An exception is reported only while the connection is up. Otherwise it is
                // dropped, and finally still resets both flags.
                if(appService.Value.ConnectionService.IsConnected())
                {
                    appService.Value.ReportingService.HandledException(e);
                }
            }
            finally
            {
                internalChange = false;
                IsBusyOverride = false;
            }
        }

        /// <summary>
        /// Hides the results and sets searchCancelled before cancelling the pending run, so a fetch
        /// already awaiting sees the flag when it resumes. Afterwards it switches the view model
        /// back to the AllWithGroup address book.
        /// </summary>
        void CancelSearch()
        {
            HideResultsVisuals();
            searchCancelled = true;
            searchTask.CancelExisting();
            VisualStateManager.GoToState(this, NormalState.Name, true);
            // The switch is started without being awaited, so internalChange covers only its
            // synchronous part.
            internalChange = true;
            ViewModel?.SwitchAddressBookAsync(AddressListType.AllWithGroup).Forget();
            internalChange = false;
            HasSearchResults = false;
        }

        void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the field raises TextChanged, and for text shorter than three characters
            // that path calls CancelSearch.
            SearchField.Clear();
            SearchField.Focus();
            HideResultsVisuals();
            HasSearchResults = false;
        }

        void HideResultsVisuals()
        {
            NoResultsPromptVisibility = Visibility.Hidden;
            SearchResultsPanel.Visibility = Visibility.Hidden;
        }

        void ItemsControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is type-checked. The handler reacts just to user picks of
            // ContactViewModel entries, not to changes made while internalChange is set.
            if (internalChange) return;
            if (e?.AddedItems == null || e.AddedItems.Count < 1 || !(e.AddedItems[0] is ContactViewModel))
            {
                return;
            }
            // Marks every added contact as selected, then closes the result list as one step on
            // the UI thread.
            dispatcherService.Value.CheckBeginInvokeOnUI(() =>
            {
                foreach (var item in e.AddedItems.Cast<ContactViewModel>())
                {
                    item.IsSelected = true;
                }
                HideResultsVisuals();
                HasSearchResults = false;
            });
        }

        public bool ShowAddressBook
        {
            get { return (bool) GetValue(ShowAddressBookProperty); }
            set { SetValue(ShowAddressBookProperty, value); }
        }

        void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the full address book on the target's contacts, owned by the nearest enclosing
            // BaseWindow.
            WindowManager.Show(() => new AddressBookWindow(TargetViewModel.Contacts, false), false, this.GetVisualParent<BaseWindow>());
        }

        void CreateNewUserButton_OnClick(object sender, RoutedEventArgs e)
        {
            // User doesn't exist, so create a temporary contactvm and let the user fill it out with real data
            // We really never store this, or keep it beyond this control lifespan, but needed for cohesiveness with existing window's design
            var contactVm = new ContactViewModel(Guid.NewGuid().ToString(), TargetViewModel.AppService,
                Ioc.Messenger, Ioc.DispatcherService, identityService.Value);
            // Load is called on the window that WindowManager.Show returns.
            WindowManager.Show(() => new CreateUserWindow(contactVm), false, this.GetVisualParent<BaseWindow>()).Load();
        }

        public bool HasSearchResults
        {
            get { return (bool)GetValue(HasSearchResultsProperty); }
            set { SetValue(HasSearchResultsProperty, value); }
        }

#region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local before the null check, so the null check and the invoke
        /// use the same delegate.
        /// </summary>
        public void OnPropertyChanged(string name = null)
        {
            var propertyChanged = PropertyChanged;
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

#endregion

        /// <summary>
        /// Only the first adorner on SearchField is stored and removed. If the field has none,
        /// searchFieldAdorner keeps its earlier value.
        /// </summary>
        public void RemoveAdorner()
        {
            var layer = AdornerLayer.GetAdornerLayer(SearchField);
            var adorners = layer.GetAdorners(SearchField);
            if (adorners == null)
            {
                return;
            }
            var adorner = adorners[0];
            searchFieldAdorner = adorner;
            layer.Remove(adorner);
        }

        /// <summary>
        /// Does nothing until RemoveAdorner has stored an adorner. The ContainsElement check stops
        /// the same adorner from being added twice.
        /// </summary>
        public void AddAdorner()
        {
            if (searchFieldAdorner == null)
            {
                return;
            }
            var layer = AdornerLayer.GetAdornerLayer(SearchField);
            if (!layer.ContainsElement(searchFieldAdorner))
            {
                layer.Add(searchFieldAdorner);
            }
        }
    }
}
