/*
 * Drives the request get-link panel by wrapping a RequestLinkControlViewModel. That child is
 * created in the constructor and receives this view model's SetBusy method, so the child can set
 * this panel's busy state. Load checks its arguments, records the folder, awaits the child's load
 * and then marks the panel loaded. OnUnloaded hands cleanup to Reset.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
	public class RequestGetLinkControlViewModel : RequestViewModelBase
	{
		private RequestLinkControlViewModel requestLinkControlViewModel;

		public RequestLinkControlViewModel RequestLinkControlViewModel
		{
			get => requestLinkControlViewModel;
			private set
			{
				if (requestLinkControlViewModel != value)
				{
					requestLinkControlViewModel = value;
					OnPropertyChanged(() => RequestLinkControlViewModel);
				}
			}
		}

		public RequestGetLinkControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger,
			IMeldaRixRegistryWrapper registryHelper) : base(appService, messenger, dispatcherService, identityService)
		{
			// SetBusy is passed as a callback rather than the child keeping its own flag, so busy
			// state set by the child shows on this view model.
			RequestLinkControlViewModel = new RequestLinkControlViewModel(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, registryHelper, logger, SetBusy);
			IsLoaded = false;
		}

		/// <summary>
		/// Only SendType.RequestItems is accepted; any other value throws ArgumentException and a
		/// null folder throws ArgumentNullException, before the child is loaded.
		/// </summary>
		public async Task Load(Folder folder, SendType sendType)
		{
			IsBusy = true;

			if (sendType != SendType.RequestItems)
			{
				throw new ArgumentException($"{sendType} is not a supported {nameof(SendType)}", nameof(sendType));
			}

			if (folder == null)
			{
				throw new ArgumentNullException(nameof(folder));
			}

			Folder = folder;

			await RequestLinkControlViewModel.Load(folder, sendType);

			IsLoaded = true;
			IsBusy = false;
		}

		public void OnUnloaded()
		{
			// Unloading the view goes through Reset.
			Reset();
		}
	}
}
