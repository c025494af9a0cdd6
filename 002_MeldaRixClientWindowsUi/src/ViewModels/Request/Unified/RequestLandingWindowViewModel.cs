/*
 * Hosts the request landing panel for a window. It builds a RequestLandingControlViewModel with
 * the dialog delegates it was given and forwards the send type and folder to it on Load.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
	public class RequestLandingWindowViewModel : RequestViewModelBase
	{
		private RequestLandingControlViewModel requestLandingControlViewModel;

		public RequestLandingControlViewModel RequestLandingControlViewModel
		{
			get => requestLandingControlViewModel;
			private set
			{
				if (requestLandingControlViewModel != value)
				{
					requestLandingControlViewModel = value;
					OnPropertyChanged(() => RequestLandingControlViewModel);
				}
			}
		}

		public RequestLandingWindowViewModel(IAppService appService, IMessenger messenger, Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService, ShowDialogDelegate showLinkDialog,
			ShowDialogDelegate showEmailDialog) : base(appService, messenger, dispatcherService, identityService)
		{
			RequestLandingControlViewModel = new RequestLandingControlViewModel(AppService, MessengerInstance, DispatcherService, IdentityService, showLinkDialog, showEmailDialog);
			IsLoaded = false;
		}

		/// <summary>
		/// The parameters are passed on to the child in the opposite order, folder first. The
		/// child's checks on send type and null folder throw straight through to the caller.
		/// </summary>
		public void Load(SendType sendType, Folder folder)
		{

			IsBusy = true;

			RequestLandingControlViewModel.Load(folder, sendType);

			IsLoaded = true;
			IsBusy = false;
		}
	}
}
