/*
 * Drives a form that emails a file request for one folder to a list of contacts. `Load` sets the
 * share options, user, local user and folder, fetches the folder's capabilities, and pre-fills the
 * subject and message. `RequestCommand` is re-evaluated whenever a property it depends on changes
 * or the contact collection changes. `CanExecuteRequestCommand` stays false until `Load` sets
 * `IsLoaded` at its end. Executing the request builds `ShareRequestParams` from the options and
 * contacts and calls the API. It then stores or clears the remembered subject and message, saves
 * the options, sends analytics and raises `RequestEmailWindowClose`.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Pendo.Client.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Ui.Resources;
using User = MeldaRix.Api.Client.Models.User;
using AccessLevelWarnings = MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl.AccessLevelWarnings;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
    public class RequestByEmailControlViewModel : RequestViewModelBase
    {
        #region fields

        private bool emailControlVisibility;
        private MeldaRix.Api.Client.Models.User user;
        private MeldaRix.Client.Windows.Ui.Services.Share.ShareOptions currentOptions;
        private ILocalUser localUser;

        private readonly ILocalUserService localUserService;
        private readonly IContactService contactService;
        private readonly ICapabilityService capabilityService;
        private readonly IItemShareService itemShareService;

        /// <summary>
        /// Fetched in `Load` for the current `Folder` and passed to `CanRequestFiles`, so it
        /// reflects the folder given to the most recent `Load`.
        /// </summary>
        private IItemCapabilities capabilities;

        private string message;
        private string emailSubject;

        private ObservableCollection<ContactViewModel> contacts;
        private string requestAccessLevelWarning;
        /// <summary>
        /// `MakeDefaultForUserAsync` reads this field to decide whether the subject and message are
        /// persisted on the local user or cleared.
        /// </summary>
        private bool rememberEmailInformation;
        private readonly IViewModelService viewModelService;

        #endregion fields

        #region properties

        public bool EmailControlVisibility
        {
            get
            {
                return this.emailControlVisibility;
            }
            set
            {
                this.Set("EmailControlVisibility", ref this.emailControlVisibility, value);
            }
        }

        /// <summary>
        /// Computes the same warning as `Load`, so a caller can refresh it after the login option
        /// changes. A null result from `GetStringForEmail` becomes an empty string, so the bound
        /// text is never null.
        /// </summary>
        public void LoadAccessLevelWarning(bool requireRecipientLogin)
        {
            this.RequestAccessLevelWarning = AccessLevelWarnings.GetStringForEmail(requireRecipientLogin) ?? string.Empty;
        }

        #endregion

        public RelayCommand OpenEditOptionsCommand { get; private set; }
        public RelayCommand RequestCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }

        /// <summary>
        /// Set only in `Load` from `IdentityService.AppUser`. Its first and last name fill the
        /// default email subject.
        /// </summary>
        protected User User
        {
            get
            {
                return this.user;
            }
            private set
            {
                if (this.user != value)
                {
                    this.user = value;
                    this.OnPropertyChanged("User");
                }
            }
        }

        public ShareOptions CurrentOptions
        {
            get
            {
                return this.currentOptions;
            }
            set
            {
                if (this.currentOptions != value)
                {
                    this.currentOptions = value;
                    this.OnPropertyChanged("CurrentOptions");
                }
            }
        }

        protected ILocalUser LocalUser
        {
            get
            {
                return this.localUser;
            }
            private set
            {
                if (this.localUser != value)
                {
                    this.localUser = value;
                    this.OnPropertyChanged("LocalUser");
                }
            }
        }

        public event EventHandler MessageEditOptionNeedOpen;

        public event EventHandler RequestEmailWindowClose;

        #region properties

        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                // A null assignment is stored as an empty string.
                this.Set("Message", ref this.message, value ?? string.Empty);
            }
        }

        public string EmailSubject
        {
            get
            {
                return this.emailSubject;
            }
            set
            {
                // Null is stored as empty. `CanExecuteRequestCommand` uses `IsNullOrWhiteSpace`,
                // so a subject of only spaces still disables the request.
                this.Set("EmailSubject", ref this.emailSubject, value ?? String.Empty);
            }
        }

        public ObservableCollection<ContactViewModel> Contacts
        {
            get
            {
                return this.contacts;
            }

            set
            {
                // Detaches the handler from the previous collection so its changes no longer
                // affect the command.
                if (this.Contacts != null)
                {
                    this.Contacts.CollectionChanged -= this.Contacts_CollectionChanged;
                }

                if (value != null)
                {
                    // Removing before adding keeps the handler attached only once if the same
                    // collection instance is assigned again.
                    value.CollectionChanged -= this.Contacts_CollectionChanged;
                    value.CollectionChanged += this.Contacts_CollectionChanged;
                }

                // `ContactsChanged` runs only when `Set` reports the value changed.
                if (this.Set(ref this.contacts, value, "Contacts"))
                {
                    this.ContactsChanged();
                }
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when `contactService` is null or the lambda does
        /// not reach the assignment; `GetContactListAsync` passes that null on. `skip` and `top`
        /// page the results, so the defaults ask for the first 50 matches.
        /// </summary>
        [MeldaRix.Client.Core.Diagnostics.Interceptor]
        public async Task<IEnumerable<ContactViewModel>> FilterContactsAsync(string contactFilter, int skip = 0, int top = 50)
        {
            List<ContactViewModel> allContacts = null;
            await this.SafeActionExecute(async () =>
            {
                if (this.contactService != null)
                {
                    var items = await this.contactService.GetAllContactsAsync(contactFilter, skip, top);
                    allContacts = items.ToList();
                }
            }, ShareBaseBreadcrumb.FilterContacts);

            return allContacts;
        }

        public string RequestAccessLevelWarning
        {
            get
            {
                return this.requestAccessLevelWarning;
            }
            set
            {
                this.Set("RequestAccessLevelWarning", ref this.requestAccessLevelWarning, value);
            }
        }

        public bool RememberEmailInformation
        {
            get
            {
                return this.rememberEmailInformation;
            }
            set
            {
                this.Set("RememberEmailInformation", ref this.rememberEmailInformation, value);
            }
        }

        #endregion

        #region command's methods

        /// <summary>
        /// The checks run from cheapest to most specific. The last one delegates to
        /// `FolderActions.CanRequestFiles` with the capabilities loaded for this folder and the
        /// account preferences, so every local check must pass before that rule is consulted.
        /// </summary>
        protected bool CanExecuteRequestCommand()
        {
            if (!this.CheckStatus())
            {
                return false;
            }

            if (!this.CheckContacts())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(this.EmailSubject))
            {
                return false;
            }

            if (this.Folder == null)
            {
                return false;
            }

            return this.ActionService.FolderActions.CanRequestFiles(this.capabilities, this.Folder, ShareMode.Request, this.IdentityService.AppUser.Account.Preferences);
        }

        private bool CheckStatus()
        {
            if (!this.IsLoaded || this.IsBusy)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty contact list disables the request, as does any invalid address or distribution
        /// group flagged on this view model.
        /// </summary>
        private bool CheckContacts()
        {
            if (this.HasInvalidAddress || this.Contacts.Count <= 0 || this.HasInvalidDistributionGroup)
            {
                return false;
            }

            return true;
        }

        #endregion

        public RequestByEmailControlViewModel(
            IAppService appService,
            GalaSoft.MvvmLight.Messaging.IMessenger messenger,
            IContactService contactService,
            IViewModelService vmService,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ILocalUserService localUserService, 
            ICapabilityService capabilityService,
            IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Re-raises `CanExecuteChanged` for each property `CanExecuteRequestCommand` reads.
            // The null-conditional call is needed because this handler is attached before the
            // commands exist, and the `Contacts` assignment below raises `PropertyChanged` first.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "IsLoaded":
                    case "IsBusy":
                    case "HasInvalidAddress":
                    case "Contacts":
                    case "HasInvalidDistributionGroup":
                    case "EmailSubject":
                    case "Folder":
                    case "IdentityService":
                        this.RequestCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.localUserService = localUserService;
            this.viewModelService = vmService;
            this.contactService = contactService;
            this.capabilityService = capabilityService;
            this.itemShareService = itemShareService;

            // Assigned through the setter rather than the field so the collection-changed handler
            // gets attached.
            this.Contacts = new ObservableCollection<ContactViewModel>();

            this.OpenEditOptionsCommand = new RelayCommand(this.ExecuteOpenMessageEditOptionCommand);
            this.RequestCommand = new RelayCommand(this.ExecuteRequestCommand, this.CanExecuteRequestCommand);
            this.CancelCommand = new RelayCommand(this.ExecuteCancelCommand);
        }

        /// <summary>
        /// Base state is reset first, then the invalid-group flag and the contacts.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            this.ResetData();

            // `ObservableCollection.Clear` raises a `Reset` notification with no `OldItems`, so
            // `Contacts_CollectionChanged` only re-evaluates the command here.
            this.Contacts?.Clear();
        }

        private void ResetData()
        {
            this.HasInvalidDistributionGroup = false;
        }

        /// <summary>
        /// Added contacts compute their required-information state. Removed ones are unregistered
        /// from `viewModelService` by their `Key`. Either way the request command is re-evaluated.
        /// </summary>
        private void Contacts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var vm in e.NewItems.Cast<ContactViewModel>())
                {
                    vm.ComputeRequiredInformationComplete();
                }
            }

            if (e.OldItems != null)
            {
                foreach (var vm in e.OldItems.Cast<ContactViewModel>())
                {
                    this.viewModelService.Unregister<ContactViewModel>(vm.Key);
                }
            }

            this.ContactsChanged();
        }

        private void ContactsChanged()
        {
            this.RequestCommand?.RaiseCanExecuteChanged();
        }

        #region command's methods

        /// <summary>
        /// `async void` because it is a command handler. Setting `IsBusy` first makes `CheckStatus`
        /// fail, so the command is disabled while the request runs.
        /// </summary>
        protected async void ExecuteRequestCommand()
        {
            // START: Report breadcrumb.
            this.AppService.ReportingService.LeaveBreadcrumb(RequestItemsBreadcrumb.ViaMeldaRix.Breadcrumb);

            this.IsBusy = true;
            
            // Contacts without an email are dropped from `Emails`. An unset expiration is sent as
            // -1. `NotifyOnUpload` is taken from the `NotifyMeOnDownload` option.
            var requestCreateParamsCurrent = new MeldaRix.Api.Client.Models.ShareRequestParams
                                       {
                                           CcSender = this.CurrentOptions.SendMeACopy.GetValueOrDefault(false),
                                           Emails = this.Contacts.Where(x => !String.IsNullOrEmpty(x.Email)).Select(x => x.Email).ToList(),
                                           Subject = this.EmailSubject,
                                           Body = this.Message,
                                           ExpirationDays = this.CurrentOptions.ExpirationDays.GetValueOrDefault(-1),
                                           FolderId = this.Folder.Id,
                                           NotifyOnUpload = this.CurrentOptions.NotifyMeOnDownload.GetValueOrDefault(false),
                                           RequireLogin = this.CurrentOptions.RequireRecipientLogin.GetValueOrDefault(false)
                                       };

            await this.SafeActionExecute(async () =>
                 {
                     await this.AppService.MeldaRixClient.Shares.CreateRequest(requestCreateParamsCurrent).ExecuteAsync();

                     // Sent inside the same action after `CreateRequest` is awaited, so the
                     // completion message follows the API call's return.
                     this.MessengerInstance.Send(new Client.Core.Messages.RequestFileCompleteMessage(this.Folder, true));

                 }, RequestItemsBreadcrumb.ViaMeldaRix);

            // The following steps run in order after the request action: persist or clear the
            // remembered email text, save the options as request options including expiration,
            // track analytics, close the window, and finally clear `IsBusy`.
            await this.MakeDefaultForUserAsync();

            await itemShareService.SaveOptions(CurrentOptions, saveExpirationOptions: true, isRequest: true);

            this.SendAnalytics(this.CurrentOptions);

            this.RequestEmailWindowClose?.Invoke(this, EventArgs.Empty);

            this.IsBusy = false;
        }
        #endregion

        public bool HasInvalidDistributionGroup
        {
            get
            {
                return this.hasInvalidDistributionGroup;
            }
            private set
            {
                if (this.hasInvalidDistributionGroup != value)
                {
                    this.hasInvalidDistributionGroup = value;
                    this.OnPropertyChanged("HasInvalidDistributionGroup");
                }
            }
        }

        /// <summary>
        /// Users holding the `Client` role get no address-book lookup; `GetContactListAsync`
        /// returns null for them.
        /// </summary>
        public bool CanAccessAddressBook
        {
            get
            {
                return !this.IdentityService.AppUser.Roles.Contains(UserRole.Client);
            }
        }

        public bool HasInvalidAddress
        {
            get
            {
                return this.hasInvalidAddress;
            }
            set
            {
                if (this.hasInvalidAddress != value)
                {
                    this.hasInvalidAddress = value;
                    this.OnPropertyChanged("HasInvalidAddress");
                }
            }
        }

        /// <summary>
        /// Returns null when the address book is not accessible or the filter produced nothing.
        /// Otherwise each result's `IsAdded` is set when a contact with the same `ViewModelId` is
        /// already in `Contacts`.
        /// </summary>
        public async Task<IEnumerable<ContactViewModel>> GetContactListAsync(string partialName)
        {
            if (!this.CanAccessAddressBook)
            {
                return null;
            }

            var contactList = await this.FilterContactsAsync(partialName);
            if (contactList == null)
            {
                return null;
            }

            // Materialised once so the loop and the returned sequence share the same view models,
            // and the `IsAdded` flags survive.
            var contacts = contactList as ContactViewModel[] ?? contactList.ToArray();
            foreach (var vm in contacts)
            {
                vm.IsAdded = this.Contacts.Any(contact => contact.ViewModelId() == vm.ViewModelId());
            }

            return contacts;
        }

        /// <summary>
        /// `Folder` is set before the capabilities fetch, which reads it. `User` and `LocalUser`
        /// are set before `LoadEmailInfoFromLocalUser`, which formats the default subject from
        /// `User`. `IsLoaded` is set last, so the request command can only enable once everything
        /// is in place.
        /// </summary>
        public async Task Load(ShareOptions shareOptions, Folder parentFolder)
        {
            this.IsBusy = true;

            this.CurrentOptions = shareOptions ?? throw new ArgumentNullException(nameof(shareOptions));
            this.User = this.IdentityService.AppUser;
            this.LocalUser = this.IdentityService.LocalUser;
            this.Folder = parentFolder;

            this.capabilities = await this.capabilityService.GetCapabilitiesAsync(this.Folder);

            this.LoadEmailInfoFromLocalUser();
            this.ResetData();

            bool requireRecipientLogin = this.CurrentOptions.RequireRecipientLogin.GetValueOrDefault(false);
            this.RequestAccessLevelWarning = AccessLevelWarnings.GetStringForEmail(requireRecipientLogin) ?? string.Empty;

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        /// <summary>
        /// Without a local user nothing is pre-filled. When remembering is on, the saved subject
        /// and message are restored and the checkbox is ticked. Otherwise only the subject gets a
        /// default built from the user's first and last name, and `Message` is left unchanged.
        /// </summary>
        private void LoadEmailInfoFromLocalUser()
        {
            if (this.LocalUser != null)
            {
                if (this.LocalUser.Request_RememberEmailInformation.GetValueOrDefault(false))
                {
                    this.Message = this.LocalUser.Request_Message;
                    this.EmailSubject = this.LocalUser.Request_Subject;
                    this.RememberEmailInformation = true;
                }
                else
                {
                    this.EmailSubject = string.Format(AppResources.Request_DefaultEmailSubject, this.User?.FirstName, this.User?.LastName);
                }
            }
        }

        #region private methods

        private void ExecuteOpenMessageEditOptionCommand()
        {
            this.MessageEditOptionNeedOpen?.Invoke(this, EventArgs.Empty);
        }

        private bool hasInvalidDistributionGroup;
        private bool hasInvalidAddress;
        protected void ExecuteCancelCommand()
        {
            this.RequestEmailWindowClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// When remembering is off, the stored subject and message are cleared. The next `Load`
        /// then falls back to the default subject. The local user is saved through
        /// `localUserService` in both cases.
        /// </summary>
        private async Task MakeDefaultForUserAsync()
        {
            if (this.LocalUser == null)
                return;

            if (this.rememberEmailInformation)
            {
                this.LocalUser.Request_Subject = this.EmailSubject;
                this.LocalUser.Request_Message = this.Message;
                this.LocalUser.Request_RememberEmailInformation = true;
            }
            else
            {
                this.LocalUser.Request_Subject = string.Empty;
                this.LocalUser.Request_Message = string.Empty;
                this.LocalUser.Request_RememberEmailInformation = false;
            }
            
            await this.localUserService.UpdateUserAsync(this.LocalUser);
        }

        /// <summary>
        /// The nullable option values are passed as they are, unset ones included.
        /// </summary>
        private void SendAnalytics(Services.Share.ShareOptions options)
        {
            TrackEvent trackEvent = this.AppService.AnalyticsService.Events.Request.Email(
                 options.SendMeACopy,
                 options.RequireRecipientLogin,
                 options.ExpirationDays,
                 options.NotifyMeOnDownload);

            this.AppService.AnalyticsService.SendTrackEvent(trackEvent);
        }


        #endregion
    }
}
