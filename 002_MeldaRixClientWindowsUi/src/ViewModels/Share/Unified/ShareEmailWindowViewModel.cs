/*
 * Coordinates the email share window. It holds one ShareByEmailControlViewModel for writing the
 * email and one ShareEmailOptionsOverlayViewModel for editing options. It also keeps the state
 * both share: ItemsToShare, ParentFolder, SendType and CurrentShareOptions. The constructor
 * creates both children and wires their events here, and Reset detaches every one of those
 * handlers. LoadAsync fetches the saved email options, may switch to encrypted email, then loads
 * both children. After that, events from the email control (items changed, encryption toggled,
 * send finished, close requested) update the shared state and push it back to the children.
 * Opening the options editor hides the email control, and closing it shows the control again.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Services;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Cbfs.Services;
using System.Threading.Tasks;
using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Sync.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareEmailWindowViewModel : ShareViewModelBase
    {
        private ShareByEmailControlViewModel shareByEmailControlViewModel;
        private ShareEmailOptionsOverlayViewModel shareEmailOptionsOverlayViewModel;
        /// <summary>
        /// The same reference goes to both children. EncryptEmailChanged also edits it in place,
        /// which does not raise a property change.
        /// </summary>
        private ShareOptions currentShareOptions;
        private readonly ICapabilityService capabilityService;
        private readonly IItemShareService itemShareService;
        private readonly IContactService contactService;
        private readonly ITransferQueue transferQueue;
        private readonly IViewModelService viewModelService;
        private readonly ILocalUserService localUserService;
        private readonly IInternalActionService internalActionService;
        private readonly ILogger logger;

        public ShareByEmailControlViewModel ShareByEmailControlViewModel
        {
            get => shareByEmailControlViewModel;
            private set
            {
                if (shareByEmailControlViewModel != value)
                {
                    shareByEmailControlViewModel = value;
                    OnPropertyChanged(nameof(ShareByEmailControlViewModel));
                }
            }
        }

        public ShareEmailOptionsOverlayViewModel ShareEmailOptionsOverlayViewModel
        {
            get => shareEmailOptionsOverlayViewModel;
            private set
            {
                if (shareEmailOptionsOverlayViewModel != value)
                {
                    shareEmailOptionsOverlayViewModel = value;
                    OnPropertyChanged(nameof(ShareEmailOptionsOverlayViewModel));
                }
            }
        }

        /// <summary>
        /// Raises a change only when the reference itself changes, so handlers that edit the object
        /// in place push it to the email control by assigning CurrentOptions.
        /// </summary>
        public ShareOptions CurrentShareOptions
        {
            get => currentShareOptions;
            set
            {
                if (currentShareOptions != value)
                {
                    currentShareOptions = value;
                    OnPropertyChanged(nameof(CurrentShareOptions));
                }
            }
        }

        /// <summary>
        /// Raised when the email control asks to close or a send succeeds; the owner of the window
        /// is expected to close it.
        /// </summary>
        public event EventHandler SendEmailWindowClose;

        private SendType sendType;

        public SendType SendType
        {
            get => sendType;
            set
            {
                if (!sendType.Equals(value))
                {
                    sendType = value;
                    OnPropertyChanged(nameof(SendType));
                }
            }
        }

        private Folder parentFolder;

        public Folder ParentFolder
        {
            get => parentFolder;
            set
            {
                if (parentFolder != value)
                {
                    parentFolder = value;
                    OnPropertyChanged(nameof(ParentFolder));
                }
            }
        }

        public ShareEmailWindowViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ICapabilityService capabilityService,
            IItemShareService itemShareService,
            IContactService contactService,
            ITransferQueue transferQueue,
            IViewModelService viewModelService,
            ILocalUserService localUserService,
            IInternalActionService internalActionService,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.capabilityService = capabilityService;
            this.itemShareService = itemShareService;
            this.contactService = contactService;
            this.transferQueue = transferQueue;
            this.viewModelService = viewModelService;
            this.localUserService = localUserService;
            this.internalActionService = internalActionService;
            this.logger = logger;

            // The children exist from construction on, so LoadAsync and Reset can use them without
            // null checks.
            this.LoadViewModel();
        }

        public async Task LoadAsync(
            IList<Item> itemsToShare,
            SendType sendType,
            Folder parentFolder,
            bool isDialog
        )
        {
            this.IsBusy = true;
            this.ItemsToShare = itemsToShare;

            // A dialog uses the folder it was given. Otherwise the base class works out the folder
            // from the items themselves.
            this.ParentFolder = isDialog ? parentFolder : this.GetParentFolderForItems(itemsToShare);

            this.SendType = sendType;

            // Every load starts with the email view shown and the options overlay hidden.
            this.ShareByEmailControlViewModel.EmailControlVisibility = true;
            this.ShareEmailOptionsOverlayViewModel.ShareOptionsOverlayControlVisibility = false;

            // Must run before the encrypt check and before the children load, since both read
            // CurrentShareOptions.
            await this.LoadShareOptionsAsync();

            // EncryptEmail is nullable, and null counts as false. A saved true overrides the
            // sendType the caller passed in.
            if (this.CurrentShareOptions.EncryptEmail.GetValueOrDefault(false))
            {
                this.SendType = SendType.EncryptedEmail;
            }

            var showEncryptedEmail = this.itemShareService.CheckIfEncryptedEmailVisible();

            // The email control gets the caller's parentFolder rather than the derived
            // ParentFolder, plus !isDialog as a flag.
            this.ShareByEmailControlViewModel.Load(
                itemsToShare,
                this.SendType,
                this.CurrentShareOptions,
                parentFolder,
                !isDialog,
                showEncryptedEmail);

            this.ShareEmailOptionsOverlayViewModel.Load(
                itemsToShare,
                this.SendType,
                this.ParentFolder,
                this.CurrentShareOptions);

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        public override void Reset()
        {
            base.Reset();
            this.ShareEmailOptionsOverlayViewModel.Reset();
            this.ShareByEmailControlViewModel.Reset();
            // Each -= uses the same method target that LoadViewModel attached, so the delegates
            // compare equal and are removed.
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.ShareAccessRightChanged -= this.ShareByEmailControlViewModel.LoadAccessLevelWarning;
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.EffectiveLinkToLatestChanged -= this.ShareByEmailControlViewModel.UpdateConnectorShareWarning;
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.SelectedExpirationOptionChanged -= this.ShareByEmailControlViewModel.MessageOptionsViewModel_PropertyChanged;
            this.ShareEmailOptionsOverlayViewModel.EditOptionClosed -= EditMessageOption_EditOptionClosed;
            this.ShareByEmailControlViewModel.MessageEditOptionNeedOpen -= ShareByEmailControlViewModel_MessageEditOptionNeedOpen;
            this.ShareByEmailControlViewModel.SendEmailWindowClose -= ShareByEmailControlViewModel_SendEmailWindowClose;
            this.ShareByEmailControlViewModel.EncryptEmailChanged -= ShareByEmailControlViewModel_EncryptEmailChanged;
            this.ShareByEmailControlViewModel.ShareItemsChanged -= ShareByEmailControlViewModel_ShareItemsChanged;
            this.ShareByEmailControlViewModel.SendFinished -= ShareByEmailControlViewModelSendFinished;
            // The address book view model comes from the service locator and is reset together
            // with this window.
            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();
            // Busy flags are forced off so a send that was still marked busy does not carry into
            // the next load.
            this.ShareByEmailControlViewModel.IsBusy = false;
            this.IsBusy = false;
            this.IsLoaded = false;
        }

        private void LoadViewModel()
        {
            this.ShareByEmailControlViewModel = new ShareByEmailControlViewModel(
                AppService,
                this.MessengerInstance,
                this.contactService,
                this.transferQueue,
                this.viewModelService,
                this.DispatcherService,
                this.IdentityService,
                this.localUserService,
                this.itemShareService,
                this.internalActionService,
                this.capabilityService,
                this.ActionService,
                this.logger);

            this.ShareEmailOptionsOverlayViewModel = new ShareEmailOptionsOverlayViewModel(
                AppService,
                this.MessengerInstance,
                this.DispatcherService,
                this.IdentityService,
                this.itemShareService);

            this.ShareByEmailControlViewModel.MessageEditOptionNeedOpen += ShareByEmailControlViewModel_MessageEditOptionNeedOpen;
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.ShareAccessRightChanged += this.ShareByEmailControlViewModel.LoadAccessLevelWarning;
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.EffectiveLinkToLatestChanged += this.ShareByEmailControlViewModel.UpdateConnectorShareWarning;
            this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.SelectedExpirationOptionChanged += this.ShareByEmailControlViewModel.MessageOptionsViewModel_PropertyChanged;
            this.ShareEmailOptionsOverlayViewModel.EditOptionClosed += EditMessageOption_EditOptionClosed;
            this.ShareByEmailControlViewModel.SendEmailWindowClose += ShareByEmailControlViewModel_SendEmailWindowClose;
            this.ShareByEmailControlViewModel.EncryptEmailChanged += ShareByEmailControlViewModel_EncryptEmailChanged;
            this.ShareByEmailControlViewModel.ShareItemsChanged += ShareByEmailControlViewModel_ShareItemsChanged;
            this.ShareByEmailControlViewModel.SendFinished += ShareByEmailControlViewModelSendFinished;
        }

        private void ShareByEmailControlViewModelSendFinished(object sender, SendCompletedEventArgs e)
        {
            // A successful send closes the window by the same path as a close request from the
            // user. A failed send keeps the window open, clears busy and flags view-only file
            // types when that was the cause.
            if (!e.SendFailed)
            {
                this.ShareByEmailControlViewModel_SendEmailWindowClose(this, EventArgs.Empty);
            }
            else
            {
                if (e.IsViewOnlyUnsupportedException)
                {
                    this.ShareByEmailControlViewModel.HasUnsupportedViewOnlyFileTypes = true;
                }

                this.ShareByEmailControlViewModel.IsBusy = false;
            }
        }

        private void ShareByEmailControlViewModel_ShareItemsChanged(object sender, ItemsShareChangedEventArgs e)
        {
            // Null arguments are ignored and the current state is left as it was.
            if (e != null)
            {
                this.ItemsToShare = e.NewItems;
                this.ParentFolder = e.ParentFolder;
                this.SendType = e.SendType;
                // Options are recomputed for the new items using the send type the event carries,
                // and the overlay is then reloaded so it shows the result.
                this.itemShareService.OverrideShareOptionsIfNeeded(
                    this.CurrentShareOptions,
                    this.ParentFolder,
                    this.ItemsToShare,
                    this.SendType,
                    ShareActionType.Email,
                    false);
                this.ShareEmailOptionsOverlayViewModel.Load(
                    this.ItemsToShare,
                    this.SendType,
                    this.ParentFolder,
                    this.CurrentShareOptions);
                // A missing expiration is passed as -1 and a missing LinkToLatest as false.
                this.ShareByEmailControlViewModel.UpdateFileBoxShareWarning(
                    this.CurrentShareOptions.ExpirationDays.GetValueOrDefault(-1));
                this.ShareByEmailControlViewModel.CheckConnectorShareWarning(
                    this.CurrentShareOptions.LinkToLatest.GetValueOrDefault(false));

                this.ShareByEmailControlViewModel.CurrentOptions = this.CurrentShareOptions;
            }
        }

        private void ShareByEmailControlViewModel_SendEmailWindowClose(object sender, EventArgs e)
        {
            this.SendEmailWindowClose?.Invoke(this, EventArgs.Empty);
        }

        private void ShareByEmailControlViewModel_EncryptEmailChanged(object sender, EncryptEmailUpdateEventArgs e)
        {
            if (e != null)
            {
                // Turning encryption off recalculates the send type from the items instead of
                // restoring the earlier one.
                this.SendType = e.EncryptEmailUpdated
                    ? SendType.EncryptedEmail
                    : this.GetSendType(this.ItemsToShare);

                // The options model inside the overlay, this view model and the email control are
                // all given the same send type.
                this.ShareEmailOptionsOverlayViewModel.ShareEmailOptionsViewModel.SendType = this.SendType;

                this.CurrentShareOptions.EncryptEmail = e.EncryptEmailUpdated;

                if (e.EncryptEmailUpdated)
                {
                    // ShareAccessRights must contain a FullControl entry, or First throws
                    // InvalidOperationException.
                    this.CurrentShareOptions.ShareAccessRight = this.CurrentShareOptions.ShareAccessRights
                        .First(x => x.AccessRightType == ShareAccessRightType.FullControl);
                }

                this.ShareByEmailControlViewModel.SendType = this.SendType;
                this.ShareByEmailControlViewModel.CurrentOptions = this.CurrentShareOptions;
            }
        }

        private SendType GetSendType(IEnumerable<Item> selectedItems)
        {
            // Two files give SendFile, and a file plus a folder give SendMixed. An empty list
            // passes All and also gives SendFile.
            if (selectedItems.All(i => i is File))
            {
                return SendType.SendFile;
            }

            return SendType.SendMixed;
        }

        private async Task LoadShareOptionsAsync()
        {
            this.CurrentShareOptions = await this.itemShareService.GetCurrentOptions(
                ShareActionType.Email,
                true);

            // Reads ParentFolder and ItemsToShare, so LoadAsync sets both before calling this. It
            // passes SendType.SendFile here, not the SendType property.
            this.itemShareService.OverrideShareOptionsIfNeeded(
                this.CurrentShareOptions,
                this.ParentFolder,
                this.ItemsToShare,
                SendType.SendFile,
                ShareActionType.Email,
                false);
        }

        private void EditMessageOption_EditOptionClosed(object sender, ShareOptionsUpdateEventArgs e)
        {
            // Visibility is restored on both save and cancel.
            this.ShareEmailOptionsOverlayViewModel.ShareOptionsOverlayControlVisibility = false;
            this.ShareByEmailControlViewModel.EmailControlVisibility = true;

            // Null arguments or a cancel leave CurrentShareOptions untouched.
            if (e?.OptionsUpdated == true)
            {
                this.CurrentShareOptions = e.UpdatedOptions;
                this.ShareByEmailControlViewModel.CurrentOptions = this.CurrentShareOptions;
            }
        }

        private void ShareByEmailControlViewModel_MessageEditOptionNeedOpen(object sender, EventArgs e)
        {
            // The overlay is reloaded with the current state each time it opens, so it reflects
            // changes made since it last closed, such as an encryption toggle.
            this.ShareEmailOptionsOverlayViewModel.Load(this.ItemsToShare, this.SendType, this.ParentFolder, this.CurrentShareOptions);
            this.ShareEmailOptionsOverlayViewModel.ShareOptionsOverlayControlVisibility = true;
            this.ShareByEmailControlViewModel.EmailControlVisibility = false;
        }
    }
}
