/*
 * Handles shell context-menu commands on paths under mounted drives. Most public methods map
 * mount-point paths to internal paths, look up the stored items and check that each exists
 * remotely and has the needed type. They then run a command on the item's view model or an action
 * built by the context-menu action factory, and otherwise send an error-window message.
 * GetItemsFromPaths is the shared lookup. When all found remote items share one parent id, it
 * replaces their Parent with a folder resolved by GetParent, and the parent checks in Share,
 * Download, CheckOut and CheckIn read that folder. Most factory actions are started with Forget
 * and not awaited.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Analytics.Events;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Holds only injected services. Items are looked up again on every call, and nothing about an
    /// item is kept between calls.
    /// </summary>
    public class ContextMenuActionService : IContextMenuActionService
    {
        /// <summary>
        /// Prefixed to every trace message here and to the exception message in
        /// GetFileSystemItemsFromPaths.
        /// </summary>
        private static readonly string LogTag = "[ContextMenuActionService]";
        private readonly IAppService appService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IMountPointService mountPointService;
        private readonly IInternalActionService internalActionService;
        private readonly ILocalItemService localItemService;
        private readonly IActionService actionService;
        private readonly IContextMenuPermissionService contextMenuPermissionService;
        private readonly IModelConverter modelConverter;
        private readonly ISfWindowsItemViewModelFactory sfWindowsItemViewModelFactory;
        private readonly IPathResolver pathResolver;
        private readonly IContextMenuActionFactory contextMenuActionFactory;
        private readonly IMessenger messenger;
        private readonly IConnectorAuthInitiator connectorAuthInitiator;
        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;
        private readonly IAnalyticsService analyticsService;

        public ContextMenuActionService(
            IAppService appService,
            IItemService itemService,
            IInternalActionService internalActionService,
            IMountPointService mountPointService,
            ILocalItemService localItemService,
            IActionService actionService,
            IContextMenuPermissionService contextMenuPermissionService,
            ILogger logger,
            IModelConverter modelConverter,
            ISfWindowsItemViewModelFactory sfWindowsItemViewModelFactory,
            IContextMenuActionFactory contextMenuActionFactory,
            IPathResolver pathResolver,
            IMessenger messenger,
            IConnectorAuthInitiator connectorAuthInitiator,
            IAccountStorageEnforcementService accountStorageEnforcementService,
            IAnalyticsService analyticsService)
        {
            this.appService = appService;
            this.itemService = itemService;
            this.logger = logger;
            this.mountPointService = mountPointService;
            this.internalActionService = internalActionService;
            this.localItemService = localItemService;
            this.actionService = actionService;
            this.contextMenuPermissionService = contextMenuPermissionService;
            this.modelConverter = modelConverter;
            this.sfWindowsItemViewModelFactory = sfWindowsItemViewModelFactory;
            this.contextMenuActionFactory = contextMenuActionFactory;
            this.pathResolver = pathResolver;
            this.messenger = messenger;
            this.connectorAuthInitiator = connectorAuthInitiator;
            this.accountStorageEnforcementService = accountStorageEnforcementService;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// Found items are not filtered by ExistsInRemote here, so local-only items still reach the
        /// permission service. A path with no stored item makes the whole selection Unspecified
        /// instead of giving permissions for part of it.
        /// </summary>
        public async Task<ContextMenuAction> GetAllowedActions(IEnumerable<MountPointPath> filePaths)
        {
            logger.Trace(LogTag + $" GetAllowedActions: Called.");
            List<IFileSystemItemBase> fileSystemItems = await GetItemsFromPaths(filePaths);
            // Example: three paths with only two found items gives 2 != 3, so Unspecified is
            // returned. The same path listed twice is looked up twice, so the counts still match.
            if (fileSystemItems.Count == filePaths.Count())
            {
                return await contextMenuPermissionService.GetAllowedActions(fileSystemItems);
            }
            logger.Trace(LogTag + $" GetAllowedActions: Some file paths could not be found in the database.");
            return ContextMenuAction.Unspecified;
        }

        /// <summary>
        /// An empty selection returns before any refresh context is created.
        /// </summary>
        public async Task RefreshContent(IEnumerable<MountPointPath> localPaths)
        {
            if (localPaths.IsEmpty())
            {
                return;
            }
            foreach (MountPointPath localPath in localPaths)
            {
                // Each path gets its own user-initiated folder-refresh context, and the refreshes
                // run one after another because each is awaited.
                RefreshContext refreshContext = new RefreshContext(CallerIdentity.User, CallerAction.FolderRefresh);
                await internalActionService.RefreshFolderByPath(refreshContext, localPath);
            }
        }

        public async Task OpenInMeldaRix(MountPointPath localPath)
        {
            // Calls the item service directly and not GetItemsFromPaths, so the item's Parent is
            // left as stored. ToInternalPath throws ArgumentException out of this method when no
            // mount point matches.
            IFileSystemItemBase fsItem = await itemService.GetAsync(ToInternalPath(localPath));
            // This picks the IFileSystemItemBase overload. A null item or one of another type
            // gives false, which leads to the error message.
            if(ExistsInRemote<IFileSystemItem>(fsItem))
            {
                GetViewModel(fsItem).GenerateOpenInWebLinkCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        public async Task SendForSignature(MountPointPath fileLocalPath)
        {
            IFileSystemItemBase fsItem = await itemService.GetAsync(ToInternalPath(fileLocalPath));
            if (ExistsInRemote<IFileSystemItem>(fsItem))
            {
                GetViewModel(fsItem).GenerateSendForSignatureLinkCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Counts are taken before the lookup so they can be compared with the number of items that
        /// exist remotely.
        /// </summary>
        public async Task Share(IEnumerable<MountPointPath> localPaths, bool fromDashboard)
        {
            int localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }
            // OfType<Item> drops remote items that are not Item. Such items cause the count
            // mismatch below just as missing paths do. Example: two paths where one is local-only
            // gives 1 != 2, so the error window is shown.
            List<Item> remoteItems = (await GetRemoteItemsFromPaths(localPaths)).OfType<Item>().ToList();
            if (remoteItems.Count != localPathsCount)
            {
                logger.Trace(LogTag + $" Share: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
                return;
            }

            // If the items do not share one parent, this returns after a trace message and shows
            // no error window.
            ShareForFilesFolders(remoteItems, fromDashboard);
        }

        public async Task InitiateWorkflow(MountPointPath localPath)
        {
            Item item = await GetItemFromPath(localPath);
            // Only remote files qualify. A folder or a missing item shows the error window.
            if (ExistsInRemote<FileSystemFile>(item))
            {
                // The action is started and not awaited, so this method returns before the
                // workflow finishes.
                contextMenuActionFactory.GetInitiateWorkflow((File)item).Execute().Forget(appService.ReportingService);
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        public async Task Request(MountPointPath folderPath)
        {
            // The enforcement state is fetched from the API before the flag is read. Upload reads
            // the flag without fetching it first.
            await accountStorageEnforcementService.GetAccountStorageEnforcementFromAPI();
            if (accountStorageEnforcementService.IsAccountStorageEnforcement == true)
            {
                accountStorageEnforcementService.ShowWarningMessageDialog();
                return;
            }
            Item item = (await itemService.GetAsync(ToInternalPath(folderPath))).Cast<Item>();
            // Only remote folders qualify for a request. The as-cast below relies on this check.
            if (ExistsInRemote<FileSystemFolder>(item))
            {
                contextMenuActionFactory.GetUnifiedRequestAction(item as Folder).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        public async Task AddPeopleToFolder(MountPointPath folderPath)
        {
            IFileSystemItemBase item = await itemService.GetAsync(ToInternalPath(folderPath));
            if (ExistsInRemote<FileSystemFolder>(item))
            {
                // Folder-only command. Files fail the FileSystemFolder check and get the error
                // window.
                GetViewModel(item).AddPeopleToFolderCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        public async Task ManageFolderPermissions(MountPointPath folderPath)
        {
            IFileSystemItemBase item = await itemService.GetAsync(ToInternalPath(folderPath));
            if (ExistsInRemote<FileSystemFolder>(item))
            {
                GetViewModel(item).ManageFolderPermissionsCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        public async Task ViewDetails(MountPointPath localPath)
        {
            // Goes through GetItemsFromPaths, so the parent fix-up can apply. Any remote item type
            // qualifies, including Oakwood items, because only ExistsInRemote is checked.
            IFileSystemItemBase fsItem = (await GetItemsFromPaths(new List<MountPointPath> { localPath })).FirstOrDefault();
            if (fsItem is not null && fsItem.ExistsInRemote)
            {
                GetViewModel(fsItem).ViewDetailsCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <inheritdoc />
        public async Task CheckOut(MountPointPath localPath)
        {
            Item item = await GetItemFromPath(localPath);
            // Needs a remote file whose Parent has a url. That Parent may be the folder GetParent
            // built from the entity URI when the file was found under the favorites folder.
            if (ExistsInRemote(item, out FileSystemFile fsFile) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetCheckOutWithPrompt(fsFile).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <inheritdoc />
        public async Task CheckIn(MountPointPath localPath)
        {
            Item item = await GetItemFromPath(localPath);
            // Same guard as CheckOut. A file whose parent has no url cannot be checked in from the
            // menu.
            if (ExistsInRemote(item, out FileSystemFile fsFile) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetCheckIn(fsFile).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <inheritdoc />
        public async Task AddFavorite(MountPointPath localPath)
        {
            // Toggles only when no favorite is set, so adding an item that is already a favorite
            // does nothing and sends no message.
            await ToggleFavorite(localPath, (i) => i?.Favorite == null);
        }

        /// <inheritdoc />
        public async Task RemoveFavorite(MountPointPath localPath)
        {
            // Toggles only when a favorite is set, so removing an item that is not a favorite is a
            // silent no-op.
            await ToggleFavorite(localPath, (i) => i?.Favorite != null);
        }

        /// <inheritdoc />
        public void ConnectorSignIn(MountPointPath folderPath)
        {
            // ToInternalPath runs synchronously and can throw here. The sign-in itself is not
            // awaited.
            connectorAuthInitiator.InitiateConnectorAuth(ToInternalPath(folderPath)).Forget();
        }

        public async Task Download(IEnumerable<MountPointPath> localPaths)
        {
            // The count is kept so it can be compared with the remote items found. Paths that are
            // missing or local-only abort the download with an error window.
            int localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }
            List<IFileSystemItemBase> fileSystemItems = await GetRemoteItemsFromPaths(localPaths);
            if (fileSystemItems.Count != localPathsCount)
            {
                logger.Trace(LogTag + $" Download: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
                return;
            }

            // The Oakwood branch is used only when every item is Oakwood. A mix of Oakwood and
            // other items takes the else branch.
            if (fileSystemItems.All(i => i.IsOakwoodItem()))
            {
                List<FileSystemOakwoodItem> oakwoodItems = fileSystemItems.OfType<FileSystemOakwoodItem>().ToList();

                if (!oakwoodItems.IsNullOrEmpty())
                {
                    // The container type for analytics comes from the first item's Rid only.
                    analyticsService.SendTrackEvent(analyticsService.Events.OakwoodEvents.OakwoodEvent(OakwoodRidHelper.GetContainerType(oakwoodItems.FirstOrDefault().Rid), OakwoodActionType.ContextMenuDownload));
                }

                FileSystemOakwoodFolder parent = GetParentForOakwoodItems(oakwoodItems);
                // A null parent means a top-level container folder was selected, or the first
                // item's parent is not an Oakwood folder. The download is skipped with no message.
                if (parent is null)
                {
                    return;
                }

                contextMenuActionFactory.GetDownload(parent, oakwoodItems.Cast<IFileSystemItemBase>().ToImmutableArray()).Execute().Forget(appService.ReportingService);
            }
            else
            {
                List<Item> remoteItems = fileSystemItems.OfType<Item>().ToList();
                // Any item with Id "top" stops the download silently.
                if (remoteItems.Any(i => i.Id == "top"))
                {
                    return;
                }
                // Items must share one parent path. Example: parents "/a" and "/a" give the first
                // item's Parent, while "/a" and "/b" give null and the method returns.
                string parentPath = remoteItems[0].Parent?.Path;
                Folder parent = remoteItems.All(i => i.Parent?.Path == parentPath) ? (Folder)remoteItems[0].Parent : null;
                if(parent is null)
                {
                    return;
                }

                // The whole fileSystemItems list is passed, not only remoteItems.
                contextMenuActionFactory.GetDownload(parent as FileSystemFolder, fileSystemItems.Cast<IFileSystemItemBase>().ToImmutableArray()).Execute().Forget(appService.ReportingService);
            }
        }

        /// <summary>
        /// Only the first item's parent is looked up. The parents of the other items are not
        /// compared with it.
        /// </summary>
        private FileSystemOakwoodFolder GetParentForOakwoodItems(List<FileSystemOakwoodItem> items)
        {
            if (items.OfType<FileSystemOakwoodFolder>().ToList().Any(item => item.IsTopLevelContainerFolder()))
            {
                return null;
            }
            return GetParent(items[0]) as FileSystemOakwoodFolder;
        }

        /// <summary>
        /// Reads the parent from the local item store by trimming the item's local path. It throws
        /// VirtualFileNotFoundException when nothing is stored there, and returns null through the
        /// as-cast when the stored item is not a folder.
        /// </summary>
        private IFileSystemFolderBase GetParent(FileSystemOakwoodItem fsItem)
        {
            InternalPath path = fsItem.LocalPath;
            InternalPath parentPath = path.GetParentPath();
            return (localItemService.Get(parentPath)
                   ?? throw new VirtualFileNotFoundException("Parent folder not found", parentPath.ToString()))
                   as IFileSystemFolderBase;
        }

        public async Task Upload(MountPointPath folderPath)
        {
            // Reads the cached enforcement flag and does not fetch it from the API as Request
            // does.
            if (accountStorageEnforcementService.IsAccountStorageEnforcement == true)
            {
                accountStorageEnforcementService.ShowWarningMessageDialog();
                return;
            }
            // The direct cast throws InvalidCastException when the path resolves to something
            // other than a folder.
            IFileSystemFolderBase fsItem = (IFileSystemFolderBase)await itemService.GetAsync(ToInternalPath(folderPath));

            if (fsItem.IsOakwoodItem(out IFileSystemOakwoodItem oakItem))
            {
                analyticsService.SendTrackEvent(analyticsService.Events.OakwoodEvents.OakwoodEvent(OakwoodRidHelper.GetContainerType(oakItem.Rid), OakwoodActionType.ContextMenuUpload));
            }

            contextMenuActionFactory.GetUpload(fsItem).Execute().Forget(appService.ReportingService);
        }

        public async Task DiscardCheckOut(MountPointPath localPath)
        {
            Item item = await GetItemFromPath(localPath);
            // Same guard as CheckOut and CheckIn: a remote file with a parent url.
            if (ExistsInRemote(item, out FileSystemFile fsFile) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetDiscardCheckOut(fsFile).Execute().Forget(appService.ReportingService);
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <inheritdoc />
        public async Task Sync(IEnumerable<MountPointPath> localPaths)
        {
            // Paths with no remote item are dropped without error. An empty result still builds
            // and runs the sync action with an empty array.
            List<IFileSystemItem> items = await GetFileSystemItemsFromPaths(localPaths);
            contextMenuActionFactory.GetSyncAction(items.ToImmutableArray()).Execute().Forget();
        }

        /// <inheritdoc />
        public async Task Unsync(IEnumerable<MountPointPath> localPaths)
        {
            List<IFileSystemItem> items = await GetFileSystemItemsFromPaths(localPaths);
            contextMenuActionFactory.GetUnsyncAction(items.ToImmutableArray()).Execute().Forget();
        }

        public async Task Resolve(IEnumerable<MountPointPath> localPaths)
        {
            // Exactly one path is accepted. Example: two paths throw ArgumentException with count
            // 2.
            if (localPaths.Count() != 1)
            {
                throw new ArgumentException($"localPaths has invalid number of items: {localPaths.Count()}");
            }
            MountPointPath path = localPaths.First();
            // The as-cast yields null when the path has no Item or the Item is not an
            // IFileSystemItem, and that value goes to the factory unchanged.
            IFileSystemItem fsItem = await GetItemFromPath(path) as IFileSystemItem;
            contextMenuActionFactory.GetResolveAction(fsItem).Execute().Forget();
        }

        public string ResolvePath(Uri uri)
        {
            // Blocks the calling thread until the path is resolved. GetAwaiter().GetResult()
            // rethrows the original exception and does not wrap it in AggregateException.
            return pathResolver.ResolveAndRefresh(uri).GetAwaiter().GetResult();
        }

        public async Task OpenOriginalLocation(MountPointPath localPath)
        {
            // Unlike the other single-item actions, this one checks neither existence nor type
            // before building the action.
            Item item = await GetItemFromPath(localPath);
            contextMenuActionFactory.GetOpenOriginalLocationAction(item).Execute().Forget(appService.ReportingService);
        }

        private static bool ExistsInRemote<T>(Item item)
            where T : class, IFileSystemItem
        {
            return ExistsInRemote<T>(item, out _);
        }

        /// <summary>
        /// The type test and the remote test are combined: a null item or a wrong type yields false
        /// with a null out value. Arguments typed Item bind to these two overloads.
        /// </summary>
        private static bool ExistsInRemote<T>(Item item, out T fsItem)
            where T : class, IFileSystemItem
        {
            fsItem = item as T;
            return fsItem != null && fsItem.ExistsInRemote;
        }

        private static bool ExistsInRemote<T>(IFileSystemItemBase item)
            where T : class, IFileSystemItemBase
        {
            return ExistsInRemote<T>(item, out _);
        }

        /// <summary>
        /// Same rule for arguments typed as the base interface. GetRemoteItemsFromPaths passes the
        /// one-argument form as a method group.
        /// </summary>
        private static bool ExistsInRemote<T>(IFileSystemItemBase item, out T fsItem)
            where T : class, IFileSystemItemBase
        {
            fsItem = item as T;
            return fsItem != null && fsItem.ExistsInRemote;
        }

        /// <summary>
        /// Builds the list that Sync and Unsync act on. Missing or local-only paths are skipped,
        /// but a remote item that is not IFileSystemItem throws ArgumentException and stops the
        /// whole command.
        /// </summary>
        private async Task<List<IFileSystemItem>> GetFileSystemItemsFromPaths(IEnumerable<MountPointPath> localPaths)
        {
            List<IFileSystemItem> items = new List<IFileSystemItem>();
            foreach (IFileSystemItemBase fsItem in await GetRemoteItemsFromPaths(localPaths))
            {
                if (fsItem is IFileSystemItem)
                {
                    items.Add((IFileSystemItem)fsItem);
                }
                else
                {
                    throw new ArgumentException(LogTag + $" Sync - Item must be IFileSystemItem");
                }
            }
            return items;
        }

        /// <summary>
        /// The predicate is called only after the item is known to exist remotely. It decides
        /// whether this toggle call matches the menu entry chosen.
        /// </summary>
        private async Task ToggleFavorite(MountPointPath localPath, Func<Item, bool> shouldToggle)
        {
            Item item = await GetItemFromPath(localPath);
            if (ExistsInRemote<IFileSystemItem>(item))
            {
                if (shouldToggle.Invoke(item))
                {
                    ToggleFavorite(item);
                }
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        private void ToggleFavorite(Item item)
        {
            // Runs the toggle on a thread pool thread and blocks until it finishes. The toggle's
            // continuations do not need the caller's synchronization context while this thread
            // waits. A failure inside it surfaces as AggregateException.
            ActionResult<Item> result = Task.Run(() => actionService.FolderActions.ToggleFavoriteAsync(item)).Result;

            if (!result.Success)
            {
                messenger.Send(new ToggleFavoriteFailedMessage(item));
                return;
            }

            // The item's Favorite is set from the url returned in the result. When no url is
            // returned, as after a removal, Favorite is set to null.
            UpdateFavoriteUrl(item, result?.Result?.Favorite?.url);
            messenger.Send(new ToggleFavoriteMessage(item));
            RefreshContext refreshContext = new RefreshContext(CallerIdentity.User, CallerAction.Favorite);
            // Refreshes the folder with id "favorites" so the change appears there. The refresh is
            // started and not awaited.
            Task.Run(() => internalActionService.RefreshFolderById(refreshContext, "favorites")).Forget(appService.ReportingService);
        }

        private void UpdateFavoriteUrl(Item item, Uri favoriteUrl)
        {
            item.Favorite = favoriteUrl == null ? null : new Favorite { url = favoriteUrl };
            // The update is keyed by the item's local id, which is read through the
            // IFileSystemItem view of the item.
            FavoriteInfoUpdate update = new FavoriteInfoUpdate(item.Cast<IFileSystemItem>().LocalId.Value, item);
            localItemService.Update(update);
        }

        private async Task<Item> GetItemFromPath(MountPointPath localPath)
        {
            // A single path gives at most one item, so SingleOrDefault cannot throw here. It
            // returns null when the path has no item or the item is not an Item.
            return (await GetItemsFromPaths(new List<MountPointPath> { localPath })).OfType<Item>().SingleOrDefault();
        }

        /// <summary>
        /// returns a list of items from local paths or an empty list if no such items exist
        /// </summary>
        private async Task<List<IFileSystemItemBase>> GetRemoteItemsFromPaths(IEnumerable<MountPointPath> filePaths)
        {
            // Uses the same lookup, so the parent fix-up applies before local-only items are
            // filtered out.
            return (await GetItemsFromPaths(filePaths)).Where(ExistsInRemote<IFileSystemItemBase>).ToList();
        }

        /// <summary>
        /// returns a list of items from local paths or an empty list if no such items exist
        /// </summary>
        private async Task<List<IFileSystemItemBase>> GetItemsFromPaths(IEnumerable<MountPointPath> filePaths)
        {
            // Paths are looked up one by one in order. Paths with no item are skipped, so the
            // result can be shorter than the input.
            List<IFileSystemItemBase> items = new List<IFileSystemItemBase>();
            foreach (MountPointPath filePath in filePaths)
            {
                IFileSystemItemBase item = await itemService.GetAsync(ToInternalPath(filePath));
                if (item != null)
                {
                    items.Add(item);
                }
            }

            // Empty and all-Oakwood lists are returned without the parent fix-up.
            if (items.Count == 0 || items.All(x => x.IsOakwoodItem()))
            {
                return items;
            }

            List<Item> remoteItems = items.OfType<Item>().ToList();
            // When every Item has the same parent id, they all get one Folder object from
            // GetParent of the first item. If that returns null, every Parent becomes null and
            // fails the later parent-url and parent-path checks.
            if (remoteItems.Count > 0 && AllParentsMatch(remoteItems))
            {
                Folder parent = GetParent(remoteItems[0]);
                foreach (Item remoteItem in remoteItems)
                {
                    remoteItem.Parent = parent;
                }
            }
            return items;
        }

        private bool AllParentsMatch(List<Item> items)
        {
            // Compared without regard to case. Example: ids "Abc" and "abc" match, all-null
            // parents match, and null with "x" does not.
            string parentId = items[0].Parent?.Id;
            return items.All(i => string.Equals(i.Parent?.Id, parentId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only items with a non-default LocalId are handled. The stored parent is loaded by
        /// ParentPath, and the call blocks on .Result.
        /// </summary>
        private Folder GetParent(Item item)
        {
            ItemInfo info = null;
            if (item is IFileSystemItem fsItem && fsItem.LocalId != default(LocalId))
            {
                Folder parent = itemService.GetAsync<FileSystemFolder>(fsItem.ParentPath).Result;

                // When the stored parent is the favorites folder, a Folder is built from the
                // item's own Parent id with its entity URI as url. The permission info for it
                // comes from the local folder store.
                if (parent.IsFavorites() && item.Parent is not null)
                {
                    Uri entityUri = appService.MeldaRixClient.Items.GetEntityUriFromId(item.Parent.Id);
                    // The bare catch also covers a lookup that returns null, because reading .Info
                    // on null throws NullReferenceException inside the try.
                    try
                    {
                        info = itemService.GetLocalFolderWithoutNameOrPath((MeldaRixId)item.Parent.Id).Info;
                    }
                    catch
                    {
                        //in case we could not get the permissions assume full permissions
                        ItemAction itemAction = ItemAction.CanAddFolder | ItemAction.CanAddNote | ItemAction.CanView | ItemAction.CanDownload | ItemAction.CanUpload | ItemAction.CanSend | ItemAction.CanDeleteCurrentItem | ItemAction.CanDeleteChildItems | ItemAction.CanManagePermissions;
                        info = modelConverter.ToItemInfo(itemAction);
                    }


                    return new Folder()
                    {
                        Id = item.Parent.Id,
                        Info = info,
                        url = entityUri
                    };
                }

                return parent;
            }

            return null;
        }

        private Folder GetParentFolderForItems(List<Item> items)
        {
            // Any item with Id "top" yields no parent, and sharing is then skipped.
            if (items.Any(i => i.Id == "top"))
            {
                return null;
            }
            string parentPath = items[0].Parent?.Path;
            // Returns the first item's Parent, which GetItemsFromPaths may already have replaced,
            // only when every item has the same parent path.
            return items.All(i => i.Parent?.Path == parentPath) ? (Folder)items[0].Parent : null;

        }

        private SfWindowsItemViewModel GetViewModel(IFileSystemItemBase item)
        {
            // A view model is fetched from the factory on every call, and its command runs right
            // away.
            return sfWindowsItemViewModelFactory.GetInstance(item);
        }

        private void ShareForFilesFolders(List<Item> items, bool fromDashboard)
        {
            Folder parent = GetParentFolderForItems(items);
            if (parent is null)
            {
                // Sharing ends here without an error window, unlike the count mismatch in Share.
                logger.Trace(LogTag + $" ShareForFilesFolders: Could not get parent folder for items.");
                return;
            }
            contextMenuActionFactory.GetUnifiedShareAction(parent, items.ToImmutableArray(), fromDashboard).Execute().Forget();
        }

        private InternalPath ToInternalPath(MountPointPath mountPointPath)
        {
            // Mount points are tried in the order GetMountPoints returns, and the first one that
            // maps the path wins.
            foreach (MountPoint mountPoint in mountPointService.GetMountPoints())
            {
                if (mountPoint.TryGetInternalPath(mountPointPath, out InternalPath internalPath))
                {
                    return internalPath;
                }
            }

            // Callers here do not catch this exception, so it propagates out of the public command
            // method.
            throw new ArgumentException($"No matching mount point found for context menu path {mountPointPath}");
        }
    }
}
