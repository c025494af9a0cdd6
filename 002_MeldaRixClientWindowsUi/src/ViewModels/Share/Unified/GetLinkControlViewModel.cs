/*
 * Drives a share panel that lists the web links for the items being shared and lets the user add,
 * delete, copy and email them. LoadAsync accepts only the SendFile send type and the Link action.
 * It loads the file list and the storage message, then fetches the unexpired shares of the first
 * item. It fills LinkControlViewModelList either with one LinkControlViewModel per existing share
 * or with the single create-new control. Each link control gets delegates back to this object so
 * it can check for duplicates, ask for confirmation, remove itself and report errors. New links
 * come from the create-new control's event or from AddLinkCommand's options window, and IsBusy
 * gates the add and email commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Windows;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Util.Clock;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class GetLinkControlViewModel : ScrollingViewModelBase
    {
        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly IClock clock;
        private readonly IMeldaRixRegistryWrapper registryHelper;
        private readonly ILogger logger;
        /// <summary>
        /// Awaited by ExecuteSendEmailCommand with the send type, parent folder and items that
        /// LoadAsync stored.
        /// </summary>
        private readonly ShareViewModelBase.ShowDialogDelegate showEmailDialog;

        private RelayCommand addLinkCommand;

        /// <summary>
        /// Like the other command and child properties here, the private setter raises a change
        /// notification only when a different reference is assigned.
        /// </summary>
        public RelayCommand AddLinkCommand
        {
            get { return addLinkCommand; }
            private set
            {
                if (addLinkCommand != value)
                {
                    addLinkCommand = value;
                    OnPropertyChanged("AddLinkCommand");
                }
            }
        }

        private static readonly string LogTag = "[GetLinkControlViewModel]";

        private RelayCommand sendEmailCommand;

        public RelayCommand SendEmailCommand
        {
            get { return sendEmailCommand; }
            private set
            {
                if (sendEmailCommand != value)
                {
                    sendEmailCommand = value;
                    OnPropertyChanged("SendEmailCommand");
                }
            }
        }

        private RelayCommand dismissErrorCommand;

        public RelayCommand DismissErrorCommand
        {
            get { return dismissErrorCommand; }
            private set
            {
                if (dismissErrorCommand != value)
                {
                    dismissErrorCommand = value;
                    OnPropertyChanged("DismissErrorCommand");
                }
            }
        }

        private FileListViewModel fileListViewModel;

        public FileListViewModel FileListViewModel
        {
            get { return fileListViewModel; }
            private set
            {
                if (fileListViewModel != value)
                {
                    fileListViewModel = value;
                    OnPropertyChanged("FileListViewModel");
                }
            }
        }

        private CreateNewLinkControlViewModel createNewLinkControlViewModel;

        public CreateNewLinkControlViewModel CreateNewLinkControlViewModel
        {
            get { return createNewLinkControlViewModel; }
            private set
            {
                if (createNewLinkControlViewModel != value)
                {
                    createNewLinkControlViewModel = value;
                    OnPropertyChanged("CreateNewLinkControlViewModel");
                }
            }
        }

        private AccountStorageErrorViewModel accountStorageErrorViewModel;

        public AccountStorageErrorViewModel AccountStorageErrorViewModel
        {
            get { return accountStorageErrorViewModel; }
            private set
            {
                if (accountStorageErrorViewModel != value)
                {
                    accountStorageErrorViewModel = value;
                    OnPropertyChanged("AccountStorageErrorViewModel");
                }
            }
        }

        // Full list of controls that are currently being displayed, may mix creation and action modes
        private ObservableCollection<IShareWrapper> linkControlViewModelList;

        public ObservableCollection<IShareWrapper> LinkControlViewModelList
        {
            get { return linkControlViewModelList; }
            private set
            {
                if (linkControlViewModelList != value)
                {
                    linkControlViewModelList = value;
                    OnPropertyChanged("LinkControlViewModelList");
                }
            }
        }

        /// <summary>
        /// LoadAsync clears and refills this same list instance rather than replacing it, so
        /// loading never raises the ExistingShares change notification; DeleteLink removes entries
        /// from it.
        /// </summary>
        private List<Api.Client.Models.Share> existingShares = new List<Api.Client.Models.Share>();

        /// <summary>
        /// Share actions that need to be loaded initially into the Link Control
        /// </summary>
        public List<Api.Client.Models.Share> ExistingShares
        {
            get { return existingShares; }
            private set
            {
                if (existingShares != value)
                {
                    existingShares = value;
                    OnPropertyChanged("ExistingShares");
                }
            }
        }

        private bool hasError;

        /// <summary>
        /// Set by ShowErrorIfNecessary on a failed result and cleared only by ClearError, which
        /// DismissErrorCommand calls.
        /// </summary>
        public bool HasError
        {
            get { return hasError; }
            set { Set(() => HasError, ref hasError, value); }
        }

        private string errorMessageText;

        public string ErrorMessageText
        {
            get { return errorMessageText; }
            set { Set(() => ErrorMessageText, ref errorMessageText, value); }
        }

        private bool showLinks;

        public bool ShowLinks
        {
            get { return showLinks; }
            set { Set(() => ShowLinks, ref showLinks, value); }
        }

        /// <summary>
        /// True while the create-new control is the entry shown in LinkControlViewModelList.
        /// </summary>
        private bool showCreateLinkControl;

        public bool ShowCreateLinkControl
        {
            get { return showCreateLinkControl; }
            set { Set(() => ShowCreateLinkControl, ref showCreateLinkControl, value); }
        }

        private bool showSendEmail;

        public bool ShowSendEmail
        {
            get { return showSendEmail; }
            set { Set(() => ShowSendEmail, ref showSendEmail, value); }
        }

        /// <summary>
        /// Assigned from outside and invoked after a link is added through the options window; if
        /// it is unset, the null-conditional call skips scrolling.
        /// </summary>
        private Action scrollToEnd;

        public Action ScrollToEnd
        {
            get => scrollToEnd;
            set
            {
                if (scrollToEnd != value)
                {
                    scrollToEnd = value;
                    OnPropertyChanged("ScrollToEnd");
                }
            }
        }

        /// <summary>
        /// Captured by LoadAsync and reused later by DeleteLink, AddLinkCommand, the create-link
        /// handler and the email command; they hold default values until LoadAsync runs.
        /// </summary>
        private Folder parentFolder;
        private SendType sendType;
        private Api.Client.Models.ShareActionType shareActionType;

        public GetLinkControlViewModel(IAppService appService,
                                       IMessenger messenger,
                                       IUIDispatcherService dispatcherService,
                                       IIdentityService identityService,
                                       IItemShareService itemShareService,
                                       IClipboardService clipboardService,
                                       IClock clock,
                                       IMeldaRixRegistryWrapper registryHelper,
                                       ILogger logger,
                                       ITransferQueue transferQueue,
                                       IInternalActionService internalActionService,
                                       ICapabilityService capabilityService,
                                       IActionService actionService,
                                       ShareViewModelBase.ShowDialogDelegate showEmailDialog)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Both command CanExecute methods read !IsBusy, so every IsBusy change must re-raise
            // CanExecuteChanged or the buttons would keep a stale enabled state. The handler is
            // attached before the commands are created further down, hence the null checks.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "IsBusy":
                        if (AddLinkCommand != null)
                        {
                            AddLinkCommand.RaiseCanExecuteChanged();
                        }
                        if (SendEmailCommand != null)
                        {
                            SendEmailCommand.RaiseCanExecuteChanged();
                        }
                        break;
                }
            };

            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.clock = clock;
            this.registryHelper = registryHelper;
            this.logger = logger;
            this.showEmailDialog = showEmailDialog;

            AccountStorageErrorViewModel = new AccountStorageErrorViewModel(appService,
                                                       messenger,
                                                       dispatcherService,
                                                       identityService,
                                                       logger,
                                                       null);

            // The file list receives this view model's SetBusy method as a callback.
            FileListViewModel = new FileListViewModel(appService, messenger, dispatcherService, identityService, transferQueue, internalActionService, capabilityService, actionService, logger, SetBusy);
            // The create-new control receives ShowErrorIfNecessary, so its share failures appear
            // in this panel's error banner.
            CreateNewLinkControlViewModel = new CreateNewLinkControlViewModel(appService,
                                                                              messenger,
                                                                              dispatcherService,
                                                                              identityService,
                                                                              logger,
                                                                              itemShareService,
                                                                              ShowErrorIfNecessary);
            // When the create-new control produces a share, the handler swaps that control for a
            // real link control.
            CreateNewLinkControlViewModel.CreateLinkExecuted += CreateNewLinkControlViewModel_CreateLinkExecuted;
            LinkControlViewModelList = new ObservableCollection<IShareWrapper>();

            AddLinkCommand = new RelayCommand(ExecuteAddLinkCommand, CanExecuteAddLinkCommand);
            SendEmailCommand = new RelayCommand(ExecuteSendEmailCommand, CanExecuteSendEmailCommand);
            DismissErrorCommand = new RelayCommand(ExecuteDismissErrorCommand);
            OnScrollChangedCommand = new RelayCommand<OnScrollChangedParameters>(ExecuteOnScrollChangedCommand);

            // Detached again by Reset and by OnItemsToShareChanged itself, and it is not
            // reattached in LoadAsync.
            FileListViewModel.ItemsToShareChanged += OnItemsToShareChanged;
        }

        /// <summary>
        /// Removing a handler that is already detached has no effect, so Reset is harmless after
        /// OnItemsToShareChanged has run.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            FileListViewModel.ItemsToShareChanged -= OnItemsToShareChanged;
        }

        /// <summary>
        /// Runs the base handling once and then unsubscribes, so later item changes in the file
        /// list are not forwarded here.
        /// </summary>
        public override void OnItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            base.OnItemsToShareChanged(sender, e);

            FileListViewModel.ItemsToShareChanged -= OnItemsToShareChanged;
        }

        /// <summary>
        /// Handed to every LinkControlViewModel as a callback. It returns true when some other
        /// entry in LinkControlViewModelList has a share that matches the access right, access
        /// level, expiration, stream-ID mode and, if needed, the item version.
        /// </summary>
        public bool LinkAlreadyExists(LinkControlViewModel childControl, LinkComparisonParameters parameters)
        {
            if (parameters.AccessRightType == null || parameters.AccessLevel == null)
            {
                // Only HasValue is logged, so the message shows which of the two parameters was
                // missing.
                logger.Warn($"{LogTag} {nameof(LinkAlreadyExists)} called with null values; Access right = {parameters.AccessRightType.HasValue} Access level = {parameters.AccessLevel.HasValue}");
                return false; //Defensive programming; if we've been called by mistake, just allow a new share creation.
            }

            //Parameters are non-null primitive types, one can simply directly compare.
            return LinkControlViewModelList.Any(
                x =>
                {
                    // The asking control is skipped, so keeping a link's own current settings
                    // never counts as a duplicate of itself.
                    if (x == childControl) return false;
                    // An entry whose Share is null yields null here; since both parameters are
                    // non-null at this point, such an entry never matches.
                    if (x.Share?.ShareAccessRight?.AccessRightType != parameters.AccessRightType) return false;
                    if (x.Share?.ShareAccessLevel != parameters.AccessLevel) return false;

                    // A share with no expiration date, or one expiring on DateTime.MaxValue's
                    // date, counts as never expiring.
                    bool defaultExpiration = x.Share?.ExpirationDate == null ||
                                             x.Share?.ExpirationDate?.Date == DateTime.MaxValue.Date;

                    // Either both sides never expire or both have a date that is exactly equal.
                    // For example, a stored share without expiration checked against a request
                    // that has one fails here; two dated values must match to the tick, not just
                    // the day.
                    if (defaultExpiration && parameters.ShareExpiration.HasValue) return false;
                    if (!defaultExpiration && !parameters.ShareExpiration.HasValue) return false;
                    if (!defaultExpiration && x.Share?.ExpirationDate != parameters.ShareExpiration) return false;

                    // When stream IDs are not used, the item version must also match, so links to
                    // different versions of the same item are separate. With stream IDs the
                    // version is ignored.
                    if (x.Share?.UsesStreamIDs != parameters.UseStreamIds) return false;
                    if (!parameters.UseStreamIds && x.ItemVersionId != parameters.ItemVersionId) return false;
                    return true;
                });
        }

        /// <summary>
        /// Passed to each link control, which calls it to remove itself from both ExistingShares
        /// and the displayed list.
        /// </summary>
        public async Task DeleteLink(LinkControlViewModel childControl)
        {
            ExistingShares.Remove(childControl.Share);
            LinkControlViewModelList.Remove(childControl);

            //Case where all links have been deleted by the user, but we still need to be able to create a new link
            if (!LinkControlViewModelList.Any())
            {
                // The same create-new control instance is reloaded with the first item and the
                // stored context. This needs ItemsToShare to be non-empty, because First throws on
                // an empty list.
                await CreateNewLinkControlViewModel.Load(ItemsToShare.First(), parentFolder, sendType, shareActionType);
                LinkControlViewModelList.Add(CreateNewLinkControlViewModel);
                ShowCreateLinkControl = true;
            }
        }

        /// <summary>
        /// The caller must pass a non-empty item list, because the share lookup and the create-new
        /// control both use only the first item.
        /// </summary>
        public async Task LoadAsync(IList<Api.Client.Models.Item> itemsToShare,
                                    Folder parentFolder,
                                    SendType sendType,
                                    Api.Client.Models.ShareActionType shareActionType,
                                    bool showSendEmailOption)
        {
            IsBusy = true;
            ShowLinks = false;
            // Any send type other than SendFile, or any action other than Link, throws
            // ArgumentException before any state is stored.
            if (sendType != SendType.SendFile)
            {
                throw new ArgumentException("Only SendFile is a supported SendType", nameof(sendType));
            }

            if (shareActionType != ShareActionType.Link)
            {
                throw new ArgumentException("Only Link is a supported ShareActionType", nameof(shareActionType));
            }

            this.ItemsToShare = itemsToShare;
            // The parent folder is worked out from the items rather than taken from the
            // parentFolder argument, and the stored field is what later commands use.
            this.parentFolder = this.GetParentFolderForItems(this.ItemsToShare);
            this.sendType = sendType;
            this.shareActionType = shareActionType;
            ShowCreateLinkControl = false;
            ShowSendEmail = showSendEmailOption;

            FileListViewModel.LoadFileList(itemsToShare, true);

            AccountStorageErrorViewModel.LoadMessage(true);

            // Both lists are emptied first so that calling LoadAsync again does not duplicate
            // entries.
            ExistingShares.Clear();
            LinkControlViewModelList.Clear();

            // This local holds the service response and hides the field of the same name; the
            // shares are copied into the field through ExistingShares. Expired shares are
            // excluded.
            var existingShares = await itemShareService.GetSharesForItemByStreamId(itemsToShare.First(), includeExpired: false);
            // A failed lookup falls back to the create-new control and does not set the error
            // banner.
            if (existingShares.Result.IsSuccess)
            {
                ExistingShares.AddRange(existingShares.Shares);
                if (ExistingShares.Any())
                {
                    await AddExistingLinks(itemsToShare, parentFolder, sendType, shareActionType);
                }
                else
                {
                    await ShowCreateNewLinkViewModel(itemsToShare, parentFolder, sendType, shareActionType);
                }
            }
            else
            {
                await ShowCreateNewLinkViewModel(itemsToShare, parentFolder, sendType, shareActionType);
            }

            // The list is revealed only after it is fully built.
            IsLoaded = true;
            ShowLinks = true;
            IsBusy = false;
        }

        /// <summary>
        /// Adds the single shared create-new control, loaded for the first item, as the only entry.
        /// </summary>
        private async Task ShowCreateNewLinkViewModel(IList<Api.Client.Models.Item> itemsToShare,
                                                      Folder parentFolder,
                                                      SendType sendType,
                                                      Api.Client.Models.ShareActionType shareActionType)
        {
            await CreateNewLinkControlViewModel.Load(itemsToShare.First(), parentFolder, sendType, shareActionType);
            LinkControlViewModelList.Add(CreateNewLinkControlViewModel);
            ShowCreateLinkControl = true;
        }

        /// <summary>
        /// A successful result returns early without clearing an error that is already shown, so
        /// the banner stays until ClearError runs.
        /// </summary>
        public void ShowErrorIfNecessary(ShareResult shareResult)
        {
            if (shareResult.IsSuccess)
            {
                return;
            }

            ErrorMessageText = shareResult.ToDisplayString();
            HasError = true;
        }

        public void ClearError()
        {
            ErrorMessageText = string.Empty;
            HasError = false;
        }

        /// <summary>
        /// This is needed to show the same confirm dialog on a view model.
        /// </summary>
        /// <returns>A value that specifies whether the choice was confirmed or not.</returns>
        /// <param name="title">Title of the dialog.</param>
        /// <param name="message">Message to be shown in the dialog.</param>
        /// <param name="buttonText">Text to be shown in the OK button.</param>
        public bool ConfirmChoice(string title, string message, string buttonText)
        {
            // Shows a modal MessageWindow that blocks until it closes.
            MessageWindow window = new MessageWindow(message)
            {
                TitleText = title,
                OkCommandText = buttonText
            };
            window.ShowDialog();
            // A null DialogResult, such as a window closed without choosing, becomes false.
            return window.DialogResult.GetValueOrDefault();
        }

        /// <summary>
        /// Creates one link control per existing share, oldest first by CreationDate. Each control
        /// is loaded with its share before it is added to the list.
        /// </summary>
        private async Task AddExistingLinks(IList<Api.Client.Models.Item> itemsToShare,
                                            Folder parentFolder,
                                            SendType sendType,
                                            Api.Client.Models.ShareActionType shareActionType)
        {
            foreach (var existingShare in ExistingShares.OrderBy(x=>x.CreationDate))
            {
                var linkControlViewModel = new LinkControlViewModel(AppService,
                                                                    this.MessengerInstance,
                                                                    DispatcherService,
                                                                    IdentityService,
                                                                    logger,
                                                                    clipboardService,
                                                                    itemShareService,
                                                                    clock,
                                                                    registryHelper,
                                                                     LinkAlreadyExists,
                                                                     ConfirmChoice,
                                                                     DeleteLink,
                                                                     ShowErrorIfNecessary);

                    await linkControlViewModel.Load(itemsToShare, parentFolder, sendType, shareActionType, true, existingShare);
                    LinkControlViewModelList.Add(linkControlViewModel);
                // Set on every iteration. Because this method runs only when ExistingShares is
                // non-empty, the create control ends up hidden.
                ShowCreateLinkControl = false;
            }
        }

        private bool CanExecuteAddLinkCommand()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Builds a link control but does not list it yet. It opens the options window in create
        /// mode, and the control is added only when that window closes with updated options and no
        /// error. IsBusy is cleared by the close handler, not here.
        /// </summary>
        private async void ExecuteAddLinkCommand()
        {
            IsBusy = true;

            var linkControlViewModel = new LinkControlViewModel(AppService,
                                                                this.MessengerInstance,
                                                                DispatcherService,
                                                                IdentityService,
                                                                logger,
                                                                clipboardService,
                                                                itemShareService,
                                                                clock,
                                                                registryHelper,
                                                                LinkAlreadyExists,
                                                                ConfirmChoice,
                                                                DeleteLink,
                                                                ShowErrorIfNecessary);

            await linkControlViewModel.Load(ItemsToShare, parentFolder, sendType, shareActionType, isPersistent: true, false);
            // Subscribed before the options window opens so the close is not missed.
            linkControlViewModel.OptionsWindowClosed += LinkControlViewModel_OptionsWindowClosed;
            linkControlViewModel.OpenLinkOptions(UIAction.Create);
        }

        private void LinkControlViewModel_OptionsWindowClosed(object sender, OptionsWindowClosedEventArgs e)
        {
            var linkControlViewModel = sender as LinkControlViewModel;
            try
            {
                if (linkControlViewModel == null)
                {
                    logger.Error($"{LogTag} {nameof(LinkControlViewModel_OptionsWindowClosed)} called from unexpected source: {sender?.GetType()}");
                    return;
                }

                // When options are not updated or a link error is reported, the new control is
                // never added and is simply dropped.
                if (e.OptionsUpdated && string.IsNullOrEmpty(linkControlViewModel.ShareLinkError))
                {
                    LinkControlViewModelList.Add(linkControlViewModel);
                    // Removing the create-new control when it is not in the list has no effect, so
                    // this is also correct when links already exist.
                    LinkControlViewModelList.Remove(CreateNewLinkControlViewModel);
                    ShowCreateLinkControl = false;
                    ScrollToEnd?.Invoke();
                    // The new link is copied to the clipboard straight away.
                    linkControlViewModel.CopyLinkCommand.Execute();
                }
            }
            finally
            {
                // Unsubscribing stops a dropped control from calling back into this view model.
                // IsBusy is reset even after the early return for an unexpected sender.
                if (linkControlViewModel != null)
                {
                    linkControlViewModel.OptionsWindowClosed -= LinkControlViewModel_OptionsWindowClosed;
                }
                IsBusy = false;
            }
        }

        /// <summary>
        /// Raised by the create-new control. On success it replaces that control with a full link
        /// control for the new share and copies the link.
        /// </summary>
        private async void CreateNewLinkControlViewModel_CreateLinkExecuted(object sender, CreateLinkExecutedEventArgs e)
        {
            var createNewLinkViewModel = sender as CreateNewLinkControlViewModel;
            try
            {
                if (createNewLinkViewModel == null)
                {
                    logger.Error($"{LogTag} {nameof(CreateNewLinkControlViewModel_CreateLinkExecuted)} called from unexpected source: {sender?.GetType()}");
                    return;
                }

                // A failed or share-less result leaves the create-new control in place.
                if (e.Success && e.Share != null)
                {
                    IsBusy = true;

                    var linkControlViewModel = new LinkControlViewModel(AppService,
                                                                        this.MessengerInstance,
                                                                        DispatcherService,
                                                                        IdentityService,
                                                                        logger,
                                                                        clipboardService,
                                                                        itemShareService,
                                                                        clock,
                                                                        registryHelper,
                                                                        LinkAlreadyExists,
                                                                        ConfirmChoice,
                                                                        DeleteLink,
                                                                        ShowErrorIfNecessary);
                    await linkControlViewModel.Load(ItemsToShare, parentFolder, sendType, shareActionType, true, e.Share);
                    LinkControlViewModelList.Add(linkControlViewModel);
                    LinkControlViewModelList.Remove(CreateNewLinkControlViewModel);
                    ShowCreateLinkControl = false;
                    linkControlViewModel.CopyLinkCommand.Execute();
                }
            }
            finally
            {
                // Runs on every path, so IsBusy is also set to false when it was never set to true
                // here.
                IsBusy = false;
            }
        }

        private bool CanExecuteSendEmailCommand()
        {
            return !IsBusy;
        }

        /// <summary>
        /// The finally block resets IsBusy even if the dialog delegate throws; the exception still
        /// escapes this async void method.
        /// </summary>
        private async void ExecuteSendEmailCommand()
        {
            IsBusy = true;
            try
            {
                await showEmailDialog(sendType, parentFolder, ItemsToShare);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ExecuteDismissErrorCommand()
        {
            ClearError();
        }
    }
}
