/*
 * Presents one file, folder or Oakwood item in a details window, with the item given by a service
 * key when the view model is resolved. LoadAsync fetches the item's capabilities and then its
 * remote details, copies them onto the local item and sets the status flags the view shows.
 * LoadAccessControlsAsync and LoadCheckedOutStatusAsync fill folder permissions and lock text on
 * their own, separately from LoadAsync. A PropertyChanged handler set up in the constructor
 * re-evaluates the commands whenever a property their CanExecute reads changes. Work outside the
 * window goes out as messenger messages, and an AutoClosePoller started at construction raises
 * CloseWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Converters;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using AppResources = MeldaRix.Client.Windows.Ui.Resources.AppResources;
using File = MeldaRix.Api.Client.Models.File;
using SFFile = MeldaRix.Api.Client.Models.File;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    [DebuggerDisplay("{GetType().Name}: Item = {Item.Name}, IsLoaded = {IsLoaded}")]
    public class SfWindowsItemViewModel : SFViewModelBase, IAutoCloseViewModel
    {
        private static readonly string LogTag = nameof(SfWindowsItemViewModel);

        private readonly IPermissionService permissionService;
        private readonly IItemService itemService;
        private readonly IRemoteItemService remoteItemService;
        private readonly IViewModelService vmService;
        private readonly ICapabilityService capabilityService;
        private readonly IActionService actionService;
        /// <summary>
        /// URL captured at construction from a filesystem item. ItemUrl falls back to it when the
        /// item cannot produce an object URI; it is null for other item kinds.
        /// </summary>
        private readonly Uri initialUri;
        /// <summary>
        /// Guards the first-load claim on checkedOutStatus so that concurrent calls to
        /// LoadCheckedOutStatusAsync start only one load.
        /// </summary>
        private readonly object checkedOutStatusLock = new object();
        private readonly AutoClosePoller autoClosePoller;

        /// <summary>
        /// Null means not loaded yet, empty means a load is running or found no lock, and any other
        /// value is the formatted status text.
        /// </summary>
        private string checkedOutStatus;

        private ObservableCollection<AccessControlViewModel> accessControls;

        private RelayCommand addPeopleToFolderCommand;
        private RelayCommand generateOpenInWebLinkCommand;
        private AsyncRelayCommand generateSendForSignatureLinkCommand;
        private RelayCommand editAccessControlsCommand;
        private RelayCommand manageFolderPermissionsCommand;
        private RelayCommand viewDetailsCommand;
        private AsyncRelayCommand editDescriptionCommand;

        /// <summary>
        /// Gets a unique key for the specified item. For folders and filesystem items, this will return the remote id. For other
        /// item types, this will return null.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string GetItemKey(IFileSystemItemBase item)
        {
            // IFileSystemItem is tested before IFileSystemOakwoodItem, so an item that implements
            // both is keyed by Id rather than Rid. Any other item type gets a null key.
            if (item is IFileSystemItem fileSystemItem) return fileSystemItem.Id.NotNull(nameof(fileSystemItem.Id));
            if (item is IFileSystemOakwoodItem oakwoodItem) return oakwoodItem.Rid.NotNull(nameof(oakwoodItem.Rid));
            return null;
        }

        /// <summary>
        /// Computed once from GetItemKey in the constructor and never updated afterwards.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Forwards subscriptions to the poller, so the poller raises the event to the window's
        /// handlers and this class never raises it itself.
        /// </summary>
        public event EventHandler CloseWindow
        {
            add { autoClosePoller.CloseWindow += value; }
            remove { autoClosePoller.CloseWindow -= value; }
        }


        /// <summary>
        /// Sets the fields first, then wires the command refresh handler and the message
        /// registration, and starts polling last so the poller sees a fully initialized object.
        /// </summary>
        public SfWindowsItemViewModel(
            [ServiceKey] IFileSystemItemBase item,
            IAppService appService,
            IPermissionService permissionService,
            IItemService itemService,
            IRemoteItemService remoteItemService,
            IMessenger messenger,
            IViewModelService vmService,
            IUIDispatcherService dispatcherService,
            ICapabilityService capabilityService,
            IActionService actionService,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.permissionService = permissionService;
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.vmService = vmService;
            this.capabilityService = capabilityService;
            this.actionService = actionService;

            // Description is seeded from the local item here so the view has text before LoadAsync
            // replaces it with the remote value.
            Item = item;
            Description = (item as Item)?.Description;
            Key = GetItemKey(item);
            initialUri = item is IFileSystemItem fileSystemItem ? fileSystemItem.url.NotNull(nameof(fileSystemItem.url)) : null;

            // Each case refreshes the commands whose CanExecute reads the named property. Any
            // property added to a CanExecute method needs a matching case here, or the button
            // stays enabled or disabled with a stale value.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsFolder):
                        AddPeopleToFolderCommand?.RaiseCanExecuteChanged();
                        ManageFolderPermissionsCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(Folder):
                        AddPeopleToFolderCommand?.RaiseCanExecuteChanged();
                        EditAccessControlsCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(IsBusy):
                        GenerateOpenInWebLinkCommand?.RaiseCanExecuteChanged();
                        GenerateSendForSignatureLinkCommand?.RaiseCanExecuteChanged();
                        EditAccessControlsCommand?.RaiseCanExecuteChanged();
                        EditDescriptionCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(Item):
                        GenerateOpenInWebLinkCommand?.RaiseCanExecuteChanged();
                        GenerateSendForSignatureLinkCommand?.RaiseCanExecuteChanged();
                        EditDescriptionCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(AppService):
                        GenerateSendForSignatureLinkCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(ItemCapabilities):
                        GenerateSendForSignatureLinkCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(EditAccessControlsCommand):
                        ManageFolderPermissionsCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            // Version deletions can change HasMultipleVersions, which the handler re-announces to
            // the view.
            messenger.Register<ItemVersionsDeletedMessage>(this, HandleItemVersionsDeletedMessage);

            autoClosePoller = new AutoClosePoller(this, logger);
            // The poll task is not awaited, so construction returns at once while polling runs on.
            autoClosePoller.Poll().Forget();
        }

        /// <summary>
        /// Given an item, this property will attempt to find the web URL for that item. In cases where the item doesn't include a
        /// URL, it will fallback to the URL that was used to initially navigate to the item.
        /// </summary>
        public Uri ItemUrl => (Item as Item)?.GetObjectUri(autoGenerateOdataId: true) ?? initialUri;

        public IFileSystemItemBase Item { get; }

        private IItemCapabilities itemCapabilities;
        /// <summary>
        /// The setter compares by reference, so assigning the same capabilities instance raises no
        /// change notification.
        /// </summary>
        public IItemCapabilities ItemCapabilities
        {
            get => itemCapabilities;
            private set
            {
                if (!ReferenceEquals(itemCapabilities, value))
                {
                    itemCapabilities = value;
                    OnPropertyChanged(nameof(ItemCapabilities));
                }
            }
        }

        /// <summary>
        /// Track access controls that have been selected in the view. Used to add people to folder based on the users selected in the UsersControl.
        /// </summary>
        public HashSet<AccessControlViewModel> SelectedUsers { get; } = new HashSet<AccessControlViewModel>();

        /// <summary>
        /// Returns the folder if the item is indeed a folder
        /// </summary>
        public Folder Folder => Item as Folder;

        /// <summary>
        /// True only when Item is a Folder. Other item kinds, including the Oakwood folder, make it
        /// false.
        /// </summary>
        public bool IsFolder => Folder != null;

        /// <summary>
        /// HideSize is set for Oakwood folders only, while HideNotes covers every Oakwood item,
        /// files and folders alike.
        /// </summary>
        public bool HideSize => Item is FileSystemOakwoodFolder;
        public bool HideNotes => Item is IFileSystemOakwoodItem;

        /// <summary>
        /// Returns the file if the item is indeed a file
        /// </summary>
        public File File => Item as File;

        public string Name => Item.Name.ToString();

        /// <summary>
        /// Uses an empty string in place of a null name.
        /// </summary>
        public string DisplayName => Item.Name.ToString() ?? string.Empty;

        private string creatorName;
        public string CreatorName
        {
            get => creatorName;
            private set
            {
                if (creatorName != value)
                {
                    creatorName = value;
                    OnPropertyChanged(nameof(CreatorName));
                }
            }
        }

        private bool hasVirusWarning;
        public bool HasVirusWarning
        {
            get => hasVirusWarning;
            private set
            {
                if (hasVirusWarning != value)
                {
                    hasVirusWarning = value;
                    OnPropertyChanged(nameof(HasVirusWarning));
                }
            }
        }

        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
        /// <summary>
        /// A FileSystemFile counts only when its nullable flag is true, so null counts as false. An
        /// Oakwood file uses IsVersioned, and any other item is false.
        /// </summary>
        public bool HasMultipleVersions => Item is FileSystemFile fsFile ? fsFile.HasMultipleVersions == true :
            Item is FileSystemOakwoodFile oawFile && oawFile.IsVersioned;

        public bool IsCheckedOut => (Item as FileSystemFile).IsCheckedOut();

        private bool outForSignature;
        public bool OutForSignature
        {
            get => outForSignature;
            private set
            {
                if (outForSignature != value)
                {
                    outForSignature = value;
                    OnPropertyChanged(nameof(OutForSignature));
                }
            }
        }

        private string description;

        [AutoNotifierChanged(nameof(OnDescriptionChanged))]
        public string Description
        {
            get => this.description;
            set
            {
                if (this.description != value)
                {
                    this.description = value;
                    OnPropertyChanged(nameof(this.HasDescription));
                    OnPropertyChanged(nameof(this.Description));
                    OnDescriptionChanged();
                }
            }
        }

        /// <summary>
        /// True when the filesystem item has any Favorite value set; non-filesystem items are never
        /// favorites.
        /// </summary>
        public bool IsFavorite => Item is IFileSystemItem fsItem && fsItem.Favorite != null;

        /// <summary>
        /// Loads details for the view. IsLoaded is true only after the whole load succeeds, and
        /// IsBusy is cleared on every path through the finally block.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct)
        {
            try
            {
                IsLoaded = false;
                IsBusy = true;

                var item = Item;
                // Regular items take the remote-details path. Oakwood items only get local status
                // values, and any other item type leaves the fields unchanged but still ends
                // loaded.
                if (item is Item itemItem)
                {
                    // The capabilities are fetched first because GetForViewDetails takes them as
                    // an argument, and the send-for-signature CanExecute reads them as well.
                    ItemCapabilities = await capabilityService.GetCapabilitiesAsync(itemItem, removable: false);

                    // If this returns null, nothing is copied and the status flags keep their
                    // previous values, but IsLoaded still becomes true.
                    var remoteItem = await remoteItemService.GetForViewDetails(itemItem, ItemCapabilities, ct);
                    if (remoteItem != null)
                    {
                        // The remote values are written onto the shared Item instance, so anything
                        // else holding it sees the refreshed description, creator and dates.
                        itemItem.Description = remoteItem.Description;
                        Description = itemItem.Description;
                        itemItem.CreatorFirstName = remoteItem.CreatorFirstName;
                        itemItem.CreatorLastName = remoteItem.CreatorLastName;
                        Item.CreationDate = remoteItem.CreationDate;
                        Item.LastWriteDate = remoteItem.ClientModifiedDate;
                        if (Item is File fileItem && remoteItem is File remoteFile)
                        {
                            fileItem.VirusStatus = remoteFile.VirusStatus;
                            fileItem.ESignatureDocument = remoteFile.ESignatureDocument;
                        }

                        // Concat treats null names as empty, so a missing last name gives
                        // something like "Ann " with a trailing space.
                        CreatorName = string.Concat(itemItem.CreatorFirstName, " ", itemItem.CreatorLastName);
                        LastUploadDate = itemItem.LocalCreatedDate().LocalDateTime;

                        OutForSignature = (Item as File)?.ESignatureDocument != null;
                        HasVirusWarning = (Item as File)?.VirusStatus?.Enum == FileVirusStatus.VirusWarning;
                        // Computed once at load time from the current values. FileExpiresSoon and
                        // IsCheckedOut are read here, so a later change to either does not update
                        // this flag.
                        HasStatusIndicators = HasVirusWarning || IsCheckedOut || OutForSignature || IsFavorite || FileExpiresSoon || HasMultipleVersions;
                    }
                }
                else if (Item is FileSystemOakwoodItem fsOakwood)
                {
                    // The Oakwood virus flag is set only when the status equals -1.
                    HasVirusWarning = fsOakwood?.VirusStatus == -1;
                    HasStatusIndicators = HasVirusWarning || HasMultipleVersions;

                    // Null when the Oakwood item has no write date, which the view receives as a
                    // null LastUploadDate.
                    LastUploadDate = fsOakwood.LastWriteDate?.ToLocalTime();
                }

                // Reached only when no await above has thrown.
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace, and the view stays in its
                // not-loaded state.
                AppService.LoggingService.Error(ex.Message);
                IsLoaded = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Setting a new collection moves the CollectionChanged subscription from the old
        /// collection to the new one, so items added later are initialized by
        /// AccessControls_CollectionChanged.
        /// </summary>
        public ObservableCollection<AccessControlViewModel> AccessControls
        {
            get => this.accessControls;
            set
            {
                // Assigning the same instance returns early, which also skips re-subscribing.
                if (this.accessControls == value) return;

                if (this.accessControls != null)
                    this.accessControls.CollectionChanged -= this.AccessControls_CollectionChanged;

                this.accessControls = value;
                this.RaisePropertyChanged(nameof(AccessControls));

                // The remove before the add keeps at most one subscription from this handler on
                // the collection.
                if (value != null)
                {
                    value.CollectionChanged -= AccessControls_CollectionChanged;
                    value.CollectionChanged += AccessControls_CollectionChanged;
                }
            }
        }


        /// <summary>
        /// True when the item has not expired yet and the whole-day part of the time left is at
        /// most 7. For example, 7 days 23 hours gives true and 8 days 1 hour gives false.
        /// </summary>
        public bool FileExpiresSoon
        {
            get
            {
                var items = 7;
                // ExpirationTimeSpan is zero for items with no date or a past date, so those are
                // never flagged.
                return ExpirationTimeSpan.TotalMilliseconds > 0
                    && ExpirationTimeSpan.Days <= items;
            }
        }

        /// <summary>
        /// Builds tooltip text from the non-zero day, hour and minute parts of the time left,
        /// choosing the singular or plural unit word for each. It returns null when the item has no
        /// future expiration or when all three parts are zero, for example with only seconds left.
        /// </summary>
        public string ExpirationStatus
        {
            get
            {
                string expiresSoonText = null;
                if (ExpirationTimeSpan.TotalMilliseconds > 0)
                {
                    // get day variable string
                    var dayText = (ExpirationTimeSpan.Days == 1) ? AppResources.Time_Day : AppResources.Time_Days;

                    // get hour variable string
                    var hourText = (ExpirationTimeSpan.Hours == 1) ? AppResources.Time_Hour : AppResources.Time_Hours;

                    // get minute variable
                    var minuteText = (ExpirationTimeSpan.Minutes == 1) ? AppResources.Time_Minute : AppResources.Time_Minutes;

                    // Each part is tested separately. A part of zero is left out of the text.
                    var hasDay = ExpirationTimeSpan.Days > 0;
                    var hasHour = ExpirationTimeSpan.Hours > 0;
                    var hasMinutes = ExpirationTimeSpan.Minutes > 0;

                    // With all three parts set, the three-part format is used. Otherwise at most
                    // two parts are shown, taken in order of size. For example, 2 days, 0 hours
                    // and 5 minutes uses the two-part format with days and minutes.
                    if (hasDay && hasHour && hasMinutes)
                    {
                        expiresSoonText = string.Format(AppResources.ToolTip_ItemExpiresSoon_All, ExpirationTimeSpan.Days, dayText,
                            ExpirationTimeSpan.Hours, hourText,
                            ExpirationTimeSpan.Minutes, minuteText);
                    }
                    else if (hasDay)
                    {
                        if (hasHour)
                        {
                            expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Days, dayText,
                                ExpirationTimeSpan.Hours, hourText);
                        }
                        else if (hasMinutes)
                        {
                            expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Days, dayText,
                                ExpirationTimeSpan.Minutes, minuteText);
                        }
                        else
                        {
                            expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Days, dayText);
                        }
                    }
                    else if (hasHour)
                    {
                        if (hasMinutes)
                        {
                            expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Hours, hourText,
                                ExpirationTimeSpan.Minutes, minuteText);
                        }
                        else
                        {
                            expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Hours, hourText);
                        }
                    }
                    else if (hasMinutes)
                    {
                        expiresSoonText = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Minutes, minuteText);
                    }
                }
                // Collapses a doubled period in the formatted text into one. A null result stays
                // null.
                return expiresSoonText?.Replace("..", ".");
            }
        }

        /// <summary>
        /// Reading this property starts the lock-status load the first time it is read for a
        /// checked-out item. It returns the current value at once, which may still be null or
        /// empty, and a property change is raised when the load finishes.
        /// </summary>
        public string CheckedOutStatus
        {
            get
            {
                // A further call while a load is running returns at the lock check, because the
                // field is empty rather than null, so repeated reads by bindings do not stack up
                // requests.
                if (string.IsNullOrWhiteSpace(this.checkedOutStatus) && this.IsCheckedOut)
                {
                    LoadCheckedOutStatusAsync().Forget();
                }
                return this.checkedOutStatus;
            }
        }

        private DateTime? lastUploadDate;
        public DateTime? LastUploadDate
        {
            get => lastUploadDate;
            private set
            {
                if (lastUploadDate == value) return;
                lastUploadDate = value;
                OnPropertyChanged(nameof(LastUploadDate));
            }
        }

        private bool hasStatusIndicators;
        public bool HasStatusIndicators
        {
            get => hasStatusIndicators;
            private set
            {
                if (hasStatusIndicators != value)
                {
                    hasStatusIndicators = value;
                    OnPropertyChanged(nameof(HasStatusIndicators));
                }
            }
        }

        #region Commands

        /// <summary>
        /// Each command is created on first access and cached in its field. The PropertyChanged
        /// handler reaches the commands through these getters, which creates them if needed.
        /// </summary>
        [AutoCommand]
        public RelayCommand AddPeopleToFolderCommand => addPeopleToFolderCommand ?? (addPeopleToFolderCommand = new RelayCommand(ExecuteAddPeopleToFolderCommand, CanExecuteAddPeopleToFolderCommand));

        [AutoCommand]
        public RelayCommand GenerateOpenInWebLinkCommand => generateOpenInWebLinkCommand ?? (generateOpenInWebLinkCommand = new RelayCommand(ExecuteGenerateOpenInWebLinkCommand, CanExecuteGenerateOpenInWebLinkCommand));

        [AutoCommand]
        public AsyncRelayCommand GenerateSendForSignatureLinkCommand => generateSendForSignatureLinkCommand ?? (generateSendForSignatureLinkCommand = new AsyncRelayCommand(ExecuteGenerateSendForSignatureLinkCommand, CanExecuteGenerateSendForSignatureLinkCommand));

        [AutoCommand]
        public RelayCommand EditAccessControlsCommand => editAccessControlsCommand ?? (editAccessControlsCommand = new RelayCommand(ExecuteEditAccessControlsCommand, CanExecuteEditAccessControlsCommand));

        [AutoCommand]
        public RelayCommand ManageFolderPermissionsCommand => manageFolderPermissionsCommand ?? (manageFolderPermissionsCommand = new RelayCommand(ExecuteManageFolderPermissionsCommand, CanExecuteManageFolderPermissionsCommand));

        /// <summary>
        /// Has no CanExecute, so it is always enabled.
        /// </summary>
        [AutoCommand]
        public RelayCommand ViewDetailsCommand => viewDetailsCommand ?? (viewDetailsCommand = new RelayCommand(ExecuteViewDetailsCommand));

        [AutoCommand]
        public AsyncRelayCommand EditDescriptionCommand => editDescriptionCommand ?? (editDescriptionCommand = new AsyncRelayCommand(ExecuteEditDescriptionCommand, CanExecuteEditDescriptionCommand));

        /// <summary>
        /// Time left until the item's expiration date. The stored date is treated as UTC and
        /// converted to local time before being compared with the local clock.
        /// </summary>
        private TimeSpan ExpirationTimeSpan
        {
            get
            {
                if (Item is Item item)
                {
                    if (item.ExpirationDate.HasValue)
                    {
                        // For example, an expiration at 18:00 local time read at 15:30 gives 2
                        // hours 30 minutes.
                        var expiration = (TimeZoneInfo.ConvertTimeFromUtc((Item as Item).ExpirationDate.Value, TimeZoneInfo.Local));
                        if (expiration > DateTime.Now)
                            return expiration.Subtract(DateTime.Now);
                    }
                }
                // The zero span stands for no date, a date already past, or an item that is not an
                // Item. Callers test TotalMilliseconds > 0 to tell these apart from a real
                // countdown.
                return new TimeSpan();
            }
        }

        /// <summary>
        /// Returns when a file lock ends. A known date comes back as UTC, or unchanged if it
        /// already has a kind, while an estimated date comes back as local time. The caller
        /// converts the result with ToLocalTime, which handles both.
        /// </summary>
        private static DateTime GetFileLockExpirationDate(FileLock fileLock)
        {
            // Without a server date, the result is estimated from the lock's time to live in
            // minutes, defaulting to 24 hours.
            if (fileLock.ExpirationDate == null)
            {
                // compute the expected expiration date based on the time-to-live (default = 24 hours)
                var ttl = fileLock.ExpirationTimeInMinutes != null
                              ? TimeSpan.FromMinutes(fileLock.ExpirationTimeInMinutes.Value)
                              : TimeSpan.FromHours(24);
                // assume only 50% of the time-to-live has passed if the system hasn't provided the date (avoids
                // surprises for users in case they don't check before the original lock would expire).
                var expired = new TimeSpan(ttl.Ticks / 2);
                // For example, a 60-minute time to live gives now plus 30 minutes, and with no
                // time to live the result is now plus 12 hours.
                return DateTime.Now.Add(expired);
            }

            var expirationDate = fileLock.ExpirationDate.Value;
            // A date with an unspecified kind is relabelled as UTC with the same ticks, so
            // ToLocalTime shifts it into local time instead of leaving it unchanged.
            if (expirationDate.Kind == DateTimeKind.Unspecified)
            {
                expirationDate = new DateTime(expirationDate.Ticks, DateTimeKind.Utc);
            }

            return expirationDate;
        }
        #endregion

        #region Load Access Controls

        /// <summary>
        /// Fills AccessControls for a folder. It first loads the owner, so IsOwner can be set, then
        /// the folder's access controls with their principals and the current user's own entry.
        /// </summary>
        public async Task LoadAccessControlsAsync()
        {
            // Non-folders and a disconnected user return without touching AccessControls.
            if (!this.IsFolder || !this.AppService.UserConnectionService.IsUserConnected) return;

            this.Folder.url.NotNull(nameof(this.Folder.url));
            // Connector folders are skipped, so their AccessControls stays as it was.
            if (CoreUtils.IsConnectorItem(this.Folder.url))
                return;

            try
            {
                // The owner is stored on the shared item before any view model is built, because
                // InitializeAccessControl compares each principal with it.
                var sfOwner = await this.remoteItemService.GetFolderOwner(this.Folder);
                (this.Item as Item).Owner = sfOwner;

                // The Principal expansion matters, since the sorting and the current-user lookup
                // below read Principal.Id and Principal.Name.
                var acls = await this.AppService.MeldaRixClient.AccessControls.GetByItem(this.Folder.GetObjectUri())
                                     .Expand("Principal").ExecuteAsync();

                // A missing feed is logged and leaves the collection unchanged, while an empty
                // feed produces an empty collection.
                if (acls?.Feed == null)
                {
                    this.AppService.LoggingService.Info(LogTag + " - LoadAccessControlsAsync: API returned no items");
                    return;
                }

                // When there is no app user, the id is null, and the lookup below matches only a
                // principal whose Id is null.
                var userId = this.IdentityService.AppUser?.Id;

                // When the current user is not in the feed, their entry is fetched directly using
                // the composite entity id built below.
                var currentUserAccessControl = acls.Feed.FirstOrDefault(x => x.Principal.Id == userId);
                if (currentUserAccessControl == null)
                {
                    string entityId = "principalid=" + userId + ",itemid=" + this.Folder.Id;

                    var uri = this.AppService.MeldaRixClient.AccessControls.GetEntityUriFromId(entityId);

                    var newActl = await this.AppService.MeldaRixClient.AccessControls.Get(uri).ExecuteAsync();
                    currentUserAccessControl = newActl;
                }

                // Sorting puts the owner first and the super-users group second, since false
                // orders before true on the negated flags. Each view model is initialized while it
                // is built, because the collection constructor raises no CollectionChanged.
                AccessControls = new ObservableCollection<AccessControlViewModel>(
                        acls.Feed.Select(x => GetAccessControlViewModel(currentUserAccessControl, x))
                             .OrderBy(x => !x.IsOwner)
                             .ThenBy(x => !x.IsSuperUsersGroup)
                             .ThenBy(x =>
                                 {
                                     // Users sort by full name, then last name, then first name,
                                     // whichever is non-empty first. Other principals, and users
                                     // with none of these, sort by the principal name.
                                     var user = x.AccessControl.Principal as User;
                                     if (user == null) return x.AccessControl.Principal.Name;
                                     if (!string.IsNullOrEmpty(user.FullName)) return user.FullName;
                                     if (!string.IsNullOrEmpty(user.LastName)) return user.LastName;
                                     if (!string.IsNullOrEmpty(user.FirstName)) return user.FirstName;
                                     return x.AccessControl.Principal.Name;
                                 }));
            }
            catch (Exception exception)
            {
                // Failures are reported only while the connection is up, so errors caused by going
                // offline are dropped silently.
                if (this.AppService.ConnectionService.IsConnected()) this.AppService.ReportingService.HandledException(exception);
            }
        }

        /// <summary>
        /// Gets the view model for the access control's id from the view-model service, attaches
        /// the model, and initializes it against the current user's entry.
        /// </summary>
        private AccessControlViewModel GetAccessControlViewModel(AccessControl currentUser, AccessControl accessControl)
        {
            var accessControlModel = this.vmService.GetAccessControlViewModel(accessControl.Id);
            accessControlModel.AccessControl = accessControl;
            InitializeAccessControl(currentUser, accessControlModel);

            return accessControlModel;
        }

        /// <summary>
        /// Initializes items added to the collection after it was assigned. Removals, moves and
        /// resets carry no NewItems and are ignored.
        /// </summary>
        private void AccessControls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // only ever adding new ones, never moving or removing or changing
            if (e.NewItems == null) return;

            // Initialize the new ones before they are bound (mostly this is so that the virtualization can "cheat" and display
            // the first items, CanFileKeySync in particular
            var userId = this.IdentityService.AppUser?.Id;

            // The current user's entry is searched within the collection itself, so if it is not
            // there, added items get no CurrentUserAccessControl.
            var currentUserViewModel = this.AccessControls
                                           .FirstOrDefault(
                                               x => x.AccessControl?.Principal?.Id == userId);

            foreach (var accessControlViewModel in e.NewItems.OfType<AccessControlViewModel>())
            {
                InitializeAccessControl(currentUserViewModel?.AccessControl, accessControlViewModel);
            }
        }

        /// <summary>
        /// Marks the owner, links the folder and the current user's entry, and resolves the
        /// principal into a contact through the view-model service.
        /// </summary>
        private void InitializeAccessControl(AccessControl currentUser, AccessControlViewModel accessControl)
        {
            // IsOwner is left unchanged when the owner has not been loaded yet.
            if ((this.Item as Item)?.Owner != null)
            {
                accessControl.IsOwner = accessControl.AccessControl.Principal.Id == (this.Item as Item).Owner.Id;
            }

            accessControl.Folder = this.Item as Folder;
            // A null current user leaves any CurrentUserAccessControl that was set earlier in
            // place instead of clearing it.
            if (currentUser != null)
                accessControl.CurrentUserAccessControl = currentUser;

            accessControl.PrincipalToContact(this.vmService);
        }

        #endregion

        #region Checked Out Status

        /// <summary>
        /// Builds the checked-out status text once per instance, and only for files. It raises a
        /// change notification for CheckedOutStatus when it finishes.
        /// </summary>
        public async Task LoadCheckedOutStatusAsync()
        {
            if (this.File == null) return;

            // Only the claim is locked. The awaits run outside the lock, since a lock cannot be
            // held across an await.
            lock (this.checkedOutStatusLock)
            {
                if (this.checkedOutStatus != null) return;
                this.checkedOutStatus = string.Empty;
            }

            // A null answer is treated as not checked out by the current user.
            var checkedOutByCurrentUser = CoreUtils.IsCheckedOutByCurrentUser(this.File, this.AppService.MeldaRixClient, this.IdentityService.AppUser) ?? false;
            var supportsFileLock = await this.permissionService.GetSupportsFileLock((Item) this.Item);
            var supportsCheckOut = await this.permissionService.GetSupportsCheckOut((Item) this.Item);

            // File-lock information takes precedence. The check-out owner is used only when the
            // service does not support file locks or the file has no lock information.
            if (supportsFileLock && this.File.FileLockInfo != null)
            {
                var lockExpirationDate = GetFileLockExpirationDate(this.File.FileLockInfo);
                // The "datetime" argument selects how the lock expiry is formatted for display.
                var lockExpiresAtString = lockExpirationDate.ToLocalTime().GetConvertedDateTime("datetime");

                User lockOwner;
                // For the current user, the app user is used directly and no request is made for
                // the lock owner.
                if (checkedOutByCurrentUser)
                {
                    lockOwner = this.IdentityService.AppUser;
                }
                else
                {
                    lockOwner = await this.AppService.MeldaRixClient.Users.Get(this.File.FileLockInfo.Owner.Id).ExecuteAsync();
                }

                this.checkedOutStatus = string.Format(AppResources.ViewDetails_Status_UserExpiresDate, lockOwner.FullNameShort, lockExpiresAtString);
            }
            else if (supportsCheckOut && this.File.LockedBy != null)
            {
                // When neither branch applies, the status stays empty and the load does not run
                // again.
                this.checkedOutStatus = string.Format(AppResources.ViewDetails_Status_ByUser, this.File.LockedBy.FullNameShort);
            }

            // Raised from whichever thread finished the await chain.
            this.RaisePropertyChanged(nameof(CheckedOutStatus));
        }

        #endregion

        /// <summary>
        /// Returns true when the item service no longer finds anything at the item's local path.
        /// The cast assumes Item is an IFileSystemItem.
        /// </summary>
        public async Task<bool> ShouldCloseWindow()
        {
            var localPath = ((IFileSystemItem) this.Item).LocalPath;
            return await this.itemService.GetAsync(localPath) == null;
        }

        #region Notify Changes

        /// <summary>
        /// Lets the edit-description command re-check its CanExecute after each description change.
        /// </summary>
        private void OnDescriptionChanged() => this.EditDescriptionCommand?.RaiseCanExecuteChanged();
        #endregion

        #region Command Execution

        /// <summary>
        /// GenerateOpenInWebLinkCommand
        /// </summary>
        protected bool CanExecuteGenerateOpenInWebLinkCommand()
        {
            // Disabled while busy, for non-Item items, and when the permission service rules out
            // opening the item in the web.
            return !this.IsBusy && this.Item is Item item && this.permissionService.CanOpenItemInWeb(item);
        }

        /// <summary>
        /// The link is built synchronously, so IsBusy is set and cleared in the same call.
        /// </summary>
        protected void ExecuteGenerateOpenInWebLinkCommand()
        {
            this.IsBusy = true;
            var webLink = this.ActionService.ItemActions.GetWebAppLink((Item) this.Item);
            this.IsBusy = false;

            this.AppService.LoggingService.Info(LogTag + " - WebLink: " + webLink);
            try
            {
                // A link that Uri cannot parse throws here; the error is logged and no open
                // message is sent.
                var uri = new Uri(webLink);
                this.MessengerInstance.Send(new OpenInWebMessage(uri));
            }
            catch (Exception ex)
            {
                this.AppService.LoggingService.Error(ex, LogTag + " - GetWebLink with exception");
            }
        }

        /// <summary>
        /// GenerateSendForSignatureLinkCommand
        /// </summary>
        protected bool CanExecuteGenerateSendForSignatureLinkCommand()
        {
            // When the user is disconnected, the error message is sent as part of evaluating
            // CanExecute, and the command is reported as disabled.
            if (!this.AppService.UserConnectionService.IsUserConnected)
            {
                this.MessengerInstance.Send(new ShowErrorMessageWindowMessage(
                    string.Format(AppResources.Message_ConnectionUnavailableNoAction, AppResources.Action_SendForSignature)));
                return false;
            }

            // Capabilities fetched here are stored through the setter, whose notification makes
            // the handler refresh this command again.
            if (this.ItemCapabilities == null)
            {
                // Loaded on the thread pool, so blocking here does not wait on the UI thread.
                this.ItemCapabilities = Task.Run(() => this.capabilityService.GetCapabilitiesAsync((Item) this.Item, removable: false)).GetAwaiter().GetResult();
            }

            // Enabled only when not busy and the signature check returns Allowed; every other
            // status disables the command.
            return !this.IsBusy && this.actionService.RightSignatureActions.CanSendForSignature(this.ItemCapabilities) == RightSignatureStatus.Allowed;
        }

        /// <summary>
        /// Sends this single item for signature and opens the returned URL in the web.
        /// </summary>
        protected async Task ExecuteGenerateSendForSignatureLinkCommand()
        {
            this.IsBusy = true;
            ActionResult<RightSignatureResponse> response;
            try
            {
                response = await this.actionService.RightSignatureActions.SendForSignatureAsync(new Collection<Item> { (Item) this.Item });
            }
            finally
            {
                this.IsBusy = false;
            }

            // The browser opens only when the documents were sent and a URL came back; any other
            // outcome shows the generic not-completed message.
            if (response.Result.Status == RightSignatureStatus.DocumentsSentForSignature && response.Result.Url != null)
            {
                this.MessengerInstance.Send(new OpenInWebMessage(response.Result.Url));
            }
            else
            {
                this.MessengerInstance.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// EditAccessControlsCommand
        /// </summary>
        protected bool CanExecuteEditAccessControlsCommand()
        {
            // Disabled while busy. The permission check receives Folder, which is null for
            // non-folders.
            return !this.IsBusy && this.permissionService.CanManageFolderPermissions(this.Folder);
        }

        protected void ExecuteEditAccessControlsCommand()
        {
            this.MessengerInstance.Send(new EditAccessControlsMessage(this.AccessControls));
        }

        /// <summary>
        /// AddPeopleToFolderCommand
        /// </summary>
        private bool CanExecuteAddPeopleToFolderCommand()
        {
            // Both a folder and permission to add people are needed; the PropertyChanged handler
            // refreshes this on IsFolder and Folder changes.
            return this.IsFolder && this.permissionService.CanAddPeopleToFolder(this.Folder);
        }

        private void ExecuteAddPeopleToFolderCommand()
        {
            // Mirrors the CanExecute folder check for callers that run the command without
            // checking first.
            if (this.Folder == null) return;

            this.MessengerInstance.Send(new AddPeopleToFolderStartMessage(this));
        }

        /// <summary>
        /// ManageFolderPermissionsCommand
        /// </summary>
        private bool CanExecuteManageFolderPermissionsCommand()
        {
            // Depends on the edit-access-controls check, which is why the handler refreshes this
            // command when EditAccessControlsCommand changes.
            return this.IsFolder && this.EditAccessControlsCommand.CanExecute();
        }

        private void ExecuteManageFolderPermissionsCommand()
        {
            if (this.Folder == null) return;

            this.MessengerInstance.Send(new ContextMenuActionStartMessage(this, ContextMenuAction.ManageFolderPermissions));
        }

        /// <summary>
        /// ViewDetailsCommand
        /// </summary>
        private void ExecuteViewDetailsCommand()
        {
            // Sends this view model with the ViewDetails action; a receiver of the message does
            // the work.
            this.MessengerInstance.Send(new ContextMenuActionStartMessage(this, ContextMenuAction.ViewDetails));
        }

        /// <summary>
        /// EditDescriptionCommand
        /// </summary>
        private bool CanExecuteEditDescriptionCommand()
        {
            // Checked on the thread pool, so blocking here does not wait on the UI thread.
            return !this.IsBusy && Task.Run(() => this.permissionService.CanEditNotes(this.Item as Item)).Result;
        }

        /// <summary>
        /// Saves the edited description as the item's notes. On failure, the text shown goes back
        /// to the item's stored description.
        /// </summary>
        private async Task ExecuteEditDescriptionCommand()
        {
            // Trims before saving, so the saved notes and the shown text both lose surrounding
            // whitespace.
            this.Description = this.Description.Trim();

            this.IsBusy = true;
            try
            {
                await this.actionService.ItemActions.EditNotesAsync((Item) this.Item, this.Description);
            }
            catch (Exception)
            {
                // Restores the last description stored on the item, either the one loaded by
                // LoadAsync or the one passed at construction.
                this.Description = ((Item) this.Item).Description;
            }

            // Reached on both success and a caught failure, so IsBusy returns to false either way.
            this.IsBusy = false;
        }
        #endregion

        #region Message Handling
        /// <summary>
        /// Re-announces the version and status-indicator properties so bindings re-read them after
        /// versions are deleted.
        /// </summary>
        private void HandleItemVersionsDeletedMessage(ItemVersionsDeletedMessage msg)
        {
            OnPropertyChanged(nameof(HasMultipleVersions));
            OnPropertyChanged(nameof(HasStatusIndicators));
        }

        #endregion

        /// <summary>
        /// Explicit interface implementation that forwards the base class's IsVisible.
        /// </summary>
        bool? IAutoCloseViewModel.IsVisible => IsVisible;

        /// <summary>
        /// Whether the app is connected now; read when the window handles a connection change.
        /// </summary>
        public bool? IsOnline => AppService?.ConnectionService?.IsConnected();
    }
}
