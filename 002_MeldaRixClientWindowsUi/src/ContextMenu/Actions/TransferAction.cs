/*
 * Decides whether a context-menu transfer can run as a server-side copy and falls back to the
 * subclass's own Transfer otherwise. TransferItems asks the subclass for source paths and a
 * destination folder, then MaybeCopy resolves each path to an internal path, either directly or
 * through a mount point. If the destination is a folder and the first source is an item that
 * ShouldCopy accepts, every source is fetched and copied through the action service. Start and end
 * states of that copy are broadcast on the messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using GalaSoft.MvvmLight.Messaging;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Messages;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class TransferAction : ContextMenuActionBase
    {
        protected readonly ILogger logger;
        protected readonly IMessenger messenger;

        /// <summary>
        /// Platform directory separator, which is a backslash on Windows; IsValidInternalPath uses
        /// it to tell internal paths from other paths.
        /// </summary>
        private static readonly char PathSeparator = System.IO.Path.DirectorySeparatorChar;

        private readonly IInternalActionService internalActionService;
        private readonly IActionService actionService;
        private readonly IMountPointService mountPointService;
        protected readonly IItemService itemService;

        /// <summary>
        /// Subclasses supply the source paths, the destination and the fallback transfer;
        /// TransferItems calls them in that order.
        /// </summary>
        protected abstract Task<IEnumerable<string>> GetItemsToTransfer();
        protected abstract Task<string> GetDestinationFolder();
        protected abstract Task Transfer();

        protected readonly List<IFileSystemItemBase> itemsWithPathLengthViolations = new List<IFileSystemItemBase>();

        protected TransferAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IMessenger messenger,
            IInternalActionService internalActionService,
            IActionService actionService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger)
            : base(permissionService, reportingService)
        {
            this.logger = logger;
            this.messenger = messenger;
            this.actionService = actionService;
            this.internalActionService = internalActionService;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
        }

        /// <summary>
        /// Entry point for subclasses. Nothing happens when there are no source paths or the
        /// destination is null or whitespace.
        /// </summary>
        protected async Task TransferItems()
        {
            var transferItemPaths = await GetItemsToTransfer();

            var destinationFolder = await GetDestinationFolder();
            if (!transferItemPaths.Any() || string.IsNullOrWhiteSpace(destinationFolder))
            {
                return;
            }

            // Transfer runs only when MaybeCopy did not already perform a server copy, so each
            // request is handled once.
            var copied = await MaybeCopy(transferItemPaths, destinationFolder);
            if (!copied)
            {
                await Transfer();
            }
        }

        /// <summary>
        /// Returns true only after a copy has been started. Every failure to resolve a path, or a
        /// ShouldCopy refusal, returns false so that the caller falls back to Transfer.
        /// </summary>
        private async Task<bool> MaybeCopy(IEnumerable<string> transferItemPaths, string destinationPath)
        {
            var sourceInternalPaths = GetSourceInternalPaths(transferItemPaths);

            InternalPath destinationInternalPath;
            // The bool result is ignored here; a failed lookup leaves the default InternalPath,
            // which the check below treats as unresolved.
            TryGetInternalPath(destinationPath, out destinationInternalPath);

            if (sourceInternalPaths == null)
            {
                return false;
            }

            if (destinationInternalPath == default(InternalPath))
            {
                return false;
            }

            // Only the first source item is inspected to decide between copy and fallback, so the
            // whole selection follows that item's provider.
            var oneSourceItem = await this.itemService.GetAsync(sourceInternalPaths.First());
            var destinationItem = await this.itemService.GetAsync(destinationInternalPath);
            if (destinationItem is Folder && oneSourceItem is Item)
            {
                if (this.ShouldCopy((Folder)destinationItem, (Item)oneSourceItem))
                {
                    // Sources are fetched in parallel and cast to Item, which assumes each
                    // resolves to an Item like the first one.
                    var sourceItems = (await Task.WhenAll(sourceInternalPaths.Select(itemService.GetAsync)))
                        .ToList();
                    await this.Copy((Folder)destinationItem, sourceItems.ToList().Select(x => (Item)x).ToList());
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All or nothing: if any path fails to resolve, the result is null rather than a partial
        /// list, so a mixed selection never takes the copy route.
        /// </summary>
        private List<InternalPath> GetSourceInternalPaths(IEnumerable<string> transferItemPaths)
        {
            InternalPath internalPath;
            var sourceInternalPaths = new List<InternalPath>();
            foreach (var transferItemPath in transferItemPaths)
            {
                if (!TryGetInternalPath(transferItemPath, out internalPath))
                {
                    sourceInternalPaths = null;
                    break;
                }

                sourceInternalPaths.Add(internalPath);
            }

            return sourceInternalPaths;
        }

        /// <summary>
        /// Sends the same state message twice, first as Started and then, after being updated, as
        /// Completed or Failed, so listeners can pair the two.
        /// </summary>
        private async Task Copy(Folder destinationFolder, List<Item> itemsToCopy)
        {
            logger.Info($"copying {itemsToCopy.Count} items to {destinationFolder.Name}");

            var stateMessage = new MeldaRixCopyStateMessage
            {
                DestinationFolder = destinationFolder,
                ItemsToCopy = itemsToCopy,
                State = MeldaRixCopyState.Started
            };
            this.messenger.Send(stateMessage);
            var result = await this.actionService.ItemActions.CopyItemsAsync(itemsToCopy, destinationFolder, true);

            // Three outcomes: a completed copy that returned items refreshes the destination
            // folder and reports those returned items; an accepted async operation is reported as
            // Completed with the original items; anything else is logged and reported as Failed.
            if (result.Success && result.Result?.Count() > 0)
            {
                var refreshContext =
                    new Cbfs.Refresh.RefreshContext(
                        Cbfs.Refresh.CallerIdentity.User,
                        Cbfs.Refresh.CallerAction.Copy);
                await this.internalActionService.RefreshFolderById(refreshContext, destinationFolder.Id);

                stateMessage.State = MeldaRixCopyState.Completed;
                // Replaces the requested items with the items the server returned from the copy.
                stateMessage.ItemsToCopy = result.Result;

                this.logger.Info($"Copied {itemsToCopy.Count} items to {destinationFolder.Name}");
            }
            else if (result.Success && result.IsAsyncOperation)
            {
                stateMessage.State = MeldaRixCopyState.Completed;
                stateMessage.ItemsToCopy = itemsToCopy;

                this.logger.Info($"Initiated async operation for copy of {itemsToCopy.Count} items to {destinationFolder.Name}");
            }
            else
            {
                this.logger.Error($"Error in copying {itemsToCopy.Count} items to {destinationFolder.Name}. Error: {(result.Exception != null ? result.Exception.Message : "No exception found")}");
                stateMessage.State = MeldaRixCopyState.Failed;
            }

            this.messenger.Send(stateMessage);
        }

        /// <summary>
        /// By default, copying is done on the server only when the destination folder and the item
        /// both belong to the MeldaRix provider.
        /// </summary>
        protected virtual bool ShouldCopy(Folder destinationFolder, Item itemToCopy)
        {
            return destinationFolder.IsMeldaRixProvider() && itemToCopy.IsMeldaRixProvider();
        }

        /// <summary>
        /// Public wrapper over TryGetInternalPath for subclasses; on false, internalPath holds its
        /// default value.
        /// </summary>
        protected bool PathIsInMeldaRixDrives(string fullPath, out InternalPath internalPath)
        {
            if (TryGetInternalPath(fullPath, out internalPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolution order: a path that is already internal is wrapped directly; otherwise it must
        /// be a valid mount-point path, which the mount-point service maps to an internal path.
        /// </summary>
        private bool TryGetInternalPath(string fullPath, out InternalPath internalPath)
        {
            if (IsValidInternalPath(fullPath))
            {
                internalPath = new InternalPath(fullPath);

                return true;
            }

            if (!MountPointPath.IsValidMountPointPath(fullPath))
            {
                internalPath = default(InternalPath);
                return false;
            }

            var mountPointPath = new MountPointPath(fullPath);

            return this.mountPointService.TryGetInternalPath(mountPointPath, out internalPath);
        }

        // If the path starts with a path separator and doesn't start with 2 path separators, it's an internal path
        private static bool IsValidInternalPath(string path)
        {
            // With a backslash separator, "\" and "\Docs" count as internal, while "\\host\share"
            // (two separators) and "C:\Docs" do not.
            return path.Length switch
            {
                1 => path[0] == PathSeparator,
                _ => path[0] == PathSeparator && path[1] != PathSeparator
            };
        }
    }
}
