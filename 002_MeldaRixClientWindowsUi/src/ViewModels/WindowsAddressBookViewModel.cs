/*
 * Extends the shared address book view model with a dropdown for switching among personal, shared
 * and group lists. SwitchAddressBookAsync keeps AddressBooks holding only the lists not currently
 * shown and selects the chosen one. It loads that list's contacts through the base class only when
 * the cached collection is null or empty, then points CurrentCollection at it, keeping IsBusy set
 * meanwhile. LoadAsync opens the personal list, and Reset also drops the current collection and
 * clears filter results.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
	public class WindowsAddressBookViewModel : AddressBookViewModel
	{
		public ObservableCollection<AddressBookDropdownItem> AddressBooks { get; } =
			new ObservableCollection<AddressBookDropdownItem>();

		/// <summary>
		/// The three fixed entries, with names read from resources once per instance; AddressBooks
		/// and SelectedAddressBook always refer to these same instances.
		/// </summary>
		private AddressBookDropdownItem[] AvailableAddressBooks { get; } = {
			new AddressBookDropdownItem(AddressListType.Personal, AppResources.AddressBook_Personal),
			new AddressBookDropdownItem(AddressListType.Shared, AppResources.AddressBook_Shared),
			new AddressBookDropdownItem(AddressListType.Group, AppResources.AddressBook_Groups)
		};

		public WindowsAddressBookViewModel(IAppService appService, GalaSoft.MvvmLight.Messaging.IMessenger messenger, IContactService contactService, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService) 
			: base(appService, messenger, contactService, vmService, dispatcherService, identityService)
		{
			// Resolved from the service locator, not taken from the contactService argument, which
			// goes only to the base constructor.
			ContactService = ServiceLocator.Current.GetInstance<IContactService>();
		}

		public IContactService ContactService { get; }

		private AddressBookDropdownItem _selectedAddressBook;
		public AddressBookDropdownItem SelectedAddressBook
		{
			get
			{
				return _selectedAddressBook;
			}
			set
			{
				if (_selectedAddressBook != value)
				{
					_selectedAddressBook = value;
					this.OnPropertyChanged(nameof(SelectedAddressBook));
				}
			}
		}

		/// <summary>
		/// Initial load simply switches to the personal list, so it behaves exactly like choosing
		/// Personal in the dropdown.
		/// </summary>
		public Task LoadAsync()
		{
			return SwitchAddressBookAsync(AddressListType.Personal);
		}

		public async Task SwitchAddressBookAsync(AddressListType type)
		{
			IsBusy = true;
			try
			{
				// The dropdown source is synced to every entry except the chosen type, so
				// switching to Shared leaves Personal and Group to choose from.
				AddressBooks.SyncWith(AvailableAddressBooks.Where(i => i.AddressBookType != type));

				// Null for a type not in the array, which is also the case that reaches the
				// default branch below.
				SelectedAddressBook = AvailableAddressBooks.FirstOrDefault(i => i.AddressBookType == type);

				switch (type)
				{
					case AddressListType.Personal:
						// A loaded list is reused across switches; a list that is still empty
						// after loading is fetched again on each switch.
						if (PersonalContacts.IsNullOrEmpty())
							await ExecuteLoadPersonalContactsAsync(CancellationToken.None);
						CurrentCollection = PersonalContacts;
						break;
					case AddressListType.Shared:
						if (SharedContacts.IsNullOrEmpty())
							await ExecuteLoadSharedContactsAsync(CancellationToken.None);
						CurrentCollection = SharedContacts;
						break;
					case AddressListType.Group:
						if (DistributionGroups.IsNullOrEmpty())
							await ExecuteLoadDistributionGroupsAsync(CancellationToken.None);
						CurrentCollection = DistributionGroups;
						break;
					default:
						// Clears the current collection in place instead of replacing it, so
						// whichever list was shown last is emptied.
						CurrentCollection.Clear();
						break;
				}
			}
			finally
			{
				// Cleared whether the load succeeds or throws.
				IsBusy = false;
			}
		}

		public override void Reset()
		{
			base.Reset();
			// Dropped after base.Reset so the next switch assigns a fresh current collection.
			CurrentCollection = null;
			FilterResults.Clear();
		}
	}

	/// <summary>
	/// Immutable pair of list type and display name for one dropdown entry; equality is by
	/// reference, so the SelectedAddressBook change check compares the instances from
	/// AvailableAddressBooks.
	/// </summary>
	public class AddressBookDropdownItem
	{
		public AddressListType AddressBookType { get; }
		public string Name { get; }

		public AddressBookDropdownItem(AddressListType type, string name)
		{
			AddressBookType = type;
			Name = name;
		}
	}
}
