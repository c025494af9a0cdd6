/*
 * Backs a bundle share panel for several items: it shows a file list and a storage-error message,
 * and offers two commands that open a link dialog or an email dialog through delegates the caller
 * supplies. Load records the items, a parent folder derived from them and the send type, then
 * starts listening for list edits. When an edit leaves one item in a send-and-share flow outside a
 * connector folder, the panel raises its switch-to-single-share event. Cleanup removes the list
 * subscription that Load added.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public class ShareBundleControlViewModel : ShareViewModelBase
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

		public RelayCommand GetLinkCommand
		{
			get
			{
				return this.getLinkCommand;
			}
			private set
			{
				if (this.getLinkCommand != value)
				{
					this.getLinkCommand = value;
					base.OnPropertyChanged("GetLinkCommand");
				}
			}
		}

		public RelayCommand SendEmailCommand
		{
			get
			{
				return this.sendEmailCommand;
			}
			private set
			{
				if (this.sendEmailCommand != value)
				{
					this.sendEmailCommand = value;
					base.OnPropertyChanged("SendEmailCommand");
				}
			}
		}

		public ShareBundleControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, IActionService actionService, ILogger logger, ShareViewModelBase.ShowDialogDelegate showLinkDialog, ShareViewModelBase.ShowDialogDelegate showEmailDialog)
			: base(appService, messenger, dispatcherService, identityService)
		{
			// Both commands are enabled only while the panel is idle, so every IsBusy change must
			// make the bound buttons query CanExecute again. The handler is attached before the
			// commands are created, which is why each command is null-checked.
			this.PropertyChanged += delegate(object sender, PropertyChangedEventArgs args)
			{
				string propertyName = args.PropertyName;
				if (!(propertyName == "IsBusy"))
				{
					return;
				}
				if (this.GetLinkCommand != null)
				{
					this.GetLinkCommand.RaiseCanExecuteChanged();
				}
				RelayCommand sendEmailCommand = this.SendEmailCommand;
				if (sendEmailCommand == null)
				{
					return;
				}
				sendEmailCommand.RaiseCanExecuteChanged();
			};
			this.showLinkDialog = showLinkDialog;
			this.showEmailDialog = showEmailDialog;
			this.GetLinkCommand = new RelayCommand(new Action(this.ExecuteGetLinkCommand), new Func<bool>(this.CanExecuteGetLinkCommand));
			this.SendEmailCommand = new RelayCommand(new Action(this.ExecuteSendEmailCommand), new Func<bool>(this.CanExecuteSendEmailCommand));
			this.AccountStorageErrorViewModel = new AccountStorageErrorViewModel(appService, messenger, dispatcherService, identityService, logger, null);
			// The list view model receives SetBusy so that its own work can mark this panel busy,
			// which disables both commands.
			this.FileListViewModel = new FileListViewModel(appService, messenger, dispatcherService, identityService, transferQueue, internalActionService, capabilityService, actionService, logger, new Action<bool>(base.SetBusy));
		}

		public void Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, IAddMoreItemsActions addMoreItemsActions = null)
		{
			base.IsBusy = true;
			// Request flows are rejected; only sending types reach the dialogs.
			if (sendType == SendType.RequestItems)
			{
				throw new ArgumentException("RequestItems is not a supported SendType", "sendType");
			}
			base.ItemsToShare = itemsToShare;
			this.parentFolder = base.GetParentFolderForItems(base.ItemsToShare);
			this.sendType = sendType;
			this.FileListViewModel.LoadFileList(itemsToShare, true, addMoreItemsActions);
			this.AccountStorageErrorViewModel.LoadMessage(true);
			// The handler keeps the stored items, folder and send type in step with edits made in
			// the list; Cleanup removes it.
			this.FileListViewModel.ItemsToShareChanged += new EventHandler<ItemsShareChangedEventArgs>(this.FileListViewModel_ItemsToShareChanged);
			base.IsLoaded = true;
			base.IsBusy = false;
		}

		public override void Cleanup()
		{
			this.FileListViewModel.ItemsToShareChanged -= new EventHandler<ItemsShareChangedEventArgs>(this.FileListViewModel_ItemsToShareChanged);
			base.Cleanup();
		}

		private void FileListViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
		{
			base.ItemsToShare = e.NewItems;
			this.parentFolder = e.ParentFolder;
			this.sendType = e.SendType;
			// Example: removing items until one remains while sending and sharing from a
			// non-connector folder hands that item to the single-share window. With two items
			// left, or in a connector folder, the bundle panel stays.
			if (base.ItemsToShare.Count == 1 && this.sendType == SendType.SendAndShare && !this.parentFolder.IsConnectorItem())
			{
				base.OnChangeToSingleShareWindow(e);
			}
		}

		private bool CanExecuteGetLinkCommand()
		{
			if (!base.IsBusy)
			{
				// Null items give a null hasItems, and GetValueOrDefault turns that into false.
				// The command is therefore enabled only when the panel is idle and at least one
				// item exists.
				bool? hasItems = (base.ItemsToShare != null) ? new bool?(System.Linq.Enumerable.Any<Item>(base.ItemsToShare)) : null;
				return hasItems.GetValueOrDefault();
			}
			return false;
		}

		/// <summary>
		/// Busy is set for the whole time the dialog is open. The finally block clears it whether
		/// the dialog delegate completes or throws, so the buttons are re-enabled in both cases.
		/// </summary>
		private async void ExecuteGetLinkCommand()
		{
			base.IsBusy = true;
			try
			{
				await this.showLinkDialog(this.sendType, this.parentFolder, base.ItemsToShare);
			}
			finally
			{
				base.IsBusy = false;
			}
		}

		private bool CanExecuteSendEmailCommand()
		{
			if (!base.IsBusy)
			{
				// Uses the same rule as the link command: idle and at least one item.
				bool? hasItems = (base.ItemsToShare != null) ? new bool?(System.Linq.Enumerable.Any<Item>(base.ItemsToShare)) : null;
				return hasItems.GetValueOrDefault();
			}
			return false;
		}

		private async void ExecuteSendEmailCommand()
		{
			base.IsBusy = true;
			try
			{
				// Passes the send type, folder and items as last set by Load or by a list edit.
				await this.showEmailDialog(this.sendType, this.parentFolder, base.ItemsToShare);
			}
			finally
			{
				base.IsBusy = false;
			}
		}

		private FileListViewModel fileListViewModel;

		private AccountStorageErrorViewModel accountStorageErrorViewModel;

		private RelayCommand getLinkCommand;

		private RelayCommand sendEmailCommand;

		/// <summary>
		/// Folder and send type are overwritten by both Load and list edits, and are read when a
		/// dialog opens.
		/// </summary>
		private Folder parentFolder;

		private SendType sendType;

		/// <summary>
		/// These dialog openers are supplied by the caller and are awaited while the panel is
		/// marked busy.
		/// </summary>
		private readonly ShareViewModelBase.ShowDialogDelegate showLinkDialog;

		private readonly ShareViewModelBase.ShowDialogDelegate showEmailDialog;
	}
}
