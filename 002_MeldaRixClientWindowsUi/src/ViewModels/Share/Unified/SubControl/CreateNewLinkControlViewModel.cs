/*
 * Drives a sub-control that creates one share link for one item. Load stores the item, parent
 * folder, send type and action type, fetches the current link options from the item share service,
 * lets that service override them, and refreshes the access-level warning. The create command
 * sends those options to CreateShare, keeps the returned share on success, publishes error text
 * and availability, and raises CreateLinkExecuted. The edit command opens a modal options window
 * over a view model built once in the constructor. When that window closes, changed options
 * replace the current ones, and either close path raises OptionsWindowClosed and clears IsBusy.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class CreateNewLinkControlViewModel : LinkViewModelBase, IShareWrapper
    {
        private static readonly string LogTag = "[CreateNewLinkControlViewModel]";
        readonly ILogger logger;
        private readonly IItemShareService itemShareService;
        /// <summary>
        /// Receives the result of each create attempt; it may be null, in which case it is skipped.
        /// </summary>
        private readonly Action<ShareResult> showErrorIfNecessary;

        /// <summary>
        /// Built once and reused for every options window, so its two event handlers are attached
        /// only once, in the constructor.
        /// </summary>
        private readonly ShareLinkOptionsWindowViewModel shareLinkOptionsWindowViewModel;

        private Api.Client.Models.Item itemToShare;
        private Api.Client.Models.Folder parentFolder;
        private ShareOptions currentShareOptions;
        private SendType sendType;
        private ShareActionType shareActionType;
        /// <summary>
        /// Holds the window most recently opened by the edit command; the close-request handler
        /// closes this instance.
        /// </summary>
        private ShareLinkOptionsWindow shareLinkOptionsWindow;
        /// <summary>
        /// True only while the close-request handler is closing the window itself, so the
        /// WindowClosed handler does not report a second, options-not-updated close.
        /// </summary>
        private bool closingEditOptionsWindow;

        private Api.Client.Models.Share share;
        public Api.Client.Models.Share Share
        {
            get { return share;  }
            private set { Set(() => Share, ref share, value); }
        }

        /// <summary>
        /// Reads itemToShare directly, so it needs Load to have set the item first.
        /// </summary>
        public string ItemVersionId => itemToShare.Id;

        public AsyncRelayCommand CreateLinkCommand
        {
            get => createLinkCommand;
            private set
            {
                if (createLinkCommand == value)
                {
                    return;
                }
                createLinkCommand = value;
                OnPropertyChanged(nameof(CreateLinkCommand));
            }
        }

        public RelayCommand EditLinkOptionsCommand
        {
            get => editLinkOptionsCommand;
            private set
            {
                if (editLinkOptionsCommand == value)
                {
                    return;
                }
                editLinkOptionsCommand = value;
                OnPropertyChanged(nameof(EditLinkOptionsCommand));
            }
        }

        private string shareAccessLevelWarning;
        public string ShareAccessLevelWarning
        {
            get => shareAccessLevelWarning;
            private set
            {
                if (shareAccessLevelWarning == value)
                {
                    return;
                }
                shareAccessLevelWarning = value;
                OnPropertyChanged(nameof(ShareAccessLevelWarning));
            }
        }

        public event EventHandler<OptionsWindowClosedEventArgs> OptionsWindowClosed;
        public event EventHandler<CreateLinkExecutedEventArgs> CreateLinkExecuted;

        private string shareLinkError;
        public string ShareLinkError
        {
            get => shareLinkError;
            private set
            {
                if (shareLinkError == value)
                {
                    return;
                }
                shareLinkError = value;
                OnPropertyChanged("ShareLinkError");
            }
        }

        private bool shareLinkAvailable;
        public bool ShareLinkAvailable
        {
            get => shareLinkAvailable;
            private set
            {
                if (shareLinkAvailable == value)
                {
                    return;
                }
                shareLinkAvailable = value;
                OnPropertyChanged(nameof(ShareLinkAvailable));
            }
        }

        /// <summary>
        /// Computed from currentShareOptions, which Load sets; UpdateAccessLevelWarning raises the
        /// change notification for this property whenever the options change.
        /// </summary>
        public bool ShowShareAccessLevelWarningAsError =>
            NeedToShowShareAccessLevelWarningAsError(currentShareOptions.ShareAccessLevel);

        public CreateNewLinkControlViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ILogger logger,
            IItemShareService itemShareService,
            Action<ShareResult> showErrorIfNecessary) : base(appService, messenger, dispatcherService, identityService)
        {
            this.logger = logger;
            this.itemShareService = itemShareService;

            CreateLinkCommand =
                new AsyncRelayCommand(ExecuteCreateLinkCommand);

            EditLinkOptionsCommand =
                new RelayCommand(ExecuteEditLinkOptionsCommand);

            this.showErrorIfNecessary = showErrorIfNecessary;
            shareLinkOptionsWindowViewModel =
                new ShareLinkOptionsWindowViewModel(appService, messenger, dispatcherService, identityService,
                    itemShareService,
                    comparisonParameters => false);
            // CloseRequestRaised carries the edited options, while WindowClosed covers the window
            // closing by any other route.
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.CloseRequestRaised
                += ShareOptionsView_CloseRequestRaised;
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.WindowClosed +=
                ShareOptionsView_WindowClosed;
        }

        public async Task Load(Api.Client.Models.Item itemToShare,
            Api.Client.Models.Folder parentFolder,
            SendType sendType,
            ShareActionType shareActionType)
        {
            // IsBusy stays true and IsLoaded false until the options are fetched and overridden;
            // if an await throws, neither is reset.
            IsBusy = true;
            IsLoaded = false;

            this.itemToShare = itemToShare;
            this.parentFolder = parentFolder;
            this.sendType = sendType;
            this.shareActionType = shareActionType;
            currentShareOptions = await itemShareService.GetCurrentOptions(ShareActionType.Link, true);
            // The service may adjust currentShareOptions for this folder, item, send type and
            // action type. The warning is computed afterwards, so it reflects the final options.
            itemShareService.OverrideShareOptionsIfNeeded(shareOptions: currentShareOptions,
                                                                 parent: parentFolder,
                                                                 itemsToShare: new List<Api.Client.Models.Item> { itemToShare },
                                                                     sendType: sendType,
                                                              shareActionType: shareActionType);
            UpdateAccessLevelWarning();
            IsBusy = false;
            IsLoaded = true;
        }

        private AsyncRelayCommand createLinkCommand;
        private RelayCommand editLinkOptionsCommand;

        private async Task ExecuteCreateLinkCommand()
        {
            var shareCreated = await CreateShareLink(currentShareOptions);

            // The analytics event is sent whether or not creation succeeded, with the options that
            // were used.
            AnalyticsService.SendTrackEvent(
                AnalyticsService.Events.Share.GetLink(LinkAction.CreateLink, currentShareOptions));

            // Share is passed only on success. On failure subscribers get null even though the
            // Share property may still hold a link from an earlier call.
            CreateLinkExecuted.Invoke(this, new CreateLinkExecutedEventArgs
            {
                Success = shareCreated,

                Share = shareCreated ? Share : null
            });
        }

        private void ExecuteEditLinkOptionsCommand()
        {
            // This busy state is cleared only in InvokeOptionsWindowClosedEvent, that is, after
            // the window closes by either path.
            IsBusy = true;
            shareLinkOptionsWindow = new ShareLinkOptionsWindow(shareLinkOptionsWindowViewModel);
            // The overlay is loaded in EditNew mode with the current options, so edits start from
            // what Load or an earlier edit produced.
            shareLinkOptionsWindowViewModel.ShareLinkOptionsOverlayViewModel.Load(
                parentFolder,
                new List<Api.Client.Models.Item> { itemToShare },
                sendType,
                shareActionType,
                UIAction.EditNew,
                currentShareOptions,
                true,
                null);
            // ShowDialog blocks until the window closes, so the close handlers run before this
            // method returns.
            shareLinkOptionsWindow.ShowDialog();
        }

        private void ShareOptionsView_CloseRequestRaised(object sender, ShareOptionsUpdateEventArgs updateEventArgs)
        {
            // If Close makes the overlay raise WindowClosed, that handler sees this flag and stays
            // silent. This handler then raises OptionsWindowClosed once, with the real
            // OptionsUpdated value.
            closingEditOptionsWindow = true;
            shareLinkOptionsWindow.Close();
            closingEditOptionsWindow = false;
            // Options are replaced only when the window reports an update, so cancelling keeps the
            // previous options and warning.
            if (updateEventArgs.OptionsUpdated)
            {
                currentShareOptions = updateEventArgs.UpdatedOptions;
                UpdateAccessLevelWarning();
            }

            InvokeOptionsWindowClosedEvent(updateEventArgs.OptionsUpdated);
        }

        private void ShareOptionsView_WindowClosed(object sender, EventArgs e)
        {
            // Reached when the window closes without a close request, which is reported as no
            // update.
            if (!closingEditOptionsWindow)
            {
                InvokeOptionsWindowClosedEvent(false);
            }
        }

        private void InvokeOptionsWindowClosedEvent(bool optionsUpdated)
        {
            OptionsWindowClosed?.Invoke(this, new OptionsWindowClosedEventArgs
            {
                OptionsUpdated = optionsUpdated
            });
            IsBusy = false;
        }

        private async Task<bool> CreateShareLink(ShareOptions newOptions)
        {
            IsBusy = true;
            var createResult = await itemShareService.CreateShare(parentFolder,
                                                                 new List<Api.Client.Models.Item> { itemToShare },
                                                                 newOptions,
                                                                 sendType);
            // Item1 is the created share and Item2 the outcome. On failure Share keeps any earlier
            // value.
            if (createResult.Item2.IsSuccess)
            {
                Share = createResult.Item1;
            }

            // Success is decided from the display text rather than IsSuccess: the link is marked
            // available, and the method returns true, only when ToDisplayString yields null or
            // empty text.
            ShareLinkError = createResult.Item2.ToDisplayString();
            showErrorIfNecessary?.Invoke(createResult.Item2);
            ShareLinkAvailable = ShareLinkError.IsNullOrEmpty();
            // After a failure this can log a link left over from an earlier successful call.
            logger.Debug($"{LogTag} Generated new share link : {Share?.Uri?.AbsoluteUri}");
            IsBusy = false;
            return ShareLinkError.IsNullOrEmpty();
        }

        private void UpdateAccessLevelWarning()
        {
            // Notifies first for the computed error flag, then recomputes the warning text from
            // both the access level and the access right.
            OnPropertyChanged(nameof(ShowShareAccessLevelWarningAsError));
            ShareAccessLevelWarning = AccessLevelWarnings.GetString(
                currentShareOptions.ShareAccessLevel,
                currentShareOptions.ShareAccessRight);
        }
    }

    /// <summary>
    /// Payload of CreateLinkExecuted: Success mirrors the create result, and Share is null when
    /// Success is false.
    /// </summary>
    public class CreateLinkExecutedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public Api.Client.Models.Share Share { get; set; }
    }
}
