/*
 * Window-level wrapper that creates one ShareLinkOptionsOverlayViewModel and passes the loading
 * and window-close requests on to it. It adds busy and loaded flags around the overlay's
 * synchronous load.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareLinkOptionsWindowViewModel : SFViewModelBase
    {
        private ShareLinkOptionsOverlayViewModel shareLinkOptionsOverlayViewModel;
        private RelayCommand onCloseWindowCommand;

        public ShareLinkOptionsOverlayViewModel ShareLinkOptionsOverlayViewModel
        {
            get => shareLinkOptionsOverlayViewModel;
            private set
            {
                if (shareLinkOptionsOverlayViewModel != value)
                {
                    shareLinkOptionsOverlayViewModel = value;
                    OnPropertyChanged(nameof(ShareLinkOptionsOverlayViewModel));
                }
            }
        }

        public RelayCommand OnCloseWindowCommand
        {
            get => onCloseWindowCommand;
            private set
            {
                if (onCloseWindowCommand != value)
                {
                    onCloseWindowCommand = value;
                    OnPropertyChanged(nameof(OnCloseWindowCommand));
                }
            }
        }

        public ShareLinkOptionsWindowViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            ShareLinkOptionsOverlayViewModel.LinkAlreadyExistsDelegate funcLinkAlreadyExists)
                : base(appService, messenger, dispatcherService, identityService)
        {
            this.ShareLinkOptionsOverlayViewModel = new ShareLinkOptionsOverlayViewModel(appService, messenger, dispatcherService, identityService, itemShareService, funcLinkAlreadyExists);
            this.OnCloseWindowCommand = new RelayCommand(this.ExecuteOnCloseWindowCommand);
            // Stays false until Load has finished loading the overlay.
            this.IsLoaded = false;
        }

        /// <summary>
        /// The arguments are passed to the overlay in a different order, and existingShare is left
        /// out, so the overlay always receives null for it from this path. IsBusy is set and
        /// cleared around a synchronous call.
        /// </summary>
        public void Load(SendType sendType, Api.Client.Models.ShareActionType shareActionType, Api.Client.Models.Folder parentFolder, IList<Api.Client.Models.Item> itemsToShare, UIAction uiAction, Services.Share.ShareOptions shareOptions, bool isPersistent)
        {
            this.IsBusy = true;
            this.ShareLinkOptionsOverlayViewModel.Load(parentFolder, itemsToShare, sendType, shareActionType, uiAction, shareOptions, isPersistent);
            this.IsLoaded = true;
            this.IsBusy = false;
        }

        private void ExecuteOnCloseWindowCommand()
        {
            // Window closing is passed to the overlay's WindowCloseCommand, which raises the
            // overlay's WindowClosed event; nothing happens if either is null.
            this.ShareLinkOptionsOverlayViewModel?.WindowCloseCommand?.Execute();
        }
    }
}
