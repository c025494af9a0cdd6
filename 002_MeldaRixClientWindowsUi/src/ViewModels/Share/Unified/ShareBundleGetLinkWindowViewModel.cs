/*
 * Backs the standalone get-link window for a bundle by hosting one link control view model and
 * handing loading to it. Load decides the parent folder and whether the item list may be edited,
 * then awaits the child. When the child asks to switch to the single-share window, the request is
 * forwarded once and the subscription is then removed.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public class ShareBundleGetLinkWindowViewModel : ShareViewModelBase
	{
		public ShareBundleLinkControlViewModel ShareBundleLinkControlViewModel
		{
			get
			{
				return this.shareBundleLinkControlViewModel;
			}
			private set
			{
				if (this.shareBundleLinkControlViewModel != value)
				{
					this.shareBundleLinkControlViewModel = value;
					base.OnPropertyChanged("ShareBundleLinkControlViewModel");
				}
			}
		}

		public ShareBundleGetLinkWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, IMeldaRixRegistryWrapper registryHelper)
			: base(appService, messenger, dispatcherService, identityService)
		{
			// The child's action service comes from the base class, not from a constructor
			// argument.
			this.ShareBundleLinkControlViewModel = new ShareBundleLinkControlViewModel(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, logger, transferQueue, internalActionService, capabilityService, base.ActionService, registryHelper);
			this.ShareBundleLinkControlViewModel.ChangeToSingleShareWindow += new EventHandler<ItemsShareChangedEventArgs>(this.ShareBundleControlViewModel_ChangeToSingleShareWindow);
			base.IsLoaded = false;
		}

		private void ShareBundleControlViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
		{
			base.OnChangeToSingleShareWindow(e);
			// Because the handler is unsubscribed after forwarding, a second switch request from
			// the same child is ignored by this window.
			this.ShareBundleLinkControlViewModel.ChangeToSingleShareWindow -= new EventHandler<ItemsShareChangedEventArgs>(this.ShareBundleControlViewModel_ChangeToSingleShareWindow);
		}

		public async Task Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, bool isDialog, IAddMoreItemsActions addMoreItemsActions = null)
		{
			base.IsBusy = true;
			// In dialog mode the caller's folder is kept; otherwise the folder is derived from the
			// items. Example: isDialog true passes the given folder with canModifyItemList false,
			// so the list is fixed. isDialog false derives the folder and allows edits.
			parentFolder = (isDialog ? parentFolder : base.GetParentFolderForItems(itemsToShare));
			await this.ShareBundleLinkControlViewModel.Load(itemsToShare, parentFolder, sendType, !isDialog, addMoreItemsActions);
			base.IsLoaded = true;
			base.IsBusy = false;
		}

		private ShareBundleLinkControlViewModel shareBundleLinkControlViewModel;
	}
}
