/*
 * Collects items for a share dialog: existing items found at given paths, and local files that
 * must first be uploaded to a fixed external folder. AddPathsAsync tries an internal lookup first
 * and falls back to external uploads for users with the file-box role. Pending rows live in
 * SelectedToAddItems until AddSelectedItemsToFinalList moves them into SelectedItems. UploadAsync
 * enqueues pending external files, and messenger handlers update each row's progress and status as
 * transfers report back. Access to the pending rows goes through a single-slot semaphore, while
 * the upload maps are concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.ApiWrapper;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Sync.AppModel;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class AddMoreItemsActions : IAddMoreItemsActions
    {
        private static readonly string LogTag = "[AddMoreItemsActions]";
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly ITransferQueue transferQueue;
        private readonly IInternalActionService internalActionService;
        private readonly ICapabilityService capabilityService;
        private readonly IActionService actionService;
        private readonly ILogger logger;
        private readonly IIdentityService identityService;
        /// <summary>
        /// Pending rows shown in the dialog. External rows carry a Path and, once enqueued, a
        /// TransferQueueItemId that status messages are matched against.
        /// </summary>
        private readonly ObservableCollection<ItemToDisplay> selectedToAddItems = new ObservableCollection<ItemToDisplay>();
        private readonly IList<Item> selectedItems = new List<Item>();
        /// <summary>
        /// External paths still waiting for UploadAsync to enqueue them; UploadAsync clears the map
        /// once every entry has been enqueued.
        /// </summary>
        private readonly ConcurrentDictionary<MountPointPath, Item> itemsToUpload = new ConcurrentDictionary<MountPointPath, Item>();
        /// <summary>
        /// In-flight transfers keyed by transfer queue item id; an empty map is what turns the
        /// uploading flag off.
        /// </summary>
        private readonly ConcurrentDictionary<string, TransferQueueItemTask> trackedUploads = new ConcurrentDictionary<string, TransferQueueItemTask>();
        /// <summary>
        /// Committed external items keyed by source path, used to reject a second add of the same
        /// path and pruned by RefreshItems.
        /// </summary>
        private readonly ConcurrentDictionary<MountPointPath, Item> selectedItemsFromExternal = new ConcurrentDictionary<MountPointPath, Item>();
        private readonly Folder externalDestination;

        public AddMoreItemsActions(IAppService appService, IMessenger messenger, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, IActionService actionService, IIdentityService identityService, ILogger logger, IList<Item> selectedItems, Folder externalDestination)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.transferQueue = transferQueue;
            this.internalActionService = internalActionService;
            this.capabilityService = capabilityService;
            this.actionService = actionService;
            this.logger = logger;
            this.identityService = identityService;
            this.externalDestination = externalDestination;
            // Copies the caller's items, so later changes here do not alter the caller's list.
            this.selectedItems.AddRange(selectedItems);
        }

        public IList<Item> SelectedItems { get { return selectedItems; } }

        public ConcurrentDictionary<MountPointPath, Item> ItemsToUpload { get { return itemsToUpload; } }
        public ObservableCollection<ItemToDisplay> SelectedToAddItems { get { return selectedToAddItems; } }
        public Action<bool> SetHasZoneViolation { get; set; }
        public Action<bool> SetHasItemUploading { get; set; }
        public bool HasZoneViolation { get; protected set; }
        /// <summary>
        /// A count of one makes this a non-reentrant mutex: an action passed to either lock helper
        /// must not call a lock helper again, or it blocks forever.
        /// </summary>
        private readonly SemaphoreSlim selectedItemsToAddThreadSafeLock = new SemaphoreSlim(1);

        private ISfWindowsMeldaRixClient MeldaRixClient => appService.MeldaRixClient;

        public void RefreshItems(IList<Item> itemsToShare)
        {
            // Walks backwards so RemoveAt only shifts entries already visited; with three items,
            // removing index 1 leaves index 0 still to check.
            for (int i = selectedItems.Count - 1; i >= 0; i--)
            {
                if (itemsToShare.FirstOrDefault(j => j.Id.Equals(selectedItems[i].Id)) == null)
                {
                    selectedItems.RemoveAt(i);
                }
            }

            // Removing during enumeration is allowed because ConcurrentDictionary enumerators
            // tolerate concurrent changes.
            foreach (var item in selectedItemsFromExternal)
            {
                if (itemsToShare.FirstOrDefault(j => j.Id.Equals(item.Value.Id)) == null)
                {
                    if (!selectedItemsFromExternal.TryRemove(item.Key, out Item removedItem))
                    {
                        logger.Warn($"{LogTag} {item.Key} could not remove from selectedItemsFromExternal");
                    }
                }
            }
        }

        public int GetSelectedToAddItemsCount()
        {
            return SelectedToAddItems.Count;
        }

        public void Reset()
        {
            // Runs first so queued transfers are cancelled and handlers unregistered before the
            // selections are dropped.
            ResetForUpload();
            selectedItems.Clear();
            selectedItemsFromExternal.Clear();
        }

        public void AddSelectedItemsToFinalList()
        {
            LockSelectedItems(() =>
            {
                foreach (var item in SelectedToAddItems)
                {
                    // Rows whose upload failed are not committed, yet the Clear below drops them
                    // from the pending list as well.
                    if (!item.HasUploadError)
                    {
                        SelectedItems.Add(item.Item);
                        // Only external rows have a Path. Recording them lets ExistItem reject the
                        // same file if it is added again later.
                        if (item.Path.HasValue)
                        {
                            if (!selectedItemsFromExternal.ContainsKey(item.Path.Value))
                            {
                                selectedItemsFromExternal.TryAdd(item.Path.Value, item.Item);
                            }
                        }
                    }
                }

                SelectedToAddItems.Clear();
            });
        }

        public void ResetForUpload()
        {
            LockSelectedItems(() =>
            {
                SelectedToAddItems.Clear();
            });

            // Cleared outside the lock because the dictionary is concurrent; entries not yet
            // enqueued are simply dropped.
            ItemsToUpload.Clear();

            // Cancels each transfer still tracked, then unregisters both handlers so late status
            // messages no longer touch the cleared rows.
            foreach (var transfer in trackedUploads)
            {
                transferQueue.Cancel(transfer.Value);
            }

            trackedUploads.Clear();
            HasZoneViolation = false;
            messenger.Unregister<QueueItemCompleteMessage>(this);
            messenger.Unregister<TransferStatusMessage>(this);
        }

        /// <summary>
        /// Replays the current zone-violation state to the UI callbacks, and signals uploading only
        /// when files are still waiting to be enqueued.
        /// </summary>
        public void LoadInitItemsToAdd()
        {
            SetHasZoneViolation?.Invoke(HasZoneViolation);
            if (itemsToUpload.Count > 0)
            {
                SetHasItemUploading?.Invoke(true);
            }
        }

        public async Task<AddItemDialogResult> AddPathsAsync(IEnumerable<string> paths, bool addedFromUploadDialog)
        {
            // An empty selection reports nothing to add and leaves the zone-violation flag as it
            // was.
            if (!paths.Any())
            {
                return new AddItemDialogResult { HasItemToAdd = false };
            }

            IEnumerable<MountPointPath> mountPointPaths = paths.Select(p => new MountPointPath(p));
            // Clears the previous violation before this batch, so the flag reflects only these
            // paths.
            HasZoneViolation = false;
            SetHasZoneViolation?.Invoke(HasZoneViolation);
            AddItemDialogResult result = new AddItemDialogResult { HasItemToAdd = true };

            // External handling runs only when no path resolved to an addable internal item.
            // Without the file-box role, NeedToAddExternal is still true but the zone violation is
            // raised instead of queuing uploads.
            if (!await AddInternalItemsAsync(mountPointPaths, addedFromUploadDialog))
            {
                if (HasFileBox())
                {
                    result.NeedToAddExternal = AddExternalPaths(mountPointPaths);
                }
                else
                {
                    result.NeedToAddExternal = true;
                    HasZoneViolation = true;
                    SetHasZoneViolation?.Invoke(HasZoneViolation);
                }
            }
            else
            {
                result.NeedToAddExternal = false;
            }

            return result;
        }

        private async Task<bool> AddInternalItemsAsync(IEnumerable<MountPointPath> paths, bool addedFromUploadDialog)
        {
            bool addedItems = false;
            // Casts the lookup result to Item. A null or empty result means no path matched an
            // existing item.
            IEnumerable<Item> lookup = (await internalActionService.GetItems(paths)).Cast<Item>();
            if (lookup != null && lookup.Any())
            {
                foreach (var item in lookup)
                {
                    // Google-native files that need a converted file name are skipped without
                    // affecting the result.
                    if (!item.IsGoogleNativeFileToConvertFileName())
                    {
                        // All is true for an empty selection, so the first item always qualifies.
                        // Later items must share the provider of everything already selected.
                        if (selectedItems.All(i => i.GetProvider() == item.GetProvider()))
                        {
                            await AddExistingItemAsync(item, addedFromUploadDialog);
                            addedItems = true;
                        }
                        else
                        {
                            // Reaching here means the selection is non-empty, so index 0 exists. A
                            // mismatch against a MeldaRix-provider selection just stops the loop;
                            // any other provider also raises the zone violation.
                            if (selectedItems[0].IsMeldaRixProvider())
                            {
                                break;
                            }
                            else
                            {
                                HasZoneViolation = true;
                                SetHasZoneViolation?.Invoke(HasZoneViolation);
                                break;
                            }
                        }
                    }
                }
            }

            return addedItems;
        }

        private async Task AddExistingItemAsync(Item item, bool addedFromUploadDialog)
        {
            bool itemAlreadySelected = false;
            await LockSelectedItemsAsync(() =>
                itemAlreadySelected = selectedItems.Any(i => i.Id == item.Id) || SelectedToAddItems.Any(i => i.Item.Id == item.Id)
            );

            if (itemAlreadySelected) { return; }

            if (await CanAddExistingItemAsync(item))
            {
                // From the upload dialog the item becomes a pending row. Otherwise it goes
                // straight into the committed list, outside the lock.
                if (addedFromUploadDialog)
                {
                    await LockSelectedItemsAsync(() => SelectedToAddItems.Add(new ItemToDisplay { Item = item }));
                }
                else
                {
                    selectedItems.Add(item);
                }
            }
            else
            {
                logger.Warn(LogTag + "  " + (item.FileName) + " can't be added as the internal items to share");
            }
        }

        private async Task<bool> CanAddExistingItemAsync(Item item)
        {
            // Requires the item to resolve to an object URI before its capabilities are fetched.
            Constraint.NotNull(item.GetObjectUri(true), "objectUri");

            IItemCapabilities capabilities = await capabilityService.GetCapabilitiesAsync(item);
            // Shareability comes from the item's capabilities and its parent folder, tested as a
            // single-item selection with any share mode.
            return (bool)actionService.FolderActions.CanShare(capabilities, item.Parent as Folder, new[] { item }, ShareMode.Any);
        }

        private bool AddExternalPaths(IEnumerable<MountPointPath> paths)
        {
            bool addedItems = false;
            // Returns true if at least one path was new; paths already pending or committed are
            // skipped.
            foreach (var path in paths)
            {
                if (!ExistItem(path))
                {
                    AddExternalPath(path);
                    addedItems = true;
                }
            }

            return addedItems;
        }

        private bool ExistItem(MountPointPath path)
        {
            // Committed external paths are checked without the lock because the dictionary is
            // concurrent.
            if (selectedItemsFromExternal.ContainsKey(path))
            {
                return true;
            }

            bool itemExists = false;

            LockSelectedItems(() =>
            {
                itemExists = SelectedToAddItems.Any(i => i.Path.Equals(path));
            });

            return itemExists;
        }

        private void AddExternalPath(MountPointPath path, string filenameToUse = null)
        {
            // Paths that do not exist on disk are skipped silently, adding neither a row nor a
            // violation.
            FileInfo fileInfo = new FileInfo(path.ToString());
            if (fileInfo.Exists)
            {
                // A local placeholder aimed at the external destination. Its url is an alias built
                // from a fresh GUID, so every placeholder gets a distinct url before upload.
                File item = new File
                {
                    Parent = externalDestination,
                    FileName = filenameToUse ?? fileInfo.Name,
                    Name = filenameToUse ?? fileInfo.Name,
                    FileSizeBytes = fileInfo.Length,
                    url = MeldaRixClient.Items.GetAlias(System.Guid.NewGuid().ToString())
                };

                if (CanAddExternalItem(item))
                {
                    // The path goes into the upload map and onto a display row, and UploadAsync
                    // later pairs the two by path.
                    itemsToUpload.TryAdd(path, item);
                    LockSelectedItems(() => SelectedToAddItems.Add(new ItemToDisplay { Item = item, Path = path }));
                }
                else
                {
                    HasZoneViolation = true;
                    SetHasZoneViolation?.Invoke(HasZoneViolation);
                }
            }
        }

        private bool CanAddExternalItem(Item item)
        {
            // Passes when nothing is committed yet; otherwise the file's provider must equal that
            // of the first committed item.
            return !SelectedItems.Any() || SelectedItems.First().GetProvider() == item.GetProvider();
        }

        public async Task UploadAsync()
        {
            // With nothing queued, no handlers are registered and the uploading flag is left
            // alone.
            if (itemsToUpload.Count == 0) { return; }
            // Unregistering before registering keeps repeated calls from attaching each handler
            // twice.
            messenger.Unregister<QueueItemCompleteMessage>(this);
            messenger.Unregister<TransferStatusMessage>(this);
            messenger.Register<TransferStatusMessage>(this, HandleTransferStatus);
            messenger.Register<QueueItemCompleteMessage>(this, HandleQueueItemComplete);

            List<TransferQueueItemTask> queueItemsTasks = new List<TransferQueueItemTask>();
            SetHasItemUploading?.Invoke(true);
            foreach (var itemToUpload in itemsToUpload)
            {
                await LockSelectedItemsAsync(() =>
                {
                    ItemToDisplay item = SelectedToAddItems.FirstOrDefault(i => i.Path.Equals(itemToUpload.Key));
                    // Every queued path must have a matching row; the throw happens inside the
                    // lock, and the finally block still releases it.
                    if (item == null) { throw new InvalidOperationException($"Unknown external upload path {itemToUpload.Key}"); }

                    // A null progress marks the row as in progress before any bytes are reported.
                    SetUploadProgress(item, null);
                    TransferQueueItemTask queueItemTask = transferQueue.EnqueueExternalUpload(itemToUpload.Key, externalDestination.url);
                    // Storing the queue id on the row is what lets status and completion messages
                    // find it.
                    item.TransferQueueItemId = queueItemTask.TransferQueueItem.Id;
                    queueItemsTasks.Add(queueItemTask);
                    trackedUploads.TryAdd(queueItemTask.TransferQueueItem.Id, queueItemTask);
                });
            }

            // Clearing after enqueueing stops a later call from enqueueing the same files again;
            // the tasks are then awaited one at a time.
            itemsToUpload.Clear();
            foreach (var transfer in queueItemsTasks)
            {
                await transfer;
            }
        }

        /// <summary>
        /// Called by the messenger for every transfer status, including transfers not started here;
        /// those find no matching row and change nothing.
        /// </summary>
        private async void HandleTransferStatus(TransferStatusMessage msg)
        {
            logger.Info($"{LogTag} Transfer Status ({msg.Id}): {msg.Item.FileName} {msg.TransferProgress.BytesTransferred}/{msg.TransferProgress.TotalBytes} bytes");
            await SetUploadProgress(msg.Id, msg.TransferProgress);
        }

        private async void HandleQueueItemComplete(QueueItemCompleteMessage msg)
        {
            // Only upload completions matter, and only children this instance is tracking.
            if (!msg.Type.IsUpload()) { return; }
            foreach (var itemStatus in msg.Children.Where(i => trackedUploads.ContainsKey(i.TransferQueueItem.Id)))
            {
                // Untracking happens before the status is applied, so the count check at the end
                // sees this transfer as finished.
                trackedUploads.TryRemove(itemStatus.TransferQueueItem.Id, out TransferQueueItemTask _);
                if (msg.Status == TransferStatus.Complete)
                {
                    // On success the placeholder on the row is replaced by a LocalFile built from
                    // the uploaded file returned by the queue item.
                    File uploadedItem = ((ExternalUploadQueueItem)itemStatus.TransferQueueItem).UploadedFile;
                    LocalFile uploadedFile = CreateFileFromUploadedItem(externalDestination, uploadedItem);
                    LockSelectedItems(() =>
                    {
                        ItemToDisplay item = SelectedToAddItems.FirstOrDefault(i => i.TransferQueueItemId == itemStatus.Id);
                        if (item != null)
                        {
                            item.Item = uploadedFile;
                            SetUploadStatus(item, itemStatus);
                        }
                        else
                        {
                            logger.Warn($"{LogTag} {itemStatus.Item.FileName}'s status ({itemStatus.Id} is {msg.Status}, but not found in selected items");
                        }
                    });
                }
                else
                {
                    logger.Warn($"{LogTag} ({itemStatus.Id}) {itemStatus.Item.FileName}'s status is {msg.Status} : {itemStatus.ErrorMessage}");
                    // Failures and other non-complete states are logged and written to the row,
                    // which ends its in-progress state.
                    await SetUploadStatus(itemStatus.Id, itemStatus);
                }
            }

            if (trackedUploads.Count == 0)
            {
                SetHasItemUploading?.Invoke(false);
            }
        }

        /// <summary>
        /// Finds the row by queue id under the lock; an unknown id finds no row and is ignored.
        /// </summary>
        private async Task SetUploadProgress(string transferQueueItemId, TransferProgress? progress)
        {
            await LockSelectedItemsAsync(() =>
            {
                ItemToDisplay item = SelectedToAddItems.FirstOrDefault(i => i.TransferQueueItemId == transferQueueItemId);
                SetUploadProgress(item, progress);
            });
        }

        private void SetUploadProgress(ItemToDisplay displayItem, TransferProgress? progress)
        {
            if (displayItem != null)
            {
                displayItem.UploadInProgress = true;
                displayItem.UploadProgress = progress;
            }
        }

        private async Task SetUploadStatus(string transferQueueItemId, TransferStatusMessage statusMessage)
        {
            await LockSelectedItemsAsync(() =>
            {
                ItemToDisplay item = SelectedToAddItems.FirstOrDefault(i => i.TransferQueueItemId == transferQueueItemId);
                SetUploadStatus(item, statusMessage);
            });
        }

        /// <summary>
        /// Marks the transfer finished and keeps the final status on the row for display.
        /// </summary>
        private void SetUploadStatus(ItemToDisplay displayItem, TransferStatusMessage statusMessage)
        {
            if (displayItem != null)
            {
                displayItem.UploadInProgress = false;
                displayItem.UploadStatusMessage = statusMessage;
            }
        }

        private LocalFile CreateFileFromUploadedItem(Item parent, File upload)
        {
            // Copies identity fields from the upload and places the file under the given parent.
            return new LocalFile
            {
                Id = upload.Id,
                Parent = parent,
                Name = upload.Name.ToString(),
                FileName = upload.FileName.ToString(),
                StreamID = upload.StreamID,
                url = new Uri(parent.GetObjectUri().ToString().Replace(parent.Id, upload.Id))
            };
        }

        public async Task RemoveItemToAddAsync(ItemToDisplay displayItem)
        {
            await LockSelectedItemsAsync(() => RemoveItem(displayItem));
        }

        /// <summary>
        /// Must be called while the lock is held. The tracked-upload removal is keyed by the row's
        /// transfer queue item id, as trackedUploads is.
        /// </summary>
        private void RemoveItem(ItemToDisplay displayItem)
        {
            // Dropping the path first keeps a later UploadAsync from enqueueing a row that is
            // already gone.
            if (displayItem.Path.HasValue)
            {
                itemsToUpload.TryRemove(displayItem.Path.Value, out Item _);
            }
            SelectedToAddItems.Remove(displayItem);

            // Only rows already enqueued are cancelled. Removing the last tracked transfer also
            // clears the uploading flag.
            if (displayItem.TransferQueueItemId != null && trackedUploads.TryRemove(displayItem.TransferQueueItemId, out TransferQueueItemTask value))
            {
                transferQueue.Cancel(value);
                if (!trackedUploads.Any())
                {
                    SetHasItemUploading?.Invoke(false);
                }
            }
        }

        public async Task RemoveItemToAddAllAsync()
        {
            await LockSelectedItemsAsync(() =>
            {
                // make sure each item is cancel, even the item hasn't started upload
                for (int i = SelectedToAddItems.Count - 1; i > -1; i--)
                {
                    RemoveItem(SelectedToAddItems[i]);
                }
            });
        }

        private bool HasFileBox()
        {
            // A null role list compares as null, which is not true, so the user is treated as
            // lacking the role.
            return identityService.AppUser.Roles?.Any(x => x == UserRole.CanUseFileBox) == true;
        }

        /// <summary>
        /// Awaiting variant of the lock, used from async paths so the thread is not blocked while
        /// waiting.
        /// </summary>
        private async Task LockSelectedItemsAsync(Action action)
        {
            await selectedItemsToAddThreadSafeLock.WaitAsync();
            try
            {
                action.Invoke();
            }
            finally
            {
                selectedItemsToAddThreadSafeLock.Release();
            }
        }
        /// <summary>
        /// Blocking variant for synchronous callers; the finally block releases the slot even when
        /// the action throws.
        /// </summary>
        private void LockSelectedItems(Action action)
        {
            selectedItemsToAddThreadSafeLock.Wait();
            try
            {
                action.Invoke();
            }
            finally
            {
                selectedItemsToAddThreadSafeLock.Release();
            }
        }
    }
}
