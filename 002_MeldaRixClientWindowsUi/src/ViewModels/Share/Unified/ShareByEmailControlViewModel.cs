/*
 * Backs the share-by-email panel: it collects recipients, subject and message, checks whether
 * sending is allowed, and hands the send to SendByShareEmailCommand. Load fills the panel from the
 * items, options and current user, and ends by setting IsLoaded. After that, events from the file
 * list, the encrypt-email child and the send command feed into OnItemsToShareChanged,
 * EncryptEmailViewModel_EncryptEmailChanged and SendFinished. Validation flags such as
 * HasInvalidDistributionGroup, HasEncryptedEmailViolation and HasUnsupportedViewOnlyFileTypes,
 * along with the contact list and subject, decide CanExecuteSendCommand. A PropertyChanged handler
 * set up in the constructor re-queries that check whenever one of them changes.
 */
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareByEmailControlViewModel : ShareViewModelBase
    {
        private bool emailControlVisibility;
        private FileListViewModel fileListictViewModel;
        private AccountStorageErrorViewModel accountStorageErrorViewModel;
        private EncryptEmailViewModel encryptEmailViewModel;
        private readonly ILocalUserService localUserService;
        private readonly IItemShareService itemShareService;
        private readonly IContactService contactService;
        private Folder parentFolder;
        private SendType sendType;
        private string message;
        private string emailSubject;
        private ObservableCollection<ContactViewModel> contacts;
        private string shareAccessLevelWarning;
        private bool showShareAccessLevelWarningAsError;
        private string connectorShareWarning;
        private string fileBoxShareWarning;
        private bool fileBoxShareWarningVisibility;
        private bool connectorShareWarningVisibility;
        private bool rememberEmailInformation;
        private bool isEncryptedEmail;
        private readonly IViewModelService viewModelService;
        private bool hasUnsupportedViewOnlyFileTypes;
        private bool hasEncryptEmailViolation;
        private bool hasInvalidDistributionGroup;
        private bool hasInvalidAddress;

        public bool EmailControlVisibility
        {
            get { return emailControlVisibility; }
            set
            {
                this.Set(ref emailControlVisibility, value);
            }
        }

        /// <summary>
        /// Handler for access-level updates, also called directly by OnEncryptEmailChanged. The
        /// warning text depends on the access right, on whether recipient login is required, and on
        /// the current encryption state. The warning is shown as an error only when recipient login
        /// is not required.
        /// </summary>
        public void LoadAccessLevelWarning(object sender, AccessLevelWarningUpdateEventArgs args)
        {
            if(args != null)
            {
                var rights = args.ShareAccessRight;
                var isRLRequired = args.RequireRecipientLogin;
                var accessLevelwarningStr = AccessLevelWarnings.GetStringForEmail(rights, isRLRequired, IsEncryptedEmail);
                this.ShareAccessLevelWarning = accessLevelwarningStr ?? string.Empty;
                this.ShowShareAccessLevelWarningAsError = !isRLRequired;

                // The unsupported view-only flag is only ever cleared here, never set. It is
                // cleared once the chosen rights are not view-only, and a null IsViewOnly counts
                // as not view-only. When rights is null the flag stays as it was.
                if(this.HasUnsupportedViewOnlyFileTypes && rights != null)
                {
                    if(!(rights.IsViewOnly ?? false))
                    {
                        this.HasUnsupportedViewOnlyFileTypes = false;
                    }
                }
            }
        }

        public void UpdateConnectorShareWarning(object sender, EffectiveLinkToLatestEventArgs e)
        {
            if (e != null)
            {
                bool effectiveLatest = e.EffectiveLinkToLatest;
                CheckConnectorShareWarning(effectiveLatest);
            }
        }

        /// <summary>
        /// The warning appears only when at least one connector item is shared and the link does
        /// not track the latest version. The singular or plural resource is picked by item count:
        /// one item gives Share_ConnectorItemWarning, two or more give Share_ConnectorItemsWarning.
        /// </summary>
        public void CheckConnectorShareWarning(bool effectiveLinkToLatest)
        {
            if(ItemsToShare.Any(Core.CoreUtils.IsConnectorItem) && !effectiveLinkToLatest)
            {
                ConnectorShareWarningVisibility = true;
                ConnectorShareWarning = ItemsToShare.Count == 1 ? Resources.AppResources.Share_ConnectorItemWarning : Resources.AppResources.Share_ConnectorItemsWarning;
                return;
            }
            ConnectorShareWarningVisibility = false;
        }

        /// <summary>
        /// Expiration changes may arrive off the UI thread, so the warning update is dispatched
        /// through CheckBeginInvokeOnUI before it touches bound properties.
        /// </summary>
        public void MessageOptionsViewModel_PropertyChanged(object sender, SelectedExpirationOptionEventArgs e)
        {
            if(e != null && e.SelectedExpirationOption != null)
            {
                this.DispatcherService.CheckBeginInvokeOnUI(() => UpdateFileBoxShareWarning(e.SelectedExpirationOption.ExpirationDays));
            }
        }

        /// <summary>
        /// Warns when an item comes from a file box and the chosen expiration is shorter than the
        /// user's send expiration. For example, Send_Expiration 30 with expirationDays 7 shows the
        /// warning, because 30 &lt;= 7 is false. Send_Expiration 7 with 30 days returns early. A
        /// null or -1 Send_Expiration never returns early, so the warning is shown. Load passes -1
        /// when the options carry no expiration.
        /// </summary>
        public void UpdateFileBoxShareWarning(int expirationDays)
        {
            if (ItemsToShare != null)
            {
                if (ItemsToShare.Any(i => i.Parent.IsFileBox()))
                {
                    var user = this.IdentityService.LocalUser;
                    if (user == null || (user.Send_Expiration != null && user.Send_Expiration != -1 && user.Send_Expiration <= expirationDays))
                    {
                        // The early return leaves FileBoxShareWarningVisibility as it was; only
                        // the path with no file-box items sets it to false.
                        return;
                    }
                    this.FileBoxShareWarningVisibility = true;
                    this.FileBoxShareWarning = string.Format(Resources.AppResources.Share_FileBoxWarning, expirationDays);
                    return;
                }
            }
            this.FileBoxShareWarningVisibility = false;
        }

        /// <summary>
        /// Created once in the constructor; its ItemsToShareChanged event drives
        /// OnItemsToShareChanged until UnregisterEvents detaches it.
        /// </summary>
        public FileListViewModel FileListViewModel
        {
            get { return fileListictViewModel; }
            protected set
            {
                if (fileListictViewModel != value)
                {
                   fileListictViewModel = value;
                    OnPropertyChanged("FileListViewModel");
                }
            }
        }

        public AccountStorageErrorViewModel AccountStorageErrorViewModel
        {
            get { return accountStorageErrorViewModel; }
            private set
            {
                if(accountStorageErrorViewModel != value)
                {
                    accountStorageErrorViewModel = value;
                    OnPropertyChanged("AccountStorageErrorViewModel");
                }
            }
        }

        public EncryptEmailViewModel EncryptEmailViewModel
        {
            get { return encryptEmailViewModel; }
            private set
            {
                if (encryptEmailViewModel != value)
                {
                    encryptEmailViewModel = value;
                    OnPropertyChanged("EncryptEmailViewModel");
                }
            }
        }

        /// <summary>
        /// Performs the actual sends. Its IsRunning state is read by CanExecuteSendCommand, and its
        /// SendFinished event is relayed as this class's SendFinished.
        /// </summary>
        private SendByShareEmailCommand sendByShareEmailCommand;
        private SendByShareEmailCommand SendByShareEmailCommand
        {
            get { return sendByShareEmailCommand; }
            set
            {
                if (sendByShareEmailCommand != value)
                {
                    sendByShareEmailCommand = value;
                    OnPropertyChanged("SendByShareEmailCommand");
                }
            }
        }

        public RelayCommand OpenEditOptionsCommand { get; }
        public RelayCommand SendCommand { get; }
        public RelayCommand CancelCommand { get; }

        private User user;
        protected User User
        {
            get { return user; }
            private set
            {
                if (user != value)
                {
                    user = value;
                    OnPropertyChanged("User");
                }
            }
        }
   
        private Services.Share.ShareOptions currentOptions;
        /// <summary>
        /// The options used for the send, persisted by SaveOptions after sending, and read for the
        /// access-level warning. Load rejects null, so code after Load may dereference it.
        /// </summary>
        public Services.Share.ShareOptions CurrentOptions
        {
            get { return currentOptions; }
            set
            {
                if (currentOptions != value)
                {
                    currentOptions = value;
                    OnPropertyChanged("CurrentOptions");
                }
            }
        }

        private ILocalUser localUser;
        protected ILocalUser LocalUser
        {
            get { return localUser; }
            private set
            {
                if (localUser != value)
                {
                    localUser = value;
                    OnPropertyChanged("LocalUser");
                }
            }
        }

        public event EventHandler MessageEditOptionNeedOpen;
        public event EventHandler SendEmailWindowClose;
        public event EventHandler<ItemsShareChangedEventArgs> ShareItemsChanged;
        public event EventHandler<EncryptEmailUpdateEventArgs> EncryptEmailChanged;
        public event EventHandler<SendCompletedEventArgs> SendFinished;

        /// <summary>
        /// Raises a change for SaveExpirationOptions as well, because that computed property reads
        /// ParentFolder.
        /// </summary>
        private Folder ParentFolder
        {
            get { return parentFolder; }
            set
            {
                if(parentFolder != value)
                {
                    parentFolder = value;
                    OnPropertyChanged("SaveExpirationOptions");
                    OnPropertyChanged("ParentFolder");
                }
            }
        }

        public SendType SendType
        {
            get { return sendType; }
            set
            {
                if(!sendType.Equals(value))
                {
                    sendType = value;
                    OnPropertyChanged("SendType");
                }
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                this.Set(ref message, value ?? String.Empty); 
            }
        }

        public string EmailSubject
        {
            get { return emailSubject; }
            set
            {
                this.Set(ref emailSubject, value ?? String.Empty);
            }
        }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one so that item
        /// changes keep refreshing the Send command. The handler is removed from the new value
        /// before being added so it is never attached twice.
        /// </summary>
        public ObservableCollection<ContactViewModel> Contacts
        {
            get { return contacts; }
            set
            {
                if (Contacts != null)
                {
                    Contacts.CollectionChanged -= Contacts_CollectionChanged;
                }
                if (value != null)
                {
                    value.CollectionChanged -= Contacts_CollectionChanged;
                    value.CollectionChanged += Contacts_CollectionChanged;
                }

                // ContactsChanged runs only when Set reports a different instance; assigning the
                // same collection again does nothing more.
                if (this.Set(ref contacts, value, "Contacts"))
                {
                    ContactsChanged();
                }
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when there is no contact service, or when the
        /// delegate passed to SafeActionExecute does not reach the assignment. Callers such as
        /// GetContactListAsync check for that null. The defaults skip 0 and top 50 return the first
        /// page of at most 50 matches.
        /// </summary>
        [Interceptor]
        public async Task<IEnumerable<ContactViewModel>> FilterContactsAsync(string contactFilter, int skip = 0, int top = 50)
        {
            List<ContactViewModel> allContacts = null;

            await SafeActionExecute(async () =>
            {
                if (this.contactService != null)
                {
                    var contacts = await this.contactService.GetAllContactsAsync(contactFilter, skip, top);
                    allContacts = contacts.ToList();
                }
            }, ShareBaseBreadcrumb.FilterContacts);
            return allContacts;
        }

        public string ShareAccessLevelWarning
        {
            get { return shareAccessLevelWarning; }
            set
            {
                this.Set(ref shareAccessLevelWarning, value);
            }
        }

        public bool ShowShareAccessLevelWarningAsError
        {
            get { return showShareAccessLevelWarningAsError; }
            set
            {
                this.Set(ref showShareAccessLevelWarningAsError, value);
            }
        }

        public string ConnectorShareWarning
        {
            get { return connectorShareWarning; }
            set
            {
                this.Set(ref connectorShareWarning, value);
            }
        }

        public string FileBoxShareWarning
        {
            get { return fileBoxShareWarning; }
            set
            {
                this.Set(ref fileBoxShareWarning, value);
            }
        }

        public bool FileBoxShareWarningVisibility
        {
            get { return fileBoxShareWarningVisibility; }
            set
            {
                this.Set(ref fileBoxShareWarningVisibility, value);
            }
        }

        public bool ConnectorShareWarningVisibility
        {
            get { return connectorShareWarningVisibility; }
            set
            {
                this.Set(ref connectorShareWarningVisibility, value);
            }
        }

        public bool RememberEmailInformation
        {
            get { return rememberEmailInformation; }
            set
            {
                this.Set(ref rememberEmailInformation, value);
            }
        }

        /// <summary>
        /// Set from shareOptions.EncryptEmail in Load and from the encrypt-email child afterwards.
        /// It changes which recipients are allowed, whether connector items are allowed, the
        /// access-level warning text and which send path ExecuteSendAsync takes.
        /// </summary>
        public bool IsEncryptedEmail
        {
            get { return isEncryptedEmail; }
            set
            {
                if (isEncryptedEmail != value)
                {
                    isEncryptedEmail = value;
                    OnPropertyChanged("IsEncryptedEmail");
                }
            }
        }

        /// <summary>
        /// Every blocking condition is checked first: not loaded, a send already running, busy, or
        /// any validation flag set. After that, at least one item, at least one contact and a
        /// non-blank subject are needed. The hasInvalidAddress flag is only written through
        /// HasInvalidAddress, which must be set from outside this class.
        /// </summary>
        protected bool CanExecuteSendCommand()
        {
            if(!IsLoaded ||
                this.SendByShareEmailCommand.IsRunning ||
                IsBusy ||
                hasInvalidAddress ||
                hasInvalidDistributionGroup ||
                hasEncryptEmailViolation ||
                hasUnsupportedViewOnlyFileTypes)
            {
                return false;
            }

            return ItemsToShare.Count > 0 && CheckEmailInformation();
        }
        
        public bool CheckEmailInformation()
        {
            return Contacts != null && Contacts.Count > 0 && !string.IsNullOrWhiteSpace(EmailSubject);
        }

        /// <summary>
        /// The connector warning defaults to the plural text until CheckConnectorShareWarning picks
        /// the form for the actual item count.
        /// </summary>
        public ShareByEmailControlViewModel(IAppService appService, GalaSoft.MvvmLight.Messaging.IMessenger messenger, IContactService contactService, ITransferQueue transferQueue, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService, ILocalUserService localUserService, IItemShareService itemShareService, IInternalActionService internalActionService, ICapabilityService capabilityService, IActionService actionService, ILogger logger) : base(appService, messenger, dispatcherService, identityService)
        {
            this.connectorShareWarning = Resources.AppResources.Share_ConnectorItemsWarning;

            // Each property that CanExecuteSendCommand depends on triggers RaiseCanExecuteChanged
            // so that the bound Send button updates. The null-conditional is needed because this
            // handler is attached before SendCommand is created, and assignments made earlier in
            // the constructor already raise PropertyChanged.
            PropertyChanged += (object sender, PropertyChangedEventArgs args) => {
                switch (args.PropertyName)
                {
                    case "SendByShareEmailCommand":
                    case "IsLoaded":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "IsBusy":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasInvalidAddress":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasInvalidDistributionGroup":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasEncryptedEmailViolation":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasUnsupportedViewOnlyFileTypes":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "Contacts":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "EmailSubject":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.localUserService = localUserService;
            this.viewModelService = vmService;
            this.contactService = contactService;
            this.itemShareService = itemShareService;
            EncryptEmailViewModel = new EncryptEmailViewModel(appService, messenger, dispatcherService, identityService);
            AccountStorageErrorViewModel = new AccountStorageErrorViewModel(appService, messenger, dispatcherService, identityService, logger);
            // SetBusy is passed in so the file list can toggle this view model's busy state, which
            // in turn disables Send.
            FileListViewModel = new FileListViewModel(appService, messenger, dispatcherService, identityService, transferQueue, internalActionService, capabilityService, actionService, logger, SetBusy);
            SendByShareEmailCommand = new SendByShareEmailCommand(AppService, this.MessengerInstance, transferQueue);
            // Assigning Contacts here attaches the collection handler and calls ContactsChanged.
            // SendCommand is still null at this point, which is why ContactsChanged uses the
            // null-conditional.
            Contacts = new ObservableCollection<ContactViewModel>();
            EncryptEmailViewModel.EncryptEmailChanged += EncryptEmailViewModel_EncryptEmailChanged;
            SendByShareEmailCommand.SendFinished += SendEmail_Finished;
            FileListViewModel.ItemsToShareChanged += FileListViewModel_ItemsToShareChanged;
            OpenEditOptionsCommand = new RelayCommand(ExcuteOpenMessageEditOptionCommand);
            SendCommand = new RelayCommand(ExecuteSendCommand, CanExecuteSendCommand);
            CancelCommand = new RelayCommand(ExecuteCancelCommand);
        }

        private void FileListViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            OnItemsToShareChanged(e);
        }

        private void SendEmail_Finished(object sender, SendCompletedEventArgs e)
        {
            SendFinished?.Invoke(this, e);
        }

        /// <summary>
        /// After Reset the three child event subscriptions are detached. ResetData clears the
        /// validation flags, and clearing Contacts raises a Reset notification. That notification
        /// carries no OldItems, so no contact view models are unregistered on this path, but the
        /// Send command state is still refreshed.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            UnregisterEvents();
            ResetData();
            Contacts?.Clear();
        }

        /// <summary>
        /// HasInvalidAddress and the warning texts are left untouched here. Load calls this after
        /// the encrypted state is known and then revalidates right away.
        /// </summary>
        private void ResetData()
        {
            this.HasUnsupportedViewOnlyFileTypes = false;
            this.HasEncryptedEmailViolation = false;
            this.HasInvalidDistributionGroup = false;
            this.FileBoxShareWarningVisibility = false;
        }

        /// <summary>
        /// New contacts compute whether their required information is complete. Removed contacts
        /// are unregistered from the view model service by key. Either kind of change re-queries
        /// Send.
        /// </summary>
        private void Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newItem in e.NewItems.Cast<ContactViewModel>())
                {
                    newItem.ComputeRequiredInformationComplete();
                }
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.Cast<ContactViewModel>())
                {
                    viewModelService.Unregister<ContactViewModel>(item.Key);
                }
            }
            ContactsChanged();
        }

        private void ContactsChanged()
        {
            SendCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Once SendType is EncryptedEmail it stays that way across item-list changes; otherwise
        /// the file list's send type is taken. The view-only flag is cleared and the
        /// connector/encryption rule is rechecked, because the new items may or may not contain
        /// connector items. Listeners then get a fresh event built from the values as they now
        /// stand.
        /// </summary>
        private void OnItemsToShareChanged(ItemsShareChangedEventArgs e)
        {
            this.ItemsToShare = e.NewItems;
            this.ParentFolder = e.ParentFolder;
            this.SendType = (this.SendType == SendType.EncryptedEmail) ? SendType.EncryptedEmail : e.SendType;
            this.HasUnsupportedViewOnlyFileTypes = false;
            ValidateEncryptedEmailState();
            ShareItemsChanged?.Invoke(this, new ItemsShareChangedEventArgs {
                NewItems = this.ItemsToShare,
                ParentFolder = this.ParentFolder,
                SendType = this.SendType,
            });
        }

        public bool HasUnsupportedViewOnlyFileTypes
        {
            get { return hasUnsupportedViewOnlyFileTypes; }
            set { this.Set(ref hasUnsupportedViewOnlyFileTypes, value); }
        }

        /// <summary>
        /// Sends first, then stores the user's email defaults, then saves the share options, and
        /// finally records analytics. Because of the awaits, each step starts only after the
        /// previous one completes. The send is counted as multi-file or single-file based on
        /// whether the item share service bundles the items. Setting IsBusy disables Send through
        /// the PropertyChanged handler.
        /// </summary>
        protected async void ExecuteSendCommand()
        {
            IsBusy = true;
            await ExecuteSendAsync();
            await MakeDefaultForUserAsync();
            await itemShareService.SaveOptions(CurrentOptions, SaveExpirationOptions, false);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.SendToPeople(CurrentOptions, IsEncryptedEmail, RememberEmailInformation, itemShareService.ShouldShareAsBundle(ItemsToShare) ? MeldaRixType.MultiFile : MeldaRixType.SingleFile));
        }

        /// <summary>
        /// Expiration options are saved only when both the items and the parent folder are known
        /// and nothing involved is a file box. A single item whose parent is a file box, or a
        /// parent folder that is one, makes this false.
        /// </summary>
        public bool SaveExpirationOptions
        {
            get
            {
                if (ItemsToShare != null && ParentFolder != null)
                {
                    if (!ItemsToShare.Any(i => i.Parent.IsFileBox()) && !ParentFolder.IsFileBox())
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Both branches build the same SendEmailInformation. They differ only in which command
        /// method is called and in its argument order.
        /// </summary>
        private async Task ExecuteSendAsync()
        {
            if (IsEncryptedEmail)
            {
                var emailInformation = new SendEmailInformation
                {
                    ShareOptions = CurrentOptions,
                    EmailMessage = Message,
                    EmailSubject = EmailSubject,
                    Contacts = Contacts
                };
                await SendByShareEmailCommand.SendEncryptedEmailAsync(emailInformation, ItemsToShare, ParentFolder);
            }
            else
            {
                var emailInformation = new SendEmailInformation
                {
                    ShareOptions = CurrentOptions,
                    EmailMessage = Message,
                    EmailSubject = EmailSubject,
                    Contacts = Contacts
                };

                await SendByShareEmailCommand.SendShareAsync(ItemsToShare, emailInformation, ParentFolder);
            }
        }

        /// <summary>
        /// A change to encryption can create or clear the connector-item violation and the
        /// distribution-group violation, so both are revalidated. The view-only flag is cleared,
        /// and OnEncryptEmailChanged then refreshes the warning text and notifies outside
        /// listeners.
        /// </summary>
        private void EncryptEmailViewModel_EncryptEmailChanged(object sender, EncryptEmailUpdateEventArgs encryptEmail)
        {
            IsEncryptedEmail = encryptEmail.EncryptEmailUpdated;
            HasUnsupportedViewOnlyFileTypes = false;
            this.ValidateEncryptedEmailState();
            this.ValidateRecipients();
            OnEncryptEmailChanged();
        }

        public bool HasEncryptedEmailViolation
        {
            get { return hasEncryptEmailViolation; }
            set { this.Set(ref hasEncryptEmailViolation, value); }
        }

        /// <summary>
        /// Throws if ItemsToShare is null, so this is only meaningful after Load or an item change
        /// has set the items.
        /// </summary>
        public bool HasConnectorItems => ItemsToShare.Any(Core.CoreUtils.IsConnectorItem);
        
        public bool HasInvalidDistributionGroup
        {
            get { return hasInvalidDistributionGroup; }
            private set
            {
                if (hasInvalidDistributionGroup != value)
                {
                    hasInvalidDistributionGroup = value;
                    OnPropertyChanged("HasInvalidDistributionGroup");
                }
            }
        }

        /// <summary>
        /// Distribution groups are rejected only for encrypted email. When Contacts is null the
        /// flag keeps its previous value. This runs on encryption changes, not when contacts are
        /// added.
        /// </summary>
        private void ValidateRecipients()
        {
            if (Contacts != null)
            {
                //checks for invalid distribution groups
                if (IsEncryptedEmail)
                {
                    if (Contacts.Any(c => c.Contact.IsDistributionGroup()))
                    {
                        HasInvalidDistributionGroup = true;
                        return;
                    }
                }

                HasInvalidDistributionGroup = false;
            }
         }

        /// <summary>
        /// Encrypted email cannot include connector items. For example, encryption on with one
        /// connector item sets the violation, and switching encryption off clears it on the next
        /// validation.
        /// </summary>
        private void ValidateEncryptedEmailState()
        {
            if (IsEncryptedEmail && HasConnectorItems)
            {
                HasEncryptedEmailViolation = true;
                return;
            }
            HasEncryptedEmailViolation = false;
        }

        /// <summary>
        /// Users holding the Client role are denied the address book. GetContactListAsync then
        /// returns null without querying contacts.
        /// </summary>
        public bool CanAccessAddressBook
        {
            get { return !IdentityService.AppUser.Roles.Contains(UserRole.Client); }
        }

        public bool HasInvalidAddress
        {
            get { return hasInvalidAddress; }
            set
            {
                if (hasInvalidAddress != value)
                {
                    hasInvalidAddress = value;
                    OnPropertyChanged("HasInvalidAddress");
                }
            }
        }

        /// <summary>
        /// Each returned contact is marked as already added when a contact in the current list has
        /// the same ViewModelId. For encrypted email, distribution groups are filtered out so they
        /// cannot be picked.
        /// </summary>
        public async Task<IEnumerable<ContactViewModel>> GetContactListAsync(string partialName)
        {
            if (!CanAccessAddressBook)
            {
                return null;
            }

            var filteredList = await FilterContactsAsync(partialName);

            if (filteredList == null)
            {
                return null;
            }

            // Reuses the result if it is already an array. Otherwise it materializes once, so the
            // loop's IsAdded changes apply to the same instances that are returned.
            var filteredContacts = filteredList as ContactViewModel[] ?? filteredList.ToArray();

            foreach (var vm in filteredContacts)
            {
                vm.IsAdded = Contacts.Any(contact => contact.ViewModelId() == vm.ViewModelId());
            }

            return IsEncryptedEmail ? filteredContacts.Where(c => !c.Contact.IsDistributionGroup()) : filteredContacts;
        }

        /// <summary>
        /// The call order matters. Options, users, items and folder must be set before the child
        /// view models and local-user defaults load. ResetData then clears stale flags, and the
        /// encryption rule and warnings are computed from the fresh state. IsLoaded is set last, so
        /// Send stays disabled until everything is in place. A null shareOptions throws before any
        /// state changes.
        /// </summary>
        public void Load(IList<Item> itemsToShare, SendType sendType, ShareOptions shareOptions, Folder parentFolder,
            bool canModifyItemList, bool encryptEmailVisibility)
        {
            IsBusy = true;

            CurrentOptions = shareOptions ?? throw new ArgumentNullException(nameof(shareOptions));
            User = this.IdentityService.AppUser;
            LocalUser = this.IdentityService.LocalUser;
            ItemsToShare = itemsToShare;
            SendType = sendType;
            ParentFolder = parentFolder;
            FileListViewModel.LoadFileList(itemsToShare, canModifyItemList);
            AccountStorageErrorViewModel.LoadMessage(canModifyItemList);
            IsEncryptedEmail = shareOptions.EncryptEmail ?? false;
            EncryptEmailViewModel.Load(IsEncryptedEmail, encryptEmailVisibility);
            LoadEmailInfoFromLocalUser();
            ResetData();
            ValidateEncryptedEmailState();
            // A missing expiration is passed as -1. A missing link-to-latest setting counts as
            // false, which shows the connector warning whenever connector items are present.
            UpdateFileBoxShareWarning(CurrentOptions.ExpirationDays ?? -1);
            CheckConnectorShareWarning(CurrentOptions.LinkToLatest ?? false);
            IsLoaded = true;
            IsBusy = false;
        }

        public void OnUnloaded()
        {
            UnregisterEvents();
        }

        private void UnregisterEvents()
        {
            EncryptEmailViewModel.EncryptEmailChanged -= EncryptEmailViewModel_EncryptEmailChanged;
            SendByShareEmailCommand.SendFinished -= SendEmail_Finished;
            FileListViewModel.ItemsToShareChanged -= FileListViewModel_ItemsToShareChanged;
        }

        /// <summary>
        /// With remember-email turned on, the saved subject and message are restored, and a null
        /// value becomes an empty string through the property setters. Otherwise the subject
        /// defaults to a formatted string containing the app user's first and last name. Without a
        /// local user, nothing is set.
        /// </summary>
        private void LoadEmailInfoFromLocalUser()
        {
            if (LocalUser != null)
            {
                if (LocalUser.Send_RememberEmailInformation ?? false)
                {
                    Message = LocalUser.Send_Message;
                    EmailSubject = LocalUser.Send_Subject;
                    RememberEmailInformation = true;
                }
                else
                {
                    EmailSubject = string.Format(Resources.AppResources.Share_DefaultEmailSubject, User?.FirstName, User?.LastName);
                }
            }
        }
            
        private void ExcuteOpenMessageEditOptionCommand()
        {
            MessageEditOptionNeedOpen?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the access-level warning from CurrentOptions, because the warning text depends
        /// on the encryption state. A null RequireRecipientLogin counts as false, so the warning is
        /// shown as an error.
        /// </summary>
        private void OnEncryptEmailChanged()
        {
            this.LoadAccessLevelWarning(this, new AccessLevelWarningUpdateEventArgs { ShareAccessRight = CurrentOptions.ShareAccessRight, RequireRecipientLogin = CurrentOptions.RequireRecipientLogin ?? false });
            EncryptEmailChanged?.Invoke(this, new EncryptEmailUpdateEventArgs() { EncryptEmailUpdated = IsEncryptedEmail });
        }

        /// <summary>
        /// Resets the send command before asking the host to close the window.
        /// </summary>
        protected void ExecuteCancelCommand()
        {
            SendByShareEmailCommand.Reset();
            SendEmailWindowClose?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Writes the remembered subject and message to the local user, or blanks them when
        /// remember is off. The encryption choice is stored either way, and the user is then saved
        /// through the local user service.
        /// </summary>
        private async Task MakeDefaultForUserAsync()
        {
            if (LocalUser != null)
            {
                if (rememberEmailInformation)
                {
                    LocalUser.Send_Subject = EmailSubject;
                    LocalUser.Send_Message = Message;
                    LocalUser.Send_RememberEmailInformation = true;
                }
                else
                {
                    LocalUser.Send_Subject = String.Empty;
                    LocalUser.Send_Message = String.Empty;
                    LocalUser.Send_RememberEmailInformation = false;
                }
                LocalUser.Send_EncryptEmail = IsEncryptedEmail;
                await localUserService.UpdateUserAsync(LocalUser);
            }
        }
    }
}
