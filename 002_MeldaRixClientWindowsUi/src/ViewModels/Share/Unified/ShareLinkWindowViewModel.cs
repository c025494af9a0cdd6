/*
 * Window view model for getting a share link, built around a single GetLinkControlViewModel that
 * does the link work. The constructor creates the child with the injected services and this view
 * model's own ActionService, and listens for its ItemsToShareChanged event. LoadAsync waits for
 * the child to load before marking the window as loaded. Reset detaches that listener and resets
 * the child.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Util.Clock;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareLinkWindowViewModel : ShareViewModelBase
    {
        private GetLinkControlViewModel getLinkControlViewModel;
        public GetLinkControlViewModel GetLinkControlViewModel
        {
            get => getLinkControlViewModel;
            private set
            {
                if (getLinkControlViewModel != value)
                {
                    getLinkControlViewModel = value;
                    OnPropertyChanged(nameof(GetLinkControlViewModel));
                }
            }
        }

        public ShareLinkWindowViewModel(
            IAppService appService,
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
            ShowDialogDelegate showEmailDialog)
                : base(appService, messenger, dispatcherService, identityService)
        {
            // The app, messenger, dispatcher and identity services are taken from this instance
            // after the base constructor has stored them; the rest are passed through unchanged.
            this.GetLinkControlViewModel = new GetLinkControlViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService, itemShareService, clipboardService, clock, registryHelper, logger, transferQueue, internalActionService, capabilityService, this.ActionService, showEmailDialog);
            // This is the only place the handler is attached, so after Reset this view model no
            // longer receives ItemsToShareChanged from the child.
            this.GetLinkControlViewModel.ItemsToShareChanged += this.OnItemsToShareChanged;
            this.IsLoaded = false;
        }

        /// <summary>
        /// IsLoaded becomes true only after the child's asynchronous load has completed. If that
        /// load throws, IsLoaded and IsBusy keep their earlier values.
        /// </summary>
        public async Task LoadAsync(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
        {
            this.IsBusy = true;
            await this.GetLinkControlViewModel.LoadAsync(itemsToShare, parentFolder, sendType, shareActionType, showSendEmailOption);
            this.IsLoaded = true;
            this.IsBusy = false;
        }

        public override void Reset()
        {
            base.Reset();
            // The handler is detached before the child is reset, so any ItemsToShareChanged raised
            // during the child's Reset does not reach this view model.
            this.GetLinkControlViewModel.ItemsToShareChanged -= this.OnItemsToShareChanged;
            this.GetLinkControlViewModel.Reset();
        }
    }
}
