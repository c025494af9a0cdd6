/*
 * Backs the bundle share window by hosting one bundle share control view model and passing loading
 * and the link and email dialog openers through to it. Load marks the window busy, loads the child
 * and then marks the window loaded. A single-share switch request from the child is forwarded once
 * and then unsubscribed.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public class ShareBundleWindowViewModel : ShareViewModelBase
	{
		public ShareBundleControlViewModel ShareBundleControlViewModel
		{
			get
			{
				return this.shareBundleControlViewModel;
			}
			private set
			{
				if (this.shareBundleControlViewModel != value)
				{
					this.shareBundleControlViewModel = value;
					base.OnPropertyChanged("ShareBundleControlViewModel");
				}
			}
		}

		public ShareBundleWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, ILogger logger, ShareViewModelBase.ShowDialogDelegate showLinkDialog, ShareViewModelBase.ShowDialogDelegate showEmailDialog)
			: base(appService, messenger, dispatcherService, identityService)
		{
			// The child is built from the base class's stored services and action service,
			// together with the transfer, capability, logging and dialog dependencies passed in
			// here.
			this.ShareBundleControlViewModel = new ShareBundleControlViewModel(base.AppService, base.MessengerInstance, base.DispatcherService, base.IdentityService, transferQueue, internalActionService, capabilityService, base.ActionService, logger, showLinkDialog, showEmailDialog);
			this.ShareBundleControlViewModel.ChangeToSingleShareWindow += new System.EventHandler<ItemsShareChangedEventArgs>(this.ShareBundleControlViewModel_ChangeToSingleShareWindow);
			base.IsLoaded = false;
		}

		private void ShareBundleControlViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
		{
			base.OnChangeToSingleShareWindow(e);
			// Removing the handler after forwarding means later switch requests from the same
			// child no longer reach this window's listeners.
			this.ShareBundleControlViewModel.ChangeToSingleShareWindow -= new System.EventHandler<ItemsShareChangedEventArgs>(this.ShareBundleControlViewModel_ChangeToSingleShareWindow);
		}

		public void Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, IAddMoreItemsActions addMoreItemsActions)
		{
			base.IsBusy = true;
			// The child's Load returns no task, so IsLoaded and IsBusy are updated as soon as it
			// returns.
			this.ShareBundleControlViewModel.Load(itemsToShare, parentFolder, sendType, addMoreItemsActions);
			base.IsLoaded = true;
			base.IsBusy = false;
		}

		private ShareBundleControlViewModel shareBundleControlViewModel;
	}
}
