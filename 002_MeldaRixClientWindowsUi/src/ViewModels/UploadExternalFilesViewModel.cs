/*
 * Base view model for screens that gather items to send or share and upload local files into a
 * destination folder. Items come from existing server items (LoadAsync, ReplaceExistingItems,
 * AddExistingItem) or from dropped or given paths (Drop, AddPaths). Paths that resolve to internal
 * items are added as existing items, and the rest become new File entries keyed by local path in
 * ItemsToUpload. UploadAsync freezes the selection and enqueues one transfer per path. It records
 * the returned tasks in TrackedUploads and learns of each finish through queue-complete messages.
 * Once every tracked transfer has finished, UploadComplete runs the pending completion action,
 * raises ItemsUploaded and resets the model on success. Subclasses supply UpdateCommands and the
 * rules for accepting existing items.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Converters;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
	public abstract class UploadExternalFilesViewModel : SFViewModelBase, IDragDroppable
	{
		private readonly IInternalActionService internalActionService;
		private readonly ITransferQueue transferQueue;
		/// <summary>
		/// Maps each LocalFile built from a finished upload to the local path it came from, so
		/// removing that local file also removes the uploaded copy.
		/// </summary>
		protected readonly Dictionary<Item, string> uploadedItemsSource = new Dictionary<Item, string>();
		/// <summary>
		/// In-flight transfers keyed by queue item Id. Completion handling removes entries, and
		/// upload is finished when the map becomes empty.
		/// </summary>
		protected readonly Dictionary<string, TransferQueueItemTask> TrackedUploads = new Dictionary<string, TransferQueueItemTask>();
		/// <summary>
		/// Guards TrackedUploads and ItemsToUpload across the UI thread and the background threads
		/// that handle completion messages.
		/// </summary>
		protected readonly object LockObject = new object();
		/// <summary>
		/// Local files waiting to upload, keyed by path. The Item values are placeholders that are
		/// also shown in selectedItems.
		/// </summary>
		protected internal readonly Dictionary<MountPointPath, Item> ItemsToUpload = new Dictionary<MountPointPath, Item>();
		/// <summary>
		/// Set when any tracked transfer ends in a status other than Complete. It decides the
		/// success flag passed to the completion action and to ItemsUploaded.
		/// </summary>
		protected bool actionFailed;
		private string _key;
		private Folder _destination;
		private bool _canUploadToDestination;
		private bool _hasZoneViolation;
		private bool _hasEncryptedEmailViolation;
		public RelayCommand CancelCommand { get; }
		private string eeFileLocalPath;
		private Func<bool, Task> currentCompleteAction;
		protected string EeFileLocalPath
		{
			get
			{
				return eeFileLocalPath;
			}
			set
			{
				if (eeFileLocalPath != value)
				{
					eeFileLocalPath = value;
					OnPropertyChanged("EeFileLocalPath");
				}
			}
		}
		/// <summary>
		/// While frozen, writes are ignored, so the action chosen before an upload can't be swapped
		/// mid-transfer. UploadComplete therefore unfreezes before clearing it.
		/// </summary>
		protected Func<bool, Task> CurrentCompleteAction
		{
			get
			{
				return currentCompleteAction;
			}
			set
			{
				if (!IsFrozen)
				{
					currentCompleteAction = value;
				}
			}
		}
		protected ObservableRangeCollection<Item> selectedItems = new ObservableRangeCollection<Item>();
		/// <summary>
		/// Each read wraps the live collection in a new read-only view, so callers see later
		/// changes but cannot edit it.
		/// </summary>
		public ReadOnlyCollection<Item> SelectedItems => new ReadOnlyCollection<Item>(selectedItems);
		protected ObservableCollection<Item> meldaRixItems = new ObservableCollection<Item>();
		public ReadOnlyCollection<Item> MeldaRixItems => new ReadOnlyCollection<Item>(meldaRixItems);

		public bool HasSelectedItems => SelectedItems.Count > 0;

		public bool HasConnectorItems => SelectedItems.Any(CoreUtils.IsConnectorItem);

		private bool isUploading;
		public bool IsUploading
		{
			get
			{
				return isUploading;
			}
			private set
			{
				if (isUploading != value)
				{
					isUploading = value;
					OnPropertyChanged("IsUploading");
				}
			}
		}

		private bool isFrozen;
		public bool IsFrozen
		{
			get
			{
				return isFrozen;
			}
			private set
			{
				if (isFrozen != value)
				{
					isFrozen = value;
					OnPropertyChanged("IsFrozen");
				}
			}
		}

		private bool isCanceling;
		public bool IsCanceling
		{
			get
			{
				return isCanceling;
			}
			private set
			{
				if (isCanceling != value)
				{
					isCanceling = value;
					OnPropertyChanged("IsCanceling");
				}
			}
		}

		private bool isEncryptedEmail;
		public bool IsEncryptedEmail
		{
			get
			{
				return isEncryptedEmail;
			}
			set
			{
				if (isEncryptedEmail != value)
				{
					isEncryptedEmail = value;
					OnPropertyChanged("IsEncryptedEmail");
				}
			}
		}

		private bool isEmailShareActionType;
		public bool IsEmailShareActionType
		{
			get
			{
				return isEmailShareActionType;
			}
			private set
			{
				if (isEmailShareActionType != value)
				{
					isEmailShareActionType = value;
					OnPropertyChanged("IsEmailShareActionType");
				}
			}
		}

		public string Key
		{
			get
			{
				return _key;
			}
			protected set
			{
				if (_key != value)
				{
					_key = value;
					OnPropertyChanged("Key");
				}
			}
		}

		public Folder Destination
		{
			get
			{
				return _destination;
			}
			protected set
			{
				if (_destination != value)
				{
					_destination = value;
					OnPropertyChanged("Destination");
				}
			}
		}

		public bool CanUploadToDestination
		{
			get
			{
				return _canUploadToDestination;
			}
			protected set
			{
				if (_canUploadToDestination != value)
				{
					_canUploadToDestination = value;
					OnPropertyChanged("CanUploadToDestination");
				}
			}
		}

		public bool HasZoneViolation
		{
			get
			{
				return _hasZoneViolation;
			}
			protected set
			{
				if (_hasZoneViolation != value)
				{
					_hasZoneViolation = value;
					OnPropertyChanged("HasZoneViolation");
				}
			}
		}

		public bool HasEncryptedEmailViolation
		{
			get
			{
				return _hasEncryptedEmailViolation;
			}
			protected set
			{
				if (_hasEncryptedEmailViolation != value)
				{
					_hasEncryptedEmailViolation = value;
					OnPropertyChanged("HasEncryptedEmailViolation");
				}
			}
		}

		/// <summary>
		/// Re-raises the derived properties that depend on the selection, then forwards the raw
		/// change to subscribers.
		/// </summary>
		private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			base.RaisePropertyChanged("SelectedItems");
			base.RaisePropertyChanged("HasSelectedItems");
			base.RaisePropertyChanged("HasConnectorItems");
			this.SelectedItemsChanged?.Invoke(this, e);
		}

		public event EventHandler<bool> ItemsUploaded;

		public event NotifyCollectionChangedEventHandler SelectedItemsChanged;

		protected UploadExternalFilesViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, ITransferQueue transferQueue, IInternalActionService internalActionService, IIdentityService identityService)
			: base(appService, messenger, dispatcherService, identityService)
		{
			this.transferQueue = transferQueue;
			this.internalActionService = internalActionService;
			CancelCommand = new RelayCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
			RemoveItemCommand = new RelayCommand<Item>(ExecuteRemoveItemCommand, CanExecuteRemoveItemCommand);
			ClearAllItemsCommand = new RelayCommand(ExecuteClearAllItemsCommand, CanExecuteClearAllItemsCommand);
			selectedItems.CollectionChanged += SelectedItems_CollectionChanged;
			// Remove and Clear All are disabled while frozen, so their CanExecute must be
			// re-queried whenever IsFrozen flips.
			base.PropertyChanged += delegate(object sender, System.ComponentModel.PropertyChangedEventArgs args)
			{
				if (args.PropertyName == "IsFrozen")
				{
					RemoveItemCommand?.RaiseCanExecuteChanged();
					ClearAllItemsCommand?.RaiseCanExecuteChanged();
				}
			};
		}

		/// <summary>
		/// Runs on a pool thread, posted from the messenger callback registered in UploadAsync.
		/// Children that are not tracked belong to other transfers and are ignored.
		/// </summary>
		private void HandleQueueItemComplete(QueueItemCompleteMessage msg)
		{
			lock (LockObject)
			{
				if (!msg.Type.IsUpload())
				{
					return;
				}
				bool tracked = false;
				foreach (TransferStatusMessage item in from i in msg.Children
					where TrackedUploads.ContainsKey(i.TransferQueueItem.Id)
					select i)
				{
					tracked = true;
					TrackedUploads.Remove(item.TransferQueueItem.Id);
					if (msg.Status == TransferStatus.Complete)
					{
						// Only external uploads are enqueued here, so a tracked child's queue item
						// is an ExternalUploadQueueItem carrying the server-side file.
						MeldaRix.Api.Client.Models.File uploadedFile = ((ExternalUploadQueueItem)(object)item.TransferQueueItem).UploadedFile;
						LocalFile createdFile = CreateFileFromUploadedItem(Destination, uploadedFile);
						meldaRixItems.Add(createdFile);
						uploadedItemsSource.Add(createdFile, ((ExternalUploadQueueItem)(object)item.TransferQueueItem).PathToUpload.ToString());
					}
					else
					{
						actionFailed = true;
					}
				}
				// Finishes only when this message matched at least one tracked upload and none
				// remain. For example, with three tracked, the first two messages return here and
				// the third triggers completion.
				if (!tracked || TrackedUploads.Count != 0)
				{
					return;
				}
				// Unregisters before completing so that later messages for unrelated transfers
				// don't reach this model.
				MessengerInstance.Unregister<QueueItemCompleteMessage>(this);
				UploadComplete();
			}
		}

		/// <summary>
		/// Asks the queue to cancel every tracked transfer. Entries stay in TrackedUploads until
		/// their completion messages arrive.
		/// </summary>
		protected virtual void ExecuteCancelCommand()
		{
			IsCanceling = true;
			lock (LockObject)
			{
				foreach (KeyValuePair<string, TransferQueueItemTask> trackedUpload in TrackedUploads)
				{
					transferQueue.Cancel(trackedUpload.Value);
				}
			}
		}

		protected virtual bool CanExecuteCancelCommand()
		{
			return true;
		}

		public RelayCommand<Item> RemoveItemCommand { get; }

		protected virtual bool CanExecuteRemoveItemCommand(Item item)
		{
			return !IsFrozen;
		}

		/// <summary>
		/// Removes the item from all three collections. Guarded by IsFrozen as well as CanExecute,
		/// since ClearAllItemsCommand calls Execute directly.
		/// </summary>
		private void ExecuteRemoveItemCommand(Item itemToRemove)
		{
			if (IsFrozen)
			{
				return;
			}
			lock (LockObject)
			{
				// Copied with ToList because removing keys while enumerating the dictionary would
				// throw.
				foreach (KeyValuePair<MountPointPath, Item> item in ItemsToUpload.Where((KeyValuePair<MountPointPath, Item> kvp) => kvp.Value == itemToRemove).ToList())
				{
					ItemsToUpload.Remove(item.Key);
				}
				selectedItems.Remove(itemToRemove);
				foreach (Item meldaRixItem in meldaRixItems)
				{
					uploadedItemsSource.TryGetValue(meldaRixItem, out var value);
					// A server copy also counts as the removed item when it was uploaded from the
					// same local path as the removed LocalFile.
					bool madeFromRemovedFile = !string.IsNullOrEmpty(value) && itemToRemove is LocalFile && value == ((LocalFile)(object)itemToRemove).LocalFilePath;
					if (meldaRixItem == itemToRemove || madeFromRemovedFile)
					{
						meldaRixItems.Remove(meldaRixItem);
						// Only the first match is removed. Breaking right after Remove also keeps
						// the enumerator from advancing over a modified collection.
						break;
					}
				}
				UpdateCommands();
			}
		}

		protected abstract void UpdateCommands();

		public RelayCommand ClearAllItemsCommand { get; }

		protected virtual bool CanExecuteClearAllItemsCommand()
		{
			return !IsFrozen;
		}

		/// <summary>
		/// Iterates a snapshot because each Execute removes from selectedItems. While frozen, each
		/// Execute returns early and nothing changes.
		/// </summary>
		private void ExecuteClearAllItemsCommand()
		{
			foreach (Item item in selectedItems.ToList())
			{
				RemoveItemCommand.Execute(item);
			}
		}

		/// <summary>
		/// Writes currentCompleteAction directly, bypassing the frozen check in its setter, and
		/// only then unfreezes.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			IsUploading = false;
			actionFailed = false;
			Destination = null;
			currentCompleteAction = null;
			IsFrozen = false;
			IsCanceling = false;
			EeFileLocalPath = null;
			ItemsToUpload.Clear();
			TrackedUploads.Clear();
			selectedItems.Clear();
			meldaRixItems.Clear();
		}

		/// <summary>
		/// Unlike Reset, it keeps Destination, the selection, the server items and, by default,
		/// ItemsToUpload.
		/// </summary>
		public virtual void RestoreInitialState(bool clearItemsToUpload = true)
		{
			ResetFlags();
			actionFailed = false;
			IsCanceling = false;
			TrackedUploads.Clear();
			if (clearItemsToUpload)
			{
				ItemsToUpload.Clear();
			}
		}

		/// <summary>
		/// IsLoaded stays false for the whole load. Without a destination, the user's file box is
		/// used. The subclass hook runs before the selection is cleared and refilled from
		/// preSelected.
		/// </summary>
		public async Task LoadAsync(string key, ICollection<Item> preSelected, Folder destination = null, ShareActionType actionType = ShareActionType.Email)
		{
			IsLoaded = false;
			IsEmailShareActionType = actionType == ShareActionType.Email;
			Key = key;
			Destination = destination ?? GetBox();
			await InnerLoadAsync();
			selectedItems.Clear();
			if (preSelected != null)
			{
				AddExistingItems(preSelected);
			}
			IsLoaded = true;
		}

		/// <summary>
		/// Builds an in-memory folder for the user's file box with fixed permissions and ids.
		/// Expiration comes from account preferences, falling back to 180 days.
		/// </summary>
		private Folder GetBox()
		{
			Folder folder = (Folder)ODataFactory.GetInstance().Create("Folder");
			folder.Name = CoreAppResources.Current.Folder_FileBox;
			folder.FileName = CoreAppResources.Current.Folder_FileBox;
			folder.Info = new ItemInfo
			{
				CanDeleteChildItems = true,
				CanDownload = true,
				CanManagePermissions = false,
				CanEditFolderOpts = false,
				CanSend = true,
				CanView = true,
				CanUpload = true
			};
			folder.Id = "box";
			folder.url = AppService.MeldaRixClient.Items.GetAlias(ItemAlias.Box);
			folder.Path = "/box";
			folder.StreamID = "box";
			User appUser = IdentityService.AppUser;
			if (appUser.Account?.Preferences != null)
			{
				int? expirationDays = appUser.Account.Preferences.ExpirationDays;
				if (expirationDays.HasValue)
				{
					// A preference of -1, like a missing preference, yields 180 days. For example,
					// 30 stays 30, and -1 becomes 180.
					if (expirationDays.GetValueOrDefault() != -1)
					{
						folder.ExpirationDays = expirationDays;
					}
					else
					{
						folder.ExpirationDays = 180;
					}
				}
				else
				{
					folder.ExpirationDays = 180;
				}
			}
			else
			{
				folder.ExpirationDays = 180;
			}
			return folder;
		}

		/// <summary>
		/// Files are accepted or rejected as one group against their common parent. Folders are
		/// added one at a time through AddExistingItem, which skips duplicate Ids. Items that are
		/// neither files nor folders are dropped.
		/// </summary>
		private void AddExistingItems(ICollection<Item> items)
		{
			IEnumerable<Item> enumerable = from s in items.Select((Item s) => s)
				where s is Folder
				select s;
			// The group is added without the per-Id duplicate check that AddExistingItem applies.
			List<Item> list = items.Select((Item s) => s).Where((Item s) => s is MeldaRix.Api.Client.Models.File).ToList();
			if (list.Count > 0)
			{
				Folder parentForItems = GetParentForItems(list);
				if (CanAddExistingItems(list, parentForItems))
				{
					selectedItems.AddRange(list);
					meldaRixItems.AddRange(list);
				}
			}
			foreach (Item item in enumerable)
			{
				AddExistingItem(item);
			}
		}

		/// <summary>
		/// Returns null when any item is top-level or the items don't share a parent. Parent Ids
		/// are compared case-insensitively, so parents "Ab" and "aB" count as the same.
		/// </summary>
		private Folder GetParentForItems(List<Item> items)
		{
			if (items.Any((Item i) => i.IsTop()))
			{
				return null;
			}
			string parentId = items[0].Parent?.Id;
			if (!items.All((Item i) => string.Equals(i.Parent?.Id, parentId, StringComparison.OrdinalIgnoreCase)))
			{
				return null;
			}
			return (Folder)items[0].Parent;
		}

		/// <summary>
		/// Clears every collection before adding, so the result holds only the new items.
		/// </summary>
		public void ReplaceExistingItems(IEnumerable<Item> newItems)
		{
			IsLoaded = false;
			selectedItems.Clear();
			ItemsToUpload.Clear();
			meldaRixItems.Clear();
			AddExistingItems(newItems.ToList());
			IsLoaded = true;
		}

		/// <summary>
		/// Paths already keyed in ItemsToUpload are skipped, which avoids the duplicate-key
		/// exception Dictionary.Add would throw in AddExternalPath.
		/// </summary>
		public void AddExternalPaths(IEnumerable<MountPointPath> paths)
		{
			if (paths == null || IsFrozen)
			{
				return;
			}
			foreach (MountPointPath path in paths)
			{
				if (!ItemsToUpload.ContainsKey(path))
				{
					AddExternalPath(path, null, addToSelected: true);
				}
			}
			UpdateCommands();
		}

		/// <summary>
		/// Paths that don't name an existing file are ignored silently. The new File gets a
		/// placeholder URL built from a fresh GUID, because it has no server identity until
		/// uploaded.
		/// </summary>
		public void AddExternalPath(MountPointPath path, string filenameToUse = null, bool addToSelected = true)
		{
			FileInfo fileInfo = new FileInfo(path.ToString());
			if (fileInfo.Exists)
			{
				MeldaRix.Api.Client.Models.File file = new MeldaRix.Api.Client.Models.File
				{
					Parent = Destination,
					FileName = (filenameToUse ?? fileInfo.Name),
					Name = (filenameToUse ?? fileInfo.Name),
					FileSizeBytes = fileInfo.Length,
					url = MeldaRixClient.Items.GetAlias(Guid.NewGuid().ToString())
				};
				if (CanAddExternalItem(file))
				{
					HasZoneViolation = false;
					// Throws if the path is already a key. Callers other than AddExternalPaths
					// must check first.
					ItemsToUpload.Add(path, file);
					if (addToSelected)
					{
						selectedItems.Add(file);
					}
				}
				else
				{
					// A rejected file sets the flag only when the subclass reports zone
					// violations. An accepted file clears it again.
					HasZoneViolation = ShouldReportZoneViolationErrors();
				}
			}
		}

		/// <summary>
		/// Returns false when an item with the same Id is already selected or the subclass rejects
		/// it. Otherwise it adds the item to both the selection and the server list.
		/// </summary>
		public bool AddExistingItem(Item item)
		{
			if (selectedItems.Any((Item i) => i.Id == item.Id))
			{
				return false;
			}
			if (!CanAddExistingItem(item))
			{
				return false;
			}
			selectedItems.Add(item);
			meldaRixItems.Add(item);
			return true;
		}

		protected abstract bool CanAddExistingItem(Item item);

		protected abstract bool CanAddExistingItems(List<Item> items, Item parent);

		protected virtual bool RequeueFailedUploads => false;

		protected virtual Task InnerLoadAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Checking and setting IsFrozen under the lock lets only one call start an upload. With
		/// nothing to upload, it goes straight to UploadComplete, which reports success.
		/// </summary>
		protected async Task UploadAsync()
		{
			lock (LockObject)
			{
				if (IsFrozen)
				{
					return;
				}
				IsFrozen = true;
			}
			actionFailed = false;
			if (ItemsToUpload.Count == 0)
			{
				UploadComplete();
				return;
			}
			base.IsBusy = true;
			IsUploading = true;
			// Unregistering first leaves a single handler per model across repeated uploads.
			MessengerInstance.Unregister<QueueItemCompleteMessage>(this);
			// Handled off the sender's thread: the sender holds the transfer aggregator's lock,
			// which enqueueing below needs while LockObject is held.
			MessengerInstance.Register(this, delegate(QueueItemCompleteMessage msg)
			{
				Task.Run(() => HandleQueueItemComplete(msg));
			});
			List<TransferQueueItemTask> tasks = new List<TransferQueueItemTask>();
			lock (LockObject)
			{
				foreach (MountPointPath key in ItemsToUpload.Keys)
				{
					TransferQueueItemTask item = transferQueue.EnqueueExternalUpload(key, Destination.url);
					tasks.Add(item);
				}
				// TrackedUploads is filled under the lock before any completion is handled, so a
				// completion arriving during enqueueing waits and then finds its match.
				TrackedUploads.Clear();
				TrackedUploads.AddRange(tasks.Select((TransferQueueItemTask i) => new KeyValuePair<string, TransferQueueItemTask>(i.TransferQueueItem.Id, i)));
			}
			// Awaits each transfer task in order. Completion bookkeeping happens in
			// HandleQueueItemComplete, not here.
			foreach (TransferQueueItemTask task in tasks)
			{
				await task;
			}
		}

		/// <summary>
		/// Flags are reset before the action runs so the CurrentCompleteAction setter accepts null
		/// afterwards. On failure, Reset is skipped, so the items and ItemsToUpload stay available
		/// for another try.
		/// </summary>
		protected virtual async void UploadComplete()
		{
			ResetFlags();
			if (CurrentCompleteAction != null && ShouldExecuteCurrentCompleteAction())
			{
				await CurrentCompleteAction(!actionFailed);
			}
			CurrentCompleteAction = null;
			OnItemsUploaded();
			if (!actionFailed)
			{
				Reset();
			}
		}

		protected void ResetFlags()
		{
			base.IsBusy = false;
			IsUploading = false;
			IsFrozen = false;
		}

		protected void OnItemsUploaded()
		{
			this.ItemsUploaded?.Invoke(this, !actionFailed);
		}

		/// <summary>
		/// The URL is derived by replacing every occurrence of the parent's Id in the parent's
		/// object URI text with the uploaded file's Id.
		/// </summary>
		private LocalFile CreateFileFromUploadedItem(Item parent, MeldaRix.Api.Client.Models.File upload)
		{
			return new LocalFile
			{
				Id = upload.Id,
				Name = upload.Name,
				FileName = upload.FileName,
				url = new Uri(parent.GetObjectUri().ToString().Replace(parent.Id, upload.Id))
			};
		}

		private DragEventArgs _dragDropArgs;
		public DragEventArgs DragDropArgs
		{
			get
			{
				return _dragDropArgs;
			}
			set
			{
				if (_dragDropArgs != value)
				{
					_dragDropArgs = value;
					OnPropertyChanged("DragDropArgs");
				}
			}
		}

		public string DragAdornerLabel => null;

		public virtual bool IsValidDrop(DragEventArgs e)
		{
			return false;
		}

		/// <summary>
		/// Returns false when the data carries no external file paths. Otherwise the paths are
		/// added and true is returned.
		/// </summary>
		public async Task<bool> Drop(IDataObject data)
		{
			List<string> externalFilePathsFromData = data.GetExternalFilePaths();
			if (externalFilePathsFromData == null)
			{
				return false;
			}
			await AddPaths(externalFilePathsFromData);
			return true;
		}

		/// <summary>
		/// If any path resolves to internal items, only those are added and none of the paths are
		/// treated as external. External upload happens only when nothing resolves.
		/// </summary>
		public async Task AddPaths(IEnumerable<string> paths)
		{
			if (paths != null)
			{
				IEnumerable<MountPointPath> mountPointPaths = paths.Select((string p) => new MountPointPath(p));
				if (!await AddInternalItems(mountPointPaths))
				{
					AddExternalPaths(mountPointPaths);
				}
			}
		}

		/// <summary>
		/// Returns true whenever the lookup found items, even if the loop added none because of
		/// violations.
		/// </summary>
		private async Task<bool> AddInternalItems(IEnumerable<MountPointPath> paths)
		{
			bool addedItems = false;
			if (paths == null)
			{
				return addedItems;
			}
			IEnumerable<Item> enumerable = (await internalActionService.GetItems(paths)).Cast<Item>();
			if (enumerable != null && enumerable.Any())
			{
				HasZoneViolation = false;
				HasEncryptedEmailViolation = false;
				foreach (Item item in enumerable)
				{
					// An encrypted email can't include connector items. The first one stops the
					// loop and skips the remaining items.
					if (IsEncryptedEmail && CoreUtils.IsConnectorItem(item))
					{
						HasEncryptedEmailViolation = true;
						break;
					}
					// Accepted only when every selected item shares its provider. An empty
					// selection accepts the first item.
					if (selectedItems.All((Item i) => CoreUtils.GetProvider(i) == CoreUtils.GetProvider(item)))
					{
						AddExistingItem(item);
					}
					else
					{
						HasZoneViolation = true;
					}
				}
				addedItems = true;
			}
			return addedItems;
		}

		/// <summary>
		/// Compares only against the first selected item. With nothing selected, any provider is
		/// accepted.
		/// </summary>
		protected virtual bool CanAddExternalItem(Item item)
		{
			if (SelectedItems.Count <= 0)
			{
				return true;
			}
			return CoreUtils.GetProvider(SelectedItems.First()) == CoreUtils.GetProvider(item);
		}

		protected virtual bool ShouldExecuteCurrentCompleteAction()
		{
			return true;
		}

		protected virtual bool ShouldReportZoneViolationErrors()
		{
			return true;
		}

		private int percentUploaded;
		public int PercentUploaded
		{
			get
			{
				return percentUploaded;
			}
			set
			{
				if (percentUploaded != value)
				{
					percentUploaded = value;
					OnPropertyChanged("PercentUploaded");
				}
			}
		}

		private string percentString;
		public string PercentString
		{
			get
			{
				return percentString;
			}
			set
			{
				if (percentString != value)
				{
					percentString = value;
					OnPropertyChanged("PercentString");
				}
			}
		}

		private string uploadingItemsString;
		public string UploadingItemsString
		{
			get
			{
				return uploadingItemsString;
			}
			set
			{
				if (uploadingItemsString != value)
				{
					uploadingItemsString = value;
					OnPropertyChanged("UploadingItemsString");
				}
			}
		}

		private long totalBytes;
		public long TotalBytes
		{
			get
			{
				return totalBytes;
			}
			private set
			{
				if (totalBytes != value)
				{
					totalBytes = value;
					OnPropertyChanged("TotalBytes");
				}
			}
		}

		private long totalBytesUploaded;

		private int totalFiles;
		public int TotalFiles
		{
			get
			{
				return totalFiles;
			}
			private set
			{
				if (totalFiles != value)
				{
					totalFiles = value;
					OnPropertyChanged("TotalFiles");
				}
			}
		}

		private string _transferredSize;
		public string TransferredSize
		{
			get
			{
				return _transferredSize;
			}
			private set
			{
				if (_transferredSize != value)
				{
					_transferredSize = value;
					OnPropertyChanged("TransferredSize");
				}
			}
		}

		/// <summary>
		/// Ignores messages for other transfer types or for paths not in ItemsToUpload. Finished
		/// bytes accumulate in totalBytesUploaded, and in-progress bytes are added on top.
		/// </summary>
		public virtual void OnStatusMessageReceived(TransferStatusMessage msg)
		{
			if (msg == null || ItemsToUpload.Count == 0 || msg.TransferQueueItem.Type != TransferType.ExternalUpload)
			{
				return;
			}
			ExternalUploadQueueItem uploadQueueItem = (ExternalUploadQueueItem)(object)msg.TransferQueueItem;
			if (ItemsToUpload.Keys.All((MountPointPath i) => i != uploadQueueItem.PathToUpload))
			{
				return;
			}
			// With TotalFiles 3 and two uploads still tracked, the current file number is 3 - 2 +
			// 1 = 2. With IsEncryptedEmail set, one fewer tracked upload is counted.
			int remainingUploads = (IsEncryptedEmail ? (TrackedUploads.Count - 1) : TrackedUploads.Count);
			int currentFileNumber = ((remainingUploads <= 0) ? TotalFiles : (TotalFiles - remainingUploads + 1));
			long bytesTransferred = msg.TransferProgress.BytesTransferred;
			if (msg.TransferStatus == TransferStatus.Complete)
			{
				totalBytesUploaded += bytesTransferred;
			}
			long uploadedBytes = ((msg.TransferStatus != TransferStatus.Complete) ? (totalBytesUploaded + bytesTransferred) : totalBytesUploaded);
			// Once all bytes are counted, progress holds at 99% and shows the subclass's
			// generating message in place of counts and sizes.
			if (uploadedBytes >= TotalBytes)
			{
				UploadingItemsString = GetGeneratingStatusMessage();
				PercentUploaded = 99;
				TransferredSize = string.Empty;
			}
			else
			{
				UploadingItemsString = string.Format(AppResources.Upload_TransferredCountLabel, currentFileNumber, TotalFiles);
				// With TotalBytes 1000, 400 already finished and 100 in progress, uploadedBytes is
				// 500, which gives 50%.
				PercentUploaded = ((TotalBytes > 0) ? ((int)(100.0 * ((double)uploadedBytes / (double)TotalBytes))) : 100);
				TransferredSize = string.Format(AppResources.Upload_TransferredSizeLabel, uploadedBytes.GetFileSizeStringFromBytes(), TotalBytes.GetFileSizeStringFromBytes());
			}
			PercentString = PercentUploaded.ToString() + "%";
		}

		/// <summary>
		/// Must run before uploads report progress. Items with no size count as zero toward
		/// TotalBytes.
		/// </summary>
		public virtual void InitializeProgressTrackingData()
		{
			TotalFiles = ItemsToUpload.Count;
			TotalBytes = ItemsToUpload.Values.Sum((Item i) => i.FileSizeBytes).GetValueOrDefault();
			totalBytesUploaded = 0L;
		}

		protected virtual string GetGeneratingStatusMessage()
		{
			return string.Empty;
		}
	}
}
