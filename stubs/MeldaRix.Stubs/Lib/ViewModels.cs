// Stand-in for the product's shared view models (MeldaRix.Client.ViewModels), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels.Services;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// A view model registered under a key in the view-model service.
    /// </summary>
    public abstract class KeyedViewModelBase : SFViewModelBase
    {
        protected KeyedViewModelBase(string key, IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class ContactViewModel : KeyedViewModelBase
    {
        private string firstName;
        private string lastName;
        private string email;
        private string company;
        private bool requireCompanyInfo;
        private MeldaRix.Api.Client.Models.Contact contact;
        private bool isSelected;
        private bool isAdded;
        private bool addToPersonalAddressBook;
        private bool requireAllInformation;
        private bool isRequiredInformationComplete;

        public ContactViewModel(string key, IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(key, appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// This contact as a participant of a new workflow, with the given role; the participant
        /// has not answered yet.
        /// </summary>
        public MeldaRix.Api.Client.Models.WorkflowParticipant ToWorkflowParticipant(MeldaRix.Api.Client.Models.WorkflowRole role)
        {
            var principal = Contact ?? new MeldaRix.Api.Client.Models.Contact
            {
                FirstName = FirstName,
                LastName = LastName,
                Email = Email,
            };
            return new MeldaRix.Api.Client.Models.WorkflowParticipant
            {
                Principal = principal,
                Role = role,
                Status = MeldaRix.Api.Client.Models.WorkflowStatus.InProgress,
            };
        }

        /// <summary>
        /// The contact shown; setting it copies its name, e-mail and company into the editable fields.
        /// </summary>
        public MeldaRix.Api.Client.Models.Contact Contact
        {
            get => contact;
            set
            {
                if (Set(ref contact, value) && value != null)
                {
                    FirstName = value.FirstName;
                    LastName = value.LastName;
                    Email = value.Email;
                    Company = value.Company;
                }
            }
        }

        public string FirstName
        {
            get => firstName;
            set => Set(ref firstName, value);
        }

        public string LastName
        {
            get => lastName;
            set => Set(ref lastName, value);
        }

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        public string Company
        {
            get => company;
            set => Set(ref company, value);
        }

        public bool RequireCompanyInfo
        {
            get => requireCompanyInfo;
            set => Set(ref requireCompanyInfo, value);
        }

        public string FullName => string.Join(" ", new[] { FirstName, LastName }).Trim();

        /// <summary>
        /// A change is announced with ContactSelectedMessage, which the windows that collect contacts listen to.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (Set(ref isSelected, value))
                {
                    MessengerInstance.Send(new Messages.ContactSelectedMessage(this));
                }
            }
        }

        /// <summary>
        /// True when the contact is already among the recipients.
        /// </summary>
        public bool IsAdded
        {
            get => isAdded;
            set => Set(ref isAdded, value);
        }

        public bool AddToPersonalAddressBook
        {
            get => addToPersonalAddressBook;
            set => Set(ref addToPersonalAddressBook, value);
        }

        /// <summary>
        /// When set, first name, last name and e-mail (and company if RequireCompanyInfo) must be given.
        /// </summary>
        public bool RequireAllInformation
        {
            get => requireAllInformation;
            set
            {
                if (Set(ref requireAllInformation, value))
                {
                    ComputeRequiredInformationComplete();
                }
            }
        }

        public bool IsRequiredInformationComplete
        {
            get => isRequiredInformationComplete;
            private set => Set(ref isRequiredInformationComplete, value);
        }

        /// <summary>
        /// Runs instead of the usual contact creation when set (e.g. by an overlay that creates the contact itself).
        /// </summary>
        public Action CreateContactOverride { get; set; }

        /// <summary>
        /// The id that tells contacts apart: the contact's id, else its e-mail, else the key.
        /// </summary>
        public string ViewModelId()
        {
            if (!string.IsNullOrEmpty(Contact?.Id))
            {
                return Contact.Id;
            }

            var address = Contact?.Email ?? Email;
            return string.IsNullOrEmpty(address) ? Key : address.ToLowerInvariant();
        }

        public void ComputeRequiredInformationComplete()
        {
            var mail = Contact?.Email ?? Email;
            if (!RequireAllInformation)
            {
                IsRequiredInformationComplete = !string.IsNullOrWhiteSpace(mail);
                return;
            }

            IsRequiredInformationComplete = !string.IsNullOrWhiteSpace(mail)
                && !string.IsNullOrWhiteSpace(Contact?.FirstName ?? FirstName)
                && !string.IsNullOrWhiteSpace(Contact?.LastName ?? LastName)
                && (!RequireCompanyInfo || !string.IsNullOrWhiteSpace(Contact?.Company ?? Company));
        }
    }

    /// <summary>
    /// One entry of a folder's access list: the principal, its rights, and the commands to notify
    /// or remove it.
    /// </summary>
    public class AccessControlViewModel : KeyedViewModelBase
    {
        private MeldaRix.Api.Client.Models.AccessControl accessControl;
        private ContactViewModel contactViewModel;
        private bool isOwner;
        private string message;
        private bool recursive;
        private bool notifyUser;

        public AccessControlViewModel(string key, IAppService appService, IMessenger messenger, IViewModelService vmService, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(key, appService, messenger, dispatcherService, identityService)
        {
            ViewModelService = vmService;
            NotifyUsersCommand = new RelayCommand<MeldaRix.Api.Client.Models.Folder>(NotifyUsers, folder => folder != null && AccessControl?.Principal != null);
            DeleteAccessControlCommand = new RelayCommand(DeleteAccessControl, () => AccessControl != null && !IsOwner);
            UpdateFolderOptionsCommand = new RelayCommand<MeldaRix.Api.Client.Models.Folder>(UpdateFolderOptions, folder => folder != null && AccessControl != null);
        }

        protected IViewModelService ViewModelService { get; }

        public MeldaRix.Api.Client.Models.AccessControl AccessControl
        {
            get => accessControl;
            set
            {
                if (Set(ref accessControl, value))
                {
                    RaisePropertyChanged(nameof(IsSuperUsersGroup));
                    RaisePropertyChanged(nameof(IsSuperUser));
                    NotifyUsersCommand.RaiseCanExecuteChanged();
                    DeleteAccessControlCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The entry's rights, edited in place on AccessControl; each change is announced under its own name.
        /// </summary>
        public bool? CanView { get => AccessControl?.CanView; set { AccessControl.CanView = value; RaisePropertyChanged(); } }
        public bool? CanDownload { get => AccessControl?.CanDownload; set { AccessControl.CanDownload = value; RaisePropertyChanged(); } }
        public bool? CanUpload { get => AccessControl?.CanUpload; set { AccessControl.CanUpload = value; RaisePropertyChanged(); } }
        public bool? CanDelete { get => AccessControl?.CanDelete; set { AccessControl.CanDelete = value; RaisePropertyChanged(); } }
        public bool? CanManagePermissions { get => AccessControl?.CanManagePermissions; set { AccessControl.CanManagePermissions = value; RaisePropertyChanged(); } }
        public bool? NotifyOnUpload { get => AccessControl?.NotifyOnUpload; set { AccessControl.NotifyOnUpload = value; RaisePropertyChanged(); } }
        public bool? NotifyOnDownload { get => AccessControl?.NotifyOnDownload; set { AccessControl.NotifyOnDownload = value; RaisePropertyChanged(); } }

        public ContactViewModel ContactViewModel
        {
            get => contactViewModel;
            private set => Set(ref contactViewModel, value);
        }

        public MeldaRix.Api.Client.Models.Folder Folder { get; set; }

        /// <summary>
        /// The signed-in user's own entry on the same folder.
        /// </summary>
        public MeldaRix.Api.Client.Models.AccessControl CurrentUserAccessControl { get; set; }

        public bool IsOwner
        {
            get => isOwner;
            set
            {
                if (Set(ref isOwner, value))
                {
                    DeleteAccessControlCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The account's super-user group (its id starts with "g" and its name says so).
        /// </summary>
        public bool IsSuperUsersGroup => AccessControl?.Principal is MeldaRix.Api.Client.Models.Group g
            && (g.Name ?? string.Empty).IndexOf("super user", StringComparison.OrdinalIgnoreCase) >= 0;

        public bool IsSuperUser => AccessControl?.Principal is MeldaRix.Api.Client.Models.User u
            && u.Roles != null && u.Roles.Any(r => r != null && r.ToString() == nameof(MeldaRix.Api.Client.Models.UserRole.Super));

        public bool NotifyUser
        {
            get => notifyUser;
            set => Set(ref notifyUser, value);
        }

        /// <summary>
        /// The text of the notification the NotifyUsersCommand sends.
        /// </summary>
        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        /// <summary>
        /// Whether a removal applies to the subfolders too.
        /// </summary>
        public bool Recursive
        {
            get => recursive;
            set => Set(ref recursive, value);
        }

        public RelayCommand<MeldaRix.Api.Client.Models.Folder> NotifyUsersCommand { get; }

        public RelayCommand DeleteAccessControlCommand { get; }

        /// <summary>
        /// Applies the entry's edited rights to the given folder (and, with Recursive, to the
        /// folder's subfolders) and reports it with an UpdateAccessControlCompleteMessage.
        /// </summary>
        public RelayCommand<MeldaRix.Api.Client.Models.Folder> UpdateFolderOptionsCommand { get; }

        /// <summary>
        /// Copies the rights of another entry (used when a user's access is cloned).
        /// </summary>
        public void CopyAccessControl(AccessControlViewModel other)
        {
            if (other?.AccessControl == null)
            {
                return;
            }

            var source = other.AccessControl;
            AccessControl = new MeldaRix.Api.Client.Models.AccessControl
            {
                Item = AccessControl?.Item ?? source.Item,
                Principal = AccessControl?.Principal,
                CanUpload = source.CanUpload,
                CanDownload = source.CanDownload,
                CanView = source.CanView,
                CanDelete = source.CanDelete,
                CanManagePermissions = source.CanManagePermissions,
                NotifyOnUpload = source.NotifyOnUpload,
                NotifyOnDownload = source.NotifyOnDownload,
                IsOwner = false,
            };
            NotifyUser = other.NotifyUser;
        }

        /// <summary>
        /// Builds the contact view model of the entry's principal.
        /// </summary>
        public void PrincipalToContact(IViewModelService vmService)
        {
            var principal = AccessControl?.Principal;
            if (principal == null)
            {
                ContactViewModel = null;
                return;
            }

            var user = principal as MeldaRix.Api.Client.Models.User;
            var contact = principal as MeldaRix.Api.Client.Models.Contact ?? new MeldaRix.Api.Client.Models.Contact
            {
                Id = principal.Id,
                Name = principal.Name,
                Email = principal.Email,
                Username = principal.Username,
                Domain = principal.Domain,
                FirstName = user?.FirstName,
                LastName = user?.LastName,
                Company = user?.Company,
                IsDistributionGroup = principal is MeldaRix.Api.Client.Models.Group,
            };
            ContactViewModel = new ContactViewModel(principal.Id ?? Key, AppService, MessengerInstance, DispatcherService, IdentityService) { Contact = contact };
        }

        private async void NotifyUsers(MeldaRix.Api.Client.Models.Folder folder)
        {
            var principal = AccessControl.Principal;
            var notification = new MeldaRix.Api.Client.Models.AccessControlsNotificationParams { UserIds = new List<string> { principal.Id ?? principal.Email }, CustomMessage = Message };
            if (await SafeActionExecute(() => AppService.MeldaRixClient.AccessControls.NotifyUsers(folder.url, notification).ExecuteAsync(), null))
            {
                AppService?.LoggingService?.Info($"Notified {principal.Email} of access to {folder.Name}");
            }
        }

        private async void UpdateFolderOptions(MeldaRix.Api.Client.Models.Folder folder)
        {
            // The call and its message go after the caller's current step, as a server's answer comes,
            // so a window's loop over its rows sends every row before it handles the first answer.
            await Task.Yield();
            AccessControl.Item = folder;
            Folder = folder;
            if (await SafeActionExecute(async () => AccessControl = await AppService.MeldaRixClient.AccessControls.CreateByItem(folder.url, AccessControl, Recursive).ExecuteAsync(), null))
            {
                AppService?.LoggingService?.Info($"Updated access of {AccessControl.Principal?.Email} to {folder.Name} (subfolders: {Recursive})");
                MessengerInstance.Send(new MeldaRix.Client.ViewModels.Messages.UpdateAccessControlCompleteMessage(this));
            }
        }

        private async void DeleteAccessControl()
        {
            await Task.Yield();
            if (await SafeActionExecute(() => AppService.MeldaRixClient.AccessControls.Delete(AccessControl.url).ExecuteAsync(), null))
            {
                MessengerInstance.Send(new MeldaRix.Client.ViewModels.Messages.AccessControlDeletedMessage(this));
                ViewModelService?.Unregister(this);
            }
        }
    }

    public class AddressBookViewModel : SFViewModelBase
    {
        public AddressBookViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ContactService = contactService;
            ViewModelService = vmService;
        }

        private System.Collections.ObjectModel.ObservableCollection<ContactViewModel> currentCollection = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();

        protected IContactService ContactService { get; }

        protected IViewModelService ViewModelService { get; }

        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> PersonalContacts { get; } = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();

        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> SharedContacts { get; } = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();

        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> DistributionGroups { get; } = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();

        /// <summary>
        /// The address book list shown now (one of the three lists, or a search result).
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> CurrentCollection
        {
            get => currentCollection;
            set => Set(ref currentCollection, value);
        }

        /// <summary>
        /// The contacts matching the last filter.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> FilterResults { get; } = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();

        protected Task ExecuteLoadPersonalContactsAsync(System.Threading.CancellationToken cancellationToken)
        {
            return LoadAsync(AddressListType.Personal, PersonalContacts, cancellationToken);
        }

        protected Task ExecuteLoadSharedContactsAsync(System.Threading.CancellationToken cancellationToken)
        {
            return LoadAsync(AddressListType.Shared, SharedContacts, cancellationToken);
        }

        protected Task ExecuteLoadDistributionGroupsAsync(System.Threading.CancellationToken cancellationToken)
        {
            return LoadAsync(AddressListType.Group, DistributionGroups, cancellationToken);
        }

        public override void Reset()
        {
            base.Reset();
            PersonalContacts.Clear();
            SharedContacts.Clear();
            DistributionGroups.Clear();
        }

        private async Task LoadAsync(AddressListType type, ICollection<ContactViewModel> target, System.Threading.CancellationToken cancellationToken)
        {
            var service = ContactService ?? (CommonServiceLocator.ServiceLocator.IsLocationProviderSet ? CommonServiceLocator.ServiceLocator.Current.GetInstance<IContactService>() : null);
            if (service == null)
            {
                return;
            }

            var contacts = (await service.GetMeldaRixContactsAsync(type, string.Empty)).ToList();
            cancellationToken.ThrowIfCancellationRequested();
            target.Clear();
            foreach (var contact in contacts)
            {
                target.Add(contact);
            }

            IsLoaded = true;
        }
    }

    public class SettingsViewModel : SFViewModelBase
    {
        private bool isLoadingSettings;

        public SettingsViewModel(IAppService appService, IMessenger messenger, ICredentialStorageProvider credentialStorage, ILocalUserService localUserService, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            CredentialStorage = credentialStorage;
            LocalUserService = localUserService;
        }

        protected ICredentialStorageProvider CredentialStorage { get; }

        protected ILocalUserService LocalUserService { get; }

        /// <summary>
        /// The signed-in user's email: the account user's, else the local record's user name.
        /// </summary>
        public string Email => IdentityService?.AppUser?.Email ?? IdentityService?.LocalUser?.Username;

        /// <summary>
        /// Reads the signed-in user's local record into the identity service.
        /// </summary>
        public async Task LoadAsync()
        {
            if (isLoadingSettings)
            {
                return;
            }

            isLoadingSettings = true;
            IsBusy = true;
            try
            {
                if (LocalUserService != null && IdentityService != null && IdentityService.LocalUser == null)
                {
                    IdentityService.LocalUser = await LocalUserService.GetLastLoggedInUserAsync();
                }

                UpdateLocalUserProperties();
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
                isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Writes the signed-in user's local record (with the settings kept in it) back to the
        /// local user store.
        /// </summary>
        public async Task SaveSettingsAsync()
        {
            if (LocalUserService == null || IdentityService?.LocalUser == null)
            {
                return;
            }

            IsBusy = true;
            try
            {
                IdentityService.LocalUser = await LocalUserService.UpdateUserAsync(IdentityService.LocalUser);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Writes the shared settings into the local user. The shared settings hold none of their
        /// own (the e-mail is read from the user), so only the subclasses' values are written; the
        /// settings window calls this on every change, so it raises none.
        /// </summary>
        public void UpdateLocalUserProperties()
        {
        }
    }

    /// <summary>
    /// Checks a file out (locks it for the signed-in user), checks it back in, or discards the
    /// check-out, reporting each outcome through its event and message.
    /// </summary>
    public class CheckInCheckOutViewModel : SFViewModelBase
    {
        private MeldaRix.Api.Client.Models.File file;

        public CheckInCheckOutViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, ICapabilityService capabilityService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            CapabilityService = capabilityService;
            CheckOutCommand = new AsyncRelayCommand(CheckOutAsync, () => File != null && File.LockedBy == null);
            CheckInCommand = new AsyncRelayCommand(CheckInAsync, () => IsLockedByMe);
            DiscardCheckOutCommand = new AsyncRelayCommand(DiscardCheckOutAsync, () => IsLockedByMe);
        }

        public event EventHandler<MeldaRix.Client.Core.Actions.ActionResult<MeldaRix.Api.Client.Models.File>> CheckOutComplete;

        public event EventHandler<MeldaRix.Client.Core.Actions.ActionResult<MeldaRix.Api.Client.Models.File>> CheckInComplete;

        public event EventHandler<MeldaRix.Client.Core.Actions.ActionResult<MeldaRix.Api.Client.Models.File>> DiscardCheckOutComplete;

        protected ICapabilityService CapabilityService { get; }

        public MeldaRix.Api.Client.Models.File File
        {
            get => file;
            private set => Set(ref file, value);
        }

        public AsyncRelayCommand CheckOutCommand { get; }

        public AsyncRelayCommand CheckInCommand { get; }

        public AsyncRelayCommand DiscardCheckOutCommand { get; }

        private bool IsLockedByMe => File?.LockedBy != null && IdentityService?.AppUser != null && File.LockedBy.Id == IdentityService.AppUser.Id;

        public Task LoadAsync(MeldaRix.Api.Client.Models.File fileToLoad)
        {
            File = fileToLoad;
            RaiseCommands();
            IsLoaded = true;
            return Task.CompletedTask;
        }

        private Task CheckOutAsync()
        {
            return RunAsync(f =>
            {
                if (f.LockedBy != null && f.LockedBy.Id != IdentityService?.AppUser?.Id)
                {
                    throw new InvalidOperationException($"{f.Name} is checked out by {f.LockedBy.FullName ?? f.LockedBy.Email}.");
                }

                f.LockedBy = IdentityService?.AppUser;
            }, CheckOutComplete);
        }

        private Task CheckInAsync()
        {
            return RunAsync(f => f.LockedBy = null, CheckInComplete);
        }

        private Task DiscardCheckOutAsync()
        {
            return RunAsync(f => f.LockedBy = null, DiscardCheckOutComplete);
        }

        private Task RunAsync(Action<MeldaRix.Api.Client.Models.File> change, EventHandler<MeldaRix.Client.Core.Actions.ActionResult<MeldaRix.Api.Client.Models.File>> done)
        {
            Exception error = null;
            IsBusy = true;
            try
            {
                if (File == null)
                {
                    throw new InvalidOperationException("No file is loaded.");
                }

                change(File);
                // The lock is the server's: the API store's copy of the file changes too.
                if ((AppService?.MeldaRixClient as MeldaRix.Api.Client.InternalMeldaRixClient)?.Store.FindItem(File.url) is MeldaRix.Api.Client.Models.File stored && !ReferenceEquals(stored, File))
                {
                    change(stored);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                IsBusy = false;
                RaiseCommands();
            }

            done?.Invoke(this, new MeldaRix.Client.Core.Actions.ActionResult<MeldaRix.Api.Client.Models.File>(File, error));
            return Task.CompletedTask;
        }

        private void RaiseCommands()
        {
            CheckOutCommand.RaiseCanExecuteChanged();
            CheckInCommand.RaiseCanExecuteChanged();
            DiscardCheckOutCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The workflows (approvals and feedback requests) the user started or takes part in, loaded
    /// page by page and sorted by a column.
    /// </summary>
    public class WorkflowsViewModel : SFViewModelBase
    {
        private const int PageSize = 50;

        private bool showInitiated = true;
        private bool hasMorePages;
        private string sortField = "LastStatusUpdate";
        private bool sortAscending;

        public WorkflowsViewModel(IAppService appService, IMessenger messenger, IViewModelService vmService, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ViewModelService = vmService;
            LoadInitiatedCommand = new AsyncRelayCommand(() => LoadFirstPageAsync(true));
            LoadSharedCommand = new AsyncRelayCommand(() => LoadFirstPageAsync(false));
        }

        protected IViewModelService ViewModelService { get; }

        public System.Collections.ObjectModel.ObservableCollection<WorkflowViewModel> Workflows { get; } = new System.Collections.ObjectModel.ObservableCollection<WorkflowViewModel>();

        public System.Collections.ObjectModel.ObservableCollection<WorkflowViewModel> SelectedWorkflows { get; } = new System.Collections.ObjectModel.ObservableCollection<WorkflowViewModel>();

        /// <summary>Loads the workflows the user started.</summary>
        public AsyncRelayCommand LoadInitiatedCommand { get; }

        /// <summary>Loads the workflows the user was asked to take part in.</summary>
        public AsyncRelayCommand LoadSharedCommand { get; }

        /// <summary>The column the list is sorted by: "LastStatusUpdate" or "Due" (or another column tag).</summary>
        public string SortField
        {
            get => sortField;
            private set => Set(ref sortField, value);
        }

        public bool SortAscending
        {
            get => sortAscending;
            private set => Set(ref sortAscending, value);
        }

        public Task LoadAsync()
        {
            return LoadFirstPageAsync(showInitiated);
        }

        /// <summary>
        /// Appends the next page, if the last load found more.
        /// </summary>
        public async Task GetNextPage()
        {
            if (!hasMorePages || IsBusy)
            {
                return;
            }

            await LoadPageAsync(Workflows.Count);
        }

        /// <summary>
        /// Sorts by a column: the same column again flips the direction, a new column starts ascending.
        /// </summary>
        public Task SortAsync(string field)
        {
            if (string.Equals(SortField, field, StringComparison.OrdinalIgnoreCase))
            {
                SortAscending = !SortAscending;
            }
            else
            {
                SortField = field;
                SortAscending = true;
            }

            return LoadFirstPageAsync(showInitiated);
        }

        public override void Reset()
        {
            base.Reset();
            Workflows.Clear();
            SelectedWorkflows.Clear();
            hasMorePages = false;
        }

        /// <summary>
        /// One page of the account's workflows, sorted as asked ("Due" by due date, otherwise by
        /// the last status change): those the user takes part in are the shared ones, the others
        /// were started by the user.
        /// </summary>
        protected virtual Task<IReadOnlyList<MeldaRix.Api.Client.Models.Workflow>> GetWorkflowsAsync(bool initiated, int skip, int top, string orderBy, bool ascending)
        {
            var email = IdentityService?.AppUser?.Email;
            Func<MeldaRix.Api.Client.Models.Workflow, DateTime?> key = orderBy == "Due" ? (Func<MeldaRix.Api.Client.Models.Workflow, DateTime?>)(w => w.DueDate) : w => w.LastStatusUpdate;
            var workflows = ((MeldaRix.Api.Client.InternalMeldaRixClient)AppService.MeldaRixClient).Store.GetWorkflows()
                .Where(w => initiated != (w.Participants ?? Enumerable.Empty<MeldaRix.Api.Client.Models.WorkflowParticipant>()).Any(p => string.Equals(p.Principal?.Email, email, StringComparison.OrdinalIgnoreCase)));
            IReadOnlyList<MeldaRix.Api.Client.Models.Workflow> page = (ascending ? workflows.OrderBy(key) : workflows.OrderByDescending(key))
                .Skip(skip)
                .Take(top)
                .ToList();
            return Task.FromResult(page);
        }

        private Task LoadFirstPageAsync(bool initiated)
        {
            showInitiated = initiated;
            return LoadPageAsync(0);
        }

        private async Task LoadPageAsync(int skip)
        {
            IsBusy = true;
            try
            {
                var page = await GetWorkflowsAsync(showInitiated, skip, PageSize, SortField, SortAscending);
                var list = page.Select(w => new WorkflowViewModel(w, AppService, MessengerInstance, DispatcherService, IdentityService)).ToList();
                if (skip == 0)
                {
                    Workflows.Clear();
                    SelectedWorkflows.Clear();
                }

                foreach (var model in list)
                {
                    Workflows.Add(model);
                }

                hasMorePages = list.Count == PageSize;
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// One workflow in the list: its file, state and due date.
    /// </summary>
    public class WorkflowViewModel : SFViewModelBase
    {
        public WorkflowViewModel(MeldaRix.Api.Client.Models.Workflow workflow, IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            Workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
            DueDate = workflow.DueDate;
            LastStatusUpdate = workflow.LastStatusUpdate;
        }

        public MeldaRix.Api.Client.Models.Workflow Workflow { get; }

        public MeldaRix.Api.Client.Models.WorkflowStatus Status => Workflow.Status;

        /// <summary>The name of the file under workflow.</summary>
        public string FileName => Workflow.Name;

        /// <summary>When the participants have to answer; null when the workflow has no due date.</summary>
        public DateTime? DueDate { get; set; }

        /// <summary>When the workflow's state last changed.</summary>
        public DateTime? LastStatusUpdate { get; set; }
    }

    /// <summary>
    /// Collects the credentials a connector host asks for: user name and password, or a sign-in
    /// page whose token URL completes the sign-in.
    /// </summary>
    public class UserAuthenticationViewModel : SFViewModelBase
    {
        private string username;
        private string password;

        public UserAuthenticationViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            AddCredentialsCommand = new RelayCommand(AddCredentials, () => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password));
        }

        public event EventHandler<EventArgs> AuthenticationFinished;

        public Uri HostUri { get; private set; }

        public IReadOnlyList<AuthenticationHeader> Headers { get; private set; } = new List<AuthenticationHeader>();

        public bool RequireFormsAuth { get; private set; }

        public Uri FormsAuthUrl { get; private set; }

        public Uri FormsTokenUrl { get; private set; }

        /// <summary>
        /// The credentials given last; null until a sign-in completed.
        /// </summary>
        public NetworkCredential Credentials { get; private set; }

        public string FormsToken { get; private set; }

        public RelayCommand AddCredentialsCommand { get; }

        public string Username
        {
            get => username;
            set
            {
                if (Set(ref username, value))
                {
                    AddCredentialsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string Password
        {
            get => password;
            set
            {
                if (Set(ref password, value))
                {
                    AddCredentialsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reads the host's authentication headers. A "Forms" header names the sign-in page
        /// ("login_url") and the token URL ("token_url"), relative to the host or absolute.
        /// </summary>
        public void Load(Uri hostUri, IEnumerable<AuthenticationHeader> headers)
        {
            HostUri = hostUri;
            Headers = (headers ?? Enumerable.Empty<AuthenticationHeader>()).ToList();
            Credentials = null;
            FormsToken = null;
            Username = null;
            Password = null;

            var forms = Headers.FirstOrDefault(h => string.Equals(h.Scheme, "Forms", StringComparison.OrdinalIgnoreCase));
            FormsAuthUrl = Resolve(hostUri, forms?.GetParameter("login_url"));
            FormsTokenUrl = Resolve(hostUri, forms?.GetParameter("token_url"));
            RequireFormsAuth = FormsAuthUrl != null && FormsTokenUrl != null;
        }

        /// <summary>
        /// Completes a forms sign-in from the token in the URI's query or fragment.
        /// </summary>
        public Task<FormsAuthResult> TryCompleteFormsAuthenticationAsync(Uri tokenUri)
        {
            var values = ParseQuery(tokenUri?.Query).Concat(ParseQuery(tokenUri?.Fragment))
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

            values.TryGetValue("token", out var token);
            if (string.IsNullOrEmpty(token))
            {
                values.TryGetValue("access_token", out token);
            }

            if (string.IsNullOrEmpty(token))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.Failed));
            }

            values.TryGetValue("username", out var tokenUser);
            var localUser = IdentityService?.LocalUser?.Username;
            if (!string.IsNullOrEmpty(tokenUser) && !string.IsNullOrEmpty(localUser)
                && !string.Equals(tokenUser, localUser, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.UsernameConflictsWithLocal));
            }

            if (!string.IsNullOrEmpty(tokenUser) && Credentials != null
                && !string.Equals(tokenUser, Credentials.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.UsernameConflictsWithSession));
            }

            FormsToken = token;
            Credentials = new NetworkCredential(tokenUser ?? "", token);
            return Task.FromResult(new FormsAuthResult(FormsAuthStatus.Success));
        }

        /// <summary>
        /// Drops what was typed; no sign-in is recorded.
        /// </summary>
        public void Cancel()
        {
            Password = null;
            FormsToken = null;
        }

        /// <summary>
        /// Forgets the host and everything entered, for the next sign-in.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            Load(null, null);
        }

        private void AddCredentials()
        {
            Credentials = new NetworkCredential(Username.Trim(), Password);
            Password = null;
            AuthenticationFinished?.Invoke(this, EventArgs.Empty);
        }

        private static Uri Resolve(Uri host, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            {
                return absolute;
            }

            return host != null && Uri.TryCreate(host, value, out var relative) ? relative : null;
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseQuery(string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                yield break;
            }

            foreach (var pair in part.TrimStart('?', '#').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(i < 0 ? pair : pair.Substring(0, i));
                var value = i < 0 ? "" : Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
                yield return new KeyValuePair<string, string>(key, value);
            }
        }
    }

    /// <summary>
    /// One authentication challenge of a host: a scheme ("Basic", "Forms", ...) and its parameters.
    /// </summary>
    public class AuthenticationHeader
    {
        public AuthenticationHeader(string scheme, IDictionary<string, string> parameters = null)
        {
            Scheme = scheme;
            Parameters = new Dictionary<string, string>(parameters ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Scheme { get; }

        public IDictionary<string, string> Parameters { get; }

        public string GetParameter(string name) => Parameters.TryGetValue(name, out var value) ? value : null;
    }

    public enum FormsAuthStatus
    {
        Failed,
        Success,
        UsernameConflictsWithLocal,
        UsernameConflictsWithSession,
    }

    public class FormsAuthResult
    {
        public FormsAuthResult(FormsAuthStatus status)
        {
            Status = status;
        }

        public FormsAuthStatus Status { get; }
    }

    /// <summary>
    /// The about and help screen: app id and version, and sending the logs.
    /// </summary>
    public class AboutViewModel : SFViewModelBase
    {
        private string appId;
        private string appVersion;

        public AboutViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            SendLogs = new AsyncRelayCommand<bool>(SendLogsAsync);
        }

        public string AppId
        {
            get => appId;
            private set => Set(ref appId, value);
        }

        public string AppVersion
        {
            get => appVersion;
            private set => Set(ref appVersion, value);
        }

        /// <summary>
        /// Uploads the logs (the parameter says whether the databases go with them), between a
        /// start and a complete message.
        /// </summary>
        public AsyncRelayCommand<bool> SendLogs { get; }

        public void Load(string applicationId, string version)
        {
            AppId = applicationId;
            AppVersion = version;
            IsLoaded = true;
        }

        private async Task SendLogsAsync(bool includeDatabase)
        {
            MessengerInstance.Send(new MeldaRix.Client.Messages.SendLogsStartMessage());
            IsBusy = true;
            string receiptId = null;
            try
            {
                var reporting = AppService?.ReportingService;
                if (reporting != null)
                {
                    receiptId = await reporting.SendLogsAsync(AppId, false, "Logs sent by the user", AppVersion, includeDatabase);
                }
            }
            catch (Exception ex)
            {
                AppService?.LoggingService?.Error(ex, "Sending the logs failed");
            }
            finally
            {
                IsBusy = false;
            }

            MessengerInstance.Send(new MeldaRix.Client.Messages.SendLogsCompleteMessage(receiptId));
        }
    }

    /// <summary>
    /// Which address book a contact list is read from.
    /// </summary>
    public enum AddressListType
    {
        Personal,
        Shared,
        Group,
        AllWithGroup,
    }

    /// <summary>
    /// Adds people to folders: the chosen contacts get the rights of CommonAccessControl on each folder.
    /// </summary>
    public class AddToFolderViewModel : ShareBaseViewModel
    {
        private bool? isOnline;
        private string message;
        private MeldaRix.Api.Client.Models.AccountPreferences preferences;

        public AddToFolderViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            AddToFolderCommand = new AsyncRelayCommand(AddToFolderAsync, () => Items.Count > 0 && Contacts.Count > 0 && CommonAccessControl != null);
            Contacts.CollectionChanged += (s, e) => AddToFolderCommand.RaiseCanExecuteChanged();
            Items.CollectionChanged += (s, e) => AddToFolderCommand.RaiseCanExecuteChanged();
        }

        public System.Collections.ObjectModel.ObservableCollection<MeldaRix.Api.Client.Models.Item> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<MeldaRix.Api.Client.Models.Item>();

        /// <summary>
        /// The rights every added person gets.
        /// </summary>
        public AccessControlViewModel CommonAccessControl { get; private set; }

        /// <summary>
        /// The folder being shared; null until loaded.
        /// </summary>
        public MeldaRix.Api.Client.Models.Item Parent { get; private set; }

        public MeldaRix.Api.Client.Models.AccountPreferences Preferences
        {
            get => preferences;
            private set => Set(ref preferences, value);
        }

        public bool? IsOnline
        {
            get => isOnline;
            set => Set(ref isOnline, value);
        }

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        public AsyncRelayCommand AddToFolderCommand { get; }

        public async Task LoadAsync(MeldaRix.Api.Client.Models.Folder folder, MeldaRix.Api.Client.Models.ShareActionType shareActionType)
        {
            IsBusy = true;
            try
            {
                Parent = folder;
                Contacts.Clear();
                Message = null;
                CommonAccessControl = new AccessControlViewModel(Guid.NewGuid().ToString(), AppService, MessengerInstance, null, DispatcherService, IdentityService)
                {
                    AccessControl = new MeldaRix.Api.Client.Models.AccessControl { Item = folder, CanView = true, CanDownload = true },
                };
                RaisePropertyChanged(nameof(CommonAccessControl));
                IsOnline = AppService?.ConnectionService?.IsConnected() ?? false;
                if (IsOnline == true && AppService?.MeldaRixClient != null)
                {
                    Preferences = await AppService.MeldaRixClient.Accounts.GetPreferences().ExecuteAsync();
                }

                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
                AddToFolderCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Adds a contact once (by its view-model id).
        /// </summary>
        public void AddContact(ContactViewModel contact)
        {
            if (contact == null || Contacts.Any(c => c.ViewModelId() == contact.ViewModelId()))
            {
                return;
            }

            contact.IsAdded = true;
            Contacts.Add(contact);
        }

        public override void Reset()
        {
            base.Reset();
            Contacts.Clear();
            Items.Clear();
            Message = null;
            IsVisible = false;
        }

        private async Task AddToFolderAsync()
        {
            var template = CommonAccessControl.AccessControl;
            var folders = Items.OfType<MeldaRix.Api.Client.Models.Folder>().ToList();
            var added = new List<MeldaRix.Api.Client.Models.AccessControl>();
            foreach (var folder in folders)
            {
                foreach (var contact in Contacts)
                {
                    added.Add(new MeldaRix.Api.Client.Models.AccessControl
                    {
                        Item = folder,
                        Principal = contact.Contact ?? new MeldaRix.Api.Client.Models.Contact { Email = contact.Email, FirstName = contact.FirstName, LastName = contact.LastName, Company = contact.Company },
                        CanUpload = template.CanUpload,
                        CanDownload = template.CanDownload,
                        CanView = template.CanView,
                        CanDelete = template.CanDelete,
                        CanManagePermissions = template.CanManagePermissions,
                        NotifyOnUpload = template.NotifyOnUpload,
                        NotifyOnDownload = template.NotifyOnDownload,
                        IsOwner = false,
                    });
                }
            }

            if (await SafeActionExecute(async () => { foreach (var ac in added) { await AppService.MeldaRixClient.AccessControls.CreateByItem(ac.Item.url, ac, false, CommonAccessControl.NotifyUser, Message).ExecuteAsync(); } }, null))
            {
                MessengerInstance.Send(new MeldaRix.Client.ViewModels.Messages.AddToFolderCompleteMessage(folders, added, Message));
            }
        }
    }

    public class ShareBaseViewModel : SFViewModelBase
    {
        public ShareBaseViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// The recipients chosen so far.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ContactViewModel> Contacts { get; } = new System.Collections.ObjectModel.ObservableCollection<ContactViewModel>();
    }

    /// <summary>
    /// The options of a new workflow: its type, due date, message and whether it restarts on a new version.
    /// </summary>
    public class WorkflowOptionsViewModel : SFViewModelBase
    {
        private MeldaRix.Api.Client.Models.WorkflowType workflowType = MeldaRix.Api.Client.Models.WorkflowType.Approval;
        private DateTime? due;
        private string message;
        private bool restartOnNewVersion;

        public WorkflowOptionsViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public MeldaRix.Api.Client.Models.WorkflowType WorkflowType
        {
            get => workflowType;
            set => Set(ref workflowType, value);
        }

        public DateTime? Due
        {
            get => due;
            set
            {
                if (Set(ref due, value))
                {
                    RaisePropertyChanged(nameof(DueDateIsValid));
                }
            }
        }

        /// <summary>
        /// A due date must be given and lie after today.
        /// </summary>
        public bool DueDateIsValid => Due.HasValue && Due.Value.Date > DateTime.Today;

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        public bool RestartOnNewVersion
        {
            get => restartOnNewVersion;
            set => Set(ref restartOnNewVersion, value);
        }
    }

    /// <summary>
    /// A version in the versions list; it is also the version's note provider: the note is edited
    /// in <see cref="Description"/> and saved on the version by <see cref="EditDescriptionCommand"/>.
    /// </summary>
    public class ItemVersionViewModel : CheckInCheckOutViewModel, INoteProvider
    {
        private bool isCurrent;
        private bool isSelected;
        private bool canEditNotes;
        private string description;

        public ItemVersionViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, ICapabilityService capabilityService, IIdentityService identityService, MeldaRix.Api.Client.Models.File version)
            : base(appService, messenger, dispatcherService, capabilityService, identityService)
        {
            Version = version;
            description = version?.Description;
            EditDescriptionCommand = new RelayCommand(() => EditDescriptionAsync().Forget(), () => !IsBusy && canEditNotes);
        }

        public MeldaRix.Api.Client.Models.File Version { get; }

        public MeldaRix.Api.Client.Models.Item Item => Version;

        /// <summary>
        /// The note as it is being edited; the version keeps the saved one.
        /// </summary>
        public string Description
        {
            get => description;
            set => Set(ref description, value);
        }

        /// <summary>
        /// Saves <see cref="Description"/> as the version's note, then reports the EditNote operation.
        /// </summary>
        public RelayCommand EditDescriptionCommand { get; }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }

        /// <summary>
        /// Loads the version and whether its note may be edited.
        /// </summary>
        public async Task LoadAsync()
        {
            await LoadAsync(Version);
            var permissionService = CommonServiceLocator.ServiceLocator.IsLocationProviderSet ? CommonServiceLocator.ServiceLocator.Current.GetInstance<MeldaRix.Client.Windows.Cbfs.Permissions.IPermissionService>() : null;
            canEditNotes = permissionService != null && await permissionService.CanEditNotes(Version);
            EditDescriptionCommand.RaiseCanExecuteChanged();
        }

        private async Task EditDescriptionAsync()
        {
            IsBusy = true;
            var result = await ActionService.ItemActions.EditNotesAsync(Version, Description);
            IsBusy = false;
            if (result.Success)
            {
                MessengerInstance.Send(new Messages.EditNoteCompleteMessage());
            }
            else
            {
                Description = Version.Description;
            }
        }

        /// <summary>
        /// True for the newest version of the file.
        /// </summary>
        public bool IsCurrent
        {
            get => isCurrent;
            set => Set(ref isCurrent, value);
        }
    }

    public class OakwoodItemVersionViewModel : SFViewModelBase
    {
        private bool isCurrent;
        private bool isSelected;

        public OakwoodItemVersionViewModel(IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, MeldaRix.Client.Windows.Models.App.FileSystemOakwoodFile version)
            : base(appService, messenger, dispatcherService, null)
        {
            Item = version;
        }

        public MeldaRix.Client.Windows.Models.App.FileSystemOakwoodFile Item { get; }

        public bool IsCurrent
        {
            get => isCurrent;
            set => Set(ref isCurrent, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }
    }
}
