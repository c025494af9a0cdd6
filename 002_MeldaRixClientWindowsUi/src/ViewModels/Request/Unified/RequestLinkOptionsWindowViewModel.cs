/*
 * Hosts the request link options overlay as a standalone window. It creates the overlay in its
 * constructor and forwards Load arguments to it without an existing share. OnCloseWindowCommand
 * routes the window's close to the overlay's WindowCloseCommand, so the overlay's WindowClosed
 * event is raised either way.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
    public class RequestLinkOptionsWindowViewModel : SFViewModelBase
    {
        private RequestLinkOptionsOverlayViewModel requestLinkOptionsOverlayViewModel;
        private RelayCommand onCloseWindowCommand;

        public RequestLinkOptionsOverlayViewModel RequestLinkOptionsOverlayViewModel
        {
            get => requestLinkOptionsOverlayViewModel;
            private set
            {
                if (requestLinkOptionsOverlayViewModel != value)
                {
                    requestLinkOptionsOverlayViewModel = value;
                    OnPropertyChanged(() => RequestLinkOptionsOverlayViewModel);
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
                    OnPropertyChanged(() => OnCloseWindowCommand);
                }
            }
        }

        public RequestLinkOptionsWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            RequestLinkOptionsOverlayViewModel = new RequestLinkOptionsOverlayViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
            OnCloseWindowCommand = new RelayCommand(ExecuteOnCloseWindowCommand);
            IsLoaded = false;
        }

        /// <summary>
        /// No existingShare argument is passed, so the overlay loads with its default of null; the
        /// options object is handed over as given.
        /// </summary>
        public void Load(SendType sendType, ShareActionType shareActionType, Folder folder, ShareOptions shareOptions)
        {
            IsBusy = true;
            RequestLinkOptionsOverlayViewModel.Load(folder, sendType, shareActionType, shareOptions);
            IsLoaded = true;
            IsBusy = false;
        }

        private void ExecuteOnCloseWindowCommand()
        {
            // Closing the window does not save or cancel; it only triggers the overlay's
            // WindowClosed event, and the null-conditionals skip the call if either part is
            // missing.
            RequestLinkOptionsOverlayViewModel?.WindowCloseCommand?.Execute();
        }
    }
}
