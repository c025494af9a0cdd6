/*
 * Backs a bundle link panel that combines an editable file list, a storage-error message and the
 * link settings view for several items. Load fills the list and the message, then awaits the link
 * view's first load for the same items, folder and send type. Each list edit either reloads the
 * link view for the new selection or, when a single file remains and more items could be added,
 * raises the switch-to-single-share event. The list subscription is made in the constructor and
 * removed in OnUnloaded.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public class ShareBundleLinkControlViewModel : ShareViewModelBase
	{
		public FileListViewModel FileListViewModel
		{
			get
			{
				return this.fileListViewModel;
			}
			protected set
			{
				if (this.fileListViewModel != value)
				{
					this.fileListViewModel = value;
					base.OnPropertyChanged("FileListViewModel");
				}
			}
		}

		public BundleLinkControlViewModel BundleLinkControlViewModel
		{
			get
			{
				return this.bundleLinkControlViewModel;
			}
			private set
			{
				if (this.bundleLinkControlViewModel != value)
				{
					this.bundleLinkControlViewModel = value;
					base.OnPropertyChanged("BundleLinkControlViewModel");
				}
			}
		}

		public AccountStorageErrorViewModel AccountStorageErrorViewModel
		{
			get
			{
				return this.accountStorageErrorViewModel;
			}
			private set
			{
				if (this.accountStorageErrorViewModel != value)
				{
					this.accountStorageErrorViewModel = value;
					base.OnPropertyChanged("AccountStorageErrorViewModel");
				}
			}
		}

		public ShareBundleLinkControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, IActionService actionService, IMeldaRixRegistryWrapper registryHelper) : base(appService, messenger, dispatcherService, identityService)
		{
			// Both the link view and the file list get SetBusy, so work in either child marks this
			// panel busy.
			this.BundleLinkControlViewModel = new BundleLinkControlViewModel(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, registryHelper, logger, new Action<bool>(base.SetBusy));
			this.AccountStorageErrorViewModel = new AccountStorageErrorViewModel(appService, messenger, dispatcherService, identityService, logger, null);
			this.FileListViewModel = new FileListViewModel(appService, messenger, dispatcherService, identityService, transferQueue, internalActionService, capabilityService, actionService, logger, new Action<bool>(base.SetBusy));
			this.FileListViewModel.ItemsToShareChanged += new EventHandler<ItemsShareChangedEventArgs>(this.FileListViewModel_ItemsToShareChanged);
			base.IsLoaded = false;
		}

		public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, bool canModifyItemList, IAddMoreItemsActions addMoreItemsActions = null)
		{
			base.IsBusy = true;
			// Request flows are rejected; only sending types can produce a bundle link.
			if (sendType == SendType.RequestItems)
			{
				throw new ArgumentException("RequestItems is not a supported SendType", "sendType");
			}
			base.ItemsToShare = itemsToShare;
			this.FileListViewModel.LoadFileList(itemsToShare, canModifyItemList, addMoreItemsActions);
			// The flag that controls list editing is also passed to the storage message.
			this.AccountStorageErrorViewModel.LoadMessage(canModifyItemList);
			// IsLoaded becomes true only after the link view has finished its first load.
			await this.BundleLinkControlViewModel.LoadByParentViewModel(itemsToShare, parentFolder, sendType);
			base.IsLoaded = true;
			base.IsBusy = false;
		}

		public void OnUnloaded()
		{
			// The subscription is not restored by Load once it is removed here, because only the
			// constructor adds it.
			base.Reset();
			this.FileListViewModel.ItemsToShareChanged -= new EventHandler<ItemsShareChangedEventArgs>(this.FileListViewModel_ItemsToShareChanged);
		}

		private async void FileListViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
		{
			base.ItemsToShare = e.NewItems;
			// All four conditions must hold for a switch: one item, the add-more option shown in
			// the list, that item being a File, and the item not being a connector item. Example:
			// one remaining folder, or one file while add-more is hidden, reloads the link view
			// instead.
			if (base.ItemsToShare.Count == 1 && this.FileListViewModel.AddMoreItemsVisibility && base.ItemsToShare[0] is File && !base.ItemsToShare[0].IsConnectorItem())
			{
				base.OnChangeToSingleShareWindow(e);
			}
			else
			{
				// Uses the folder and send type reported by the list edit, not the ones given to
				// Load.
				await this.BundleLinkControlViewModel.Load(base.ItemsToShare, e.ParentFolder, e.SendType);
			}
		}

		private FileListViewModel fileListViewModel;

		private BundleLinkControlViewModel bundleLinkControlViewModel;

		private AccountStorageErrorViewModel accountStorageErrorViewModel;
	}
}
