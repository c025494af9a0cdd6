using MeldaRix.Client.Services;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Models.Extensions;

using GalaSoft.MvvmLight.Messaging;

using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Encapsulates everything needed to generate and share a share link
    /// </summary>
    public abstract class ShareLinkControlBaseViewModel : LinkViewModelBase
    {
        private const string LogTag = "[ShareLinkControlBaseViewModel]";

        /// <summary>
        /// Share link options
        /// </summary>
        protected readonly IItemShareService itemShareService;

        /// <summary>
        /// Service sent for copy/saving links
        /// </summary>
        protected readonly IClipboardService clipboardService;

        /// <summary>
        /// For accessing default email application
        /// </summary>
        protected readonly IMeldaRixRegistryWrapper registryHelper;

        /// <summary>
        /// For logging
        /// </summary>
        protected readonly ILogger logger;

        /// <summary>
        /// Delegate used to check whether an equivalent link already exists
        /// </summary>
        public delegate bool LinkAlreadyExistsDelegate(LinkControlViewModel viewModel, LinkComparisonParameters parameters);

        /// <summary>
        /// Allows the user of this class to be notified when the busy status changes,
        /// instead of directly binding to this class's IsBusy property
        /// </summary>
        public Action<bool> SetParentBusy
        {
            get { return setPanelStackBusy; }
            set
            {
                if (Equals(setPanelStackBusy, value)) return;
                setPanelStackBusy = value;
                OnPropertyChanged();
            }
        }
        private Action<bool> setPanelStackBusy;

        /// <summary>
        /// The current share
        /// </summary>
        protected MeldaRix.Api.Client.Models.Share share;

        /// <summary>
        /// The current share
        /// </summary>
        public virtual MeldaRix.Api.Client.Models.Share Share
        {
            get { return share; }

            protected set
            {
                // The URL is derived from Share, so it is raised only when Share actually changes.
                if (Set(() => Share, ref share, value))
                {
                    OnPropertyChanged(nameof(ShareLinkUrl));
                }
            }
        }

        /// <summary>
        /// The URL for the share link
        /// </summary>
        public string ShareLinkUrl => Share?.Uri?.AbsoluteUri;

        /// <summary>
        /// Whether the "Link copied!" message should be visible
        /// </summary>
        public bool LinkCopiedMessageVisibility
        {
            get { return linkCopiedMessageVisibility; }
            protected set { Set(() => LinkCopiedMessageVisibility, ref linkCopiedMessageVisibility, value); }
        }

        /// <summary>
        /// Whether the panel for link details should be visible
        /// </summary>
        public bool LinkPanelDisplayVisibility
        {
            get { return linkPanelDisplayVisibility; }
            protected set { Set(() => LinkPanelDisplayVisibility, ref linkPanelDisplayVisibility, value); }
        }

        /// <summary>
        /// Warning text to display about share access level option
        /// </summary>
        public string ShareAccessLevelWarning
        {
            get { return shareAccessLevelWarning; }
            protected set { Set(() => ShareAccessLevelWarning, ref shareAccessLevelWarning, value); }
        }

        /// <summary>
        /// String to display when share link fails
        /// </summary>
        public string ShareLinkError
        {
            get { return shareLinkError; }
            protected set { Set(() => ShareLinkError, ref shareLinkError, value); }
        }

        public bool ShareLinkAvailable
        {
            get => shareLinkAvailable;
            protected set
            {
                if (Set(ref shareLinkAvailable, value))
                {
                    // The copy command's enabled state follows this flag, so the binding has to be
                    // re-queried on every change.
                    CopyLinkCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Whether "Share Requires Recepient Sign-in Warning" is an error message
        /// </summary>
        public bool ShowShareAccessLevelWarningAsError
        {
            get
            {
                var accessLevel = currentShareOptions?.ShareAccessLevel;
                return NeedToShowShareAccessLevelWarningAsError(accessLevel);
            }
        }

        /// <summary>
        /// Whether this link should be a persistent link
        /// </summary>
        public virtual bool IsPersistentLink
        {
            get => isPersistentLink;

            protected set
            {
                if (isPersistentLink == value)
                {
                    return;
                }

                isPersistentLink = value;
                OnPropertyChanged(); ;
            }
        }

        /// <summary>
        /// Command that copy the link to clipboard
        /// </summary>
        public RelayCommand CopyLinkCommand
        {
            get => copyLinkCommand;
            protected set
            {
                if (Equals(copyLinkCommand, value))
                {
                    return;
                }

                copyLinkCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command that to edit link options
        /// </summary>
        public RelayCommand EditLinkOptionsCommand
        {
            get => editLinkOptionsCommand;
            protected set
            {
                if (Equals(editLinkOptionsCommand, value))
                {
                    return;
                }

                editLinkOptionsCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command that opens default email app and compose a email with link
        /// </summary>
        public RelayCommand EmailWithMailAppCommand
        {
            get => emailWithMailAppCommand;
            private set
            {
                if (Equals(emailWithMailAppCommand, value))
                {
                    return;
                }

                emailWithMailAppCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Whether or not the "Link copied!" message is visible
        /// </summary>
        protected bool linkCopiedMessageVisibility;
        /// <summary>
        /// Whether or not the link panel is visible (initial value is true)
        /// </summary>
        protected bool linkPanelDisplayVisibility = true;

        /// <summary>
        /// The warning when share access level needs to be lowered
        /// </summary>
        protected string shareAccessLevelWarning;
        /// <summary>
        /// The error when share link fails
        /// </summary>
        protected string shareLinkError;
        protected bool shareLinkAvailable;

        /// <summary>
        /// Flag for whether share is persistent
        /// </summary>
        private bool isPersistentLink;

        /// <summary>
        /// Command to copy link to clipboard
        /// </summary>
        private RelayCommand copyLinkCommand;

        /// <summary>
        /// Command to open email application
        /// </summary>
        private RelayCommand emailWithMailAppCommand;

        /// <summary>
        /// Command to edit link options
        /// </summary>
        private RelayCommand editLinkOptionsCommand;

        /// <summary>
        /// ShareLink sittings window
        /// </summary>
        protected ShareLinkOptionsWindowViewModel shareLinkOptionsWindowViewModel;

        protected ShareLinkOptionsWindow shareLinkOptionsWindow;

        /// <summary>
        /// Items to share via link
        /// </summary>
        protected IList<Item> itemsToShare = new List<Item>();

        /// <summary>
        /// parent folder
        /// </summary>
        protected Folder parentFolder;
        /// <summary>
        /// How are we sending items...?
        /// </summary>
        protected SendType sendType;
        /// <summary>
        /// Current share option
        /// </summary>
        protected ShareOptions currentShareOptions;
        /// <summary>
        /// What kind of sharing are we goint to do?
        /// </summary>
        protected ShareActionType shareActionType;
        /// <summary>
        /// We are currently in the process of closing the edit sharelink options window
        /// </summary>
        protected bool closingEditOptionsWindow;

        /// <summary>
        /// Constructor - should be called by derived class CTORs
        /// </summary>
        protected ShareLinkControlBaseViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            IMeldaRixRegistryWrapper registryHelper,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            //to forbid the loading of an empty ShareLinkControl
            IsLoaded = false;

            //Save the share options service, etc.
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.registryHelper = registryHelper;
            this.logger = logger;

            //Set up for command execution
            CopyLinkCommand = new RelayCommand(ExecuteCopyLinkCommand, CanExecuteCopyCommand);
            EditLinkOptionsCommand = new RelayCommand(ExecuteEditLinkOptionsCommand);
            EmailWithMailAppCommand = new RelayCommand(ExecuteEmailWithMailAppCommand, CanExecuteEmailWithMailAppCommand);

            //Set up for the link options window
            shareLinkOptionsWindowViewModel = new ShareLinkOptionsWindowViewModel(appService, messenger, dispatcherService, identityService, itemShareService, LinkAlreadyExists);
            // These handlers are removed in OnUnloaded; without that call the options window keeps
            // this object alive.
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.CloseRequestRaised += ShareOptionsView_CloseRequestRaised;
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.WindowClosed += ShareOptionsView_WindowClosed;
        }

        /// <summary>
        /// Must be called when the window containing this viewmodel is unloaded.
        /// </summary>
        public void OnUnloaded()
        {
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.CloseRequestRaised -= ShareOptionsView_CloseRequestRaised;
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.WindowClosed -= ShareOptionsView_WindowClosed;
        }

        /// <summary>
        /// The base class never reports an existing link; subclasses override this to detect
        /// duplicates.
        /// </summary>
        public virtual bool LinkAlreadyExists(LinkComparisonParameters parameters)
        {
            return false;
        }

        /// <summary>
        /// Create a share link with current share link sittings
        /// </summary>
		protected async Task<bool> UpdateShareLinkAndOptions(ShareOptions newOptions, bool? appendItemsToFeed = null)
        {
            IsBusy = true;

            // A new share is created when there is none yet or the first item is a connector item;
            // this indexes element 0, so an empty item list throws.
            var empty = Share == null || itemsToShare[0].IsConnectorItem();

            // Creation passes the persistent flag; an existing persistent share takes the
            // permanent update path, and any other share takes the normal update.
            var (share, shareResult) = empty
                ? await itemShareService.CreateShare(parentFolder, itemsToShare, newOptions, sendType, IsPersistentLink)
                : IsPersistentLink
                    ? await itemShareService.UpdatePermamentShare(Share, parentFolder, newOptions, false)
                    : await itemShareService.UpdateShare(Share, parentFolder, itemsToShare, newOptions, sendType, appendItemsToFeed);

            if (shareResult.IsSuccess)
            {
                // Share and options change only on success, so a failure leaves the previous link
                // and options in place.
                Share = share;
                currentShareOptions = newOptions;
            }

            HandleShareResult(shareResult);

            // The link stays usable after a failed update of an existing share, because the
            // earlier link is still valid; a failed creation leaves it unavailable.
            ShareLinkAvailable = ShareLinkError.IsNullOrEmpty() || !empty;
            logger.Debug($"{LogTag} Generated/updated share link : {Share?.Uri?.AbsoluteUri}");

            //Update the warning about insufficient recipient access rights if necessary
            UpdateAccessLevelWarning();

            IsBusy = false;

            // This return relies on HandleShareResult having set or cleared ShareLinkError for
            // this result.
            return ShareLinkError.IsNullOrEmpty();
        }

        protected bool CanExecuteCopyCommand()
        {
            return ShareLinkAvailable;
        }

        protected async void ExecuteCopyLinkCommand()
        {
            Uri result = null;
            try
            {
                // A null or malformed URL throws here; the copy is then dropped after logging.
                result = new Uri(ShareLinkUrl);
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} url format error");
                return;
            }

            clipboardService.SetUri(result); // Setting URI to rehydrate selection after toast

            logger.Debug($"{LogTag} Copied link to clipboard");

            // Toggle on "Link copied!" message
            SetLinkCopiedStatus(true);

            MessengerInstance.Send(
                new LinkGenerationCompleteMessage(result, itemsToShare.Snapshot()));

            // Wait 1.5s, then switch back to share link
            await Task.Delay(1500);

            // Toggle off "Link copied!" message
            SetLinkCopiedStatus(false);

        }

        protected bool CanExecuteEmailWithMailAppCommand()
        {
            // Email is available only when the registry names a default email client.
            return !string.IsNullOrWhiteSpace(registryHelper.GetDefaultEmailClient());
        }

        protected void ExecuteEmailWithMailAppCommand()
        {
            if (Share == null)
            {
                logger.Warn($"{LogTag} ExecuteEmailWithMailAppCommand called with null share");
                return;
            }

            if (Share.Uri == null)
            {
                logger.Warn($"{LogTag} ExecuteEmailWithMailAppCommand called with null share link");
                return;
            }

            try
            {
                // Busy is reset in finally, so a failure while tracking or sending does not leave
                // the view busy.
                IsBusy = true;

                AnalyticsService.SendTrackEvent(
                    AnalyticsService.Events.Share.EmailWithApp(
                        itemShareService.ShouldShareAsBundle(itemsToShare)
                            ? MeldaRixType.Folders
                            : MeldaRixType.Files
                    )
                );

                MessengerInstance.Send(
                    new GetShareLinkCompleteMessage(Share.Uri, itemsToShare.Snapshot()));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ExecuteEditLinkOptionsCommand()
        {
            OpenLinkOptions(UIAction.Edit);
        }

        /// <summary>
        /// Open share options panel window
        /// </summary>
        public void OpenLinkOptions(UIAction uiAction)
        {
            // Busy is cleared only by OnShareOptionsViewClose, through either close handler.
            IsBusy = true;

            //The view for share link options
            shareLinkOptionsWindow = new ShareLinkOptionsWindow(shareLinkOptionsWindowViewModel);

            // The view model must be loaded before ShowDialog, since ShowDialog blocks until the
            // window closes.
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.Load(parentFolder, itemsToShare, sendType, shareActionType, uiAction, currentShareOptions, IsPersistentLink, share);
            shareLinkOptionsWindow.ShowDialog();
        }

        /// <summary>
        /// Do necessary work to load a new list of items
        /// </summary>
        protected async Task InternalLoad(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, ShareActionType shareActionType, bool isPersistent, Func<Task> additionalLoadLogic)
        {
            // Requests and encrypted email are rejected before any state changes.
            if(sendType is SendType.RequestItems or SendType.EncryptedEmail)
            {
                throw new ArgumentException($"{sendType} is not a supported {nameof(SendType)}", nameof(sendType));
            }
            if(shareActionType != ShareActionType.Link)
            {
                throw new ArgumentException($"Only Link is supported", nameof(shareActionType));
            }
            IsBusy = true;
            IsLoaded = false;

            this.itemsToShare = itemsToShare;
            this.parentFolder = parentFolder;
            this.sendType = sendType;
            this.shareActionType = shareActionType;
            // The persistent flag must be set before additionalLoadLogic runs, because that logic
            // may create a share.
            IsPersistentLink = isPersistent;

            await additionalLoadLogic();

            //Hide the link copied message
            LinkCopiedMessageVisibility = false;

            //make sure the Link panel is always visible
            LinkPanelDisplayVisibility = true;

            IsBusy = false;

            IsLoaded = true;
        }

        protected async void ShareOptionsView_CloseRequestRaised(object sender, ShareOptionsUpdateEventArgs updateEventArgs)
        {
            // The flag stops the WindowClosed handler raised by Close from reporting a second
            // close without changes.
            closingEditOptionsWindow = true;
            shareLinkOptionsWindow.Close();
            closingEditOptionsWindow = false;
            if (updateEventArgs.OptionsUpdated)
            {
                await UpdateShareLinkAndOptions(updateEventArgs.UpdatedOptions);
            }

            // This runs after the awaited update, so the close is reported only once the link
            // update has finished.
            OnShareOptionsViewClose(updateEventArgs.OptionsUpdated);
        }

        protected void ShareOptionsView_WindowClosed(object sender, EventArgs e)
        {
            // Reached when the user closes the window directly; this is treated as closing without
            // updated options.
            if (!closingEditOptionsWindow)
            {
                OnShareOptionsViewClose(false);
            }
        }

        protected virtual void OnShareOptionsViewClose(bool optionsUpdated)
        {
            IsBusy = false;
        }

        /// <summary>
        /// Update info related to recipient login requirements
        /// </summary>
        protected void UpdateAccessLevelWarning()
        {
            OnPropertyChanged(nameof(ShowShareAccessLevelWarningAsError));
            // currentShareOptions must already be set, or this throws.
            ShareAccessLevelWarning = AccessLevelWarnings.GetString(currentShareOptions.ShareAccessLevel, currentShareOptions.ShareAccessRight);
        }

        /// <summary>
        /// Get current share option
        /// </summary>
        protected async Task GetCurrentOptions()
        {
            currentShareOptions = await itemShareService.GetCurrentOptions(shareActionType, true);
            // Options are adjusted for these items with persistence off, no matter what
            // IsPersistentLink is.
            itemShareService.OverrideShareOptionsIfNeeded(currentShareOptions, parentFolder, itemsToShare, sendType, shareActionType, isPersistent: false);
        }

        private void SetLinkCopiedStatus(bool visible)
        {
            // Toggle link message visibility
            LinkCopiedMessageVisibility = visible;

            // If link message is visible, Link Panel is invisible
            // If link message is invisible, Link Panel is visible
            LinkPanelDisplayVisibility = !visible;
        }

        /// <summary>
        /// Trigger notifications so that they directly reflect the
        /// status of this class's IsBusy property
        /// </summary>
        public override bool IsBusy
        {
            get => base.IsBusy;
            set
            {
                // When a parent handles busy state, only the parent is told; this object's own
                // IsBusy is then left unchanged.
                if (SetParentBusy == null)
                {
                    base.IsBusy = value;
                }
                else
                {
                    SetParentBusy?.Invoke(value);
                }
            }
        }
        protected abstract void HandleShareResult(ShareResult shareResult);

    }
}
