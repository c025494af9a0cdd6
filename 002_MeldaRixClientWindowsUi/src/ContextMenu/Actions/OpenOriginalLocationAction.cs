/*
 * Context-menu action that selects an item's original location in Explorer. It first looks among
 * the item's local paths for one not rooted in favorites. Failing that, it takes the item's URL,
 * asks the remote item service for its semantic path and converts that to an internal path. The
 * path is then mapped through each mount point in turn and opened at the first one where that
 * succeeds. Not finding a path, or failing to open it, is only traced to the logger.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using System;
    using System.Threading.Tasks;

    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Api.Client.Models;
    using MeldaRix.Client.Core.Extensions;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Windows.Cbfs.Extensions;
    using MeldaRix.Client.Windows.Cbfs.Helpers;
    using MeldaRix.Client.Windows.Cbfs.Mount;
    using MeldaRix.Client.Windows.Cbfs.Permissions;
    using MeldaRix.Client.Windows.Cbfs.Services;
    using MeldaRix.Client.Windows.Models.App;
    using MeldaRix.Client.Windows.Models.Types;
    using MeldaRix.Client.Windows.Ui.Helpers;

    public class OpenOriginalLocationAction : ContextMenuActionBase
    {
        private readonly Item item;

        private readonly ILogger logger;

        private const string LogTag = "OpenOriginalLocationAction";

        private readonly IMountPointService mountPointService;

        private readonly IItemService itemService;

        private readonly IPathHelper pathHelper;

        private readonly IRemoteItemService remoteItemService;

        private readonly IProcessHelper processHelper;
        
        public OpenOriginalLocationAction(IPermissionService permissionService, IReportingService reportingService, ILogger logger, 
            IMountPointService mountPointService, IItemService itemService, IPathHelper pathHelper, IRemoteItemService remoteItemService, Item item, IProcessHelper processHelper)
            : base(permissionService, reportingService)
        {
            this.item = item;
            this.logger = logger;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.pathHelper = pathHelper;
            this.remoteItemService = remoteItemService;
            this.processHelper = processHelper;
        }
        
        /// <summary>
        /// The local lookup comes first, and the remote service is called only when no local path
        /// outside favorites exists.
        /// </summary>
        private async Task<(bool exists, InternalPath pathToOpen)> TryGetPathToOpen()
        {
            var localOriginalLocationFoundResult = await TryGetNonFavoritePath(this.item);
            var localOriginalLocationFound = localOriginalLocationFoundResult.exists;
            var originalLocationPath = localOriginalLocationFoundResult.path;

            if (localOriginalLocationFound)
            {
                return (true, originalLocationPath);
            }
            else
            {
                return await TryGetNonFavoritePathFromRemote(item);
            }
        }

        /// <summary>
        /// Always allowed, because Execute handles a missing location itself by tracing and
        /// returning.
        /// </summary>
        protected override Task<bool> CanExecute() => Task.FromResult(true);

        public override async Task Execute()
        {
            var (exists, pathToOpen) = await TryGetPathToOpen();

            if (!exists)
            {
                logger.Trace($"{LogTag} Couldn't find original location of '{item.Name}'");
                return;
            }

            // Mount points are tried in order: one that can't map the path is skipped, and the
            // first successful open ends the method. If none map or open, the trailing trace runs.
            foreach (var mountpoint in mountPointService.GetMountPoints())
            {
                if (!mountpoint.TryGetMountPointPath(pathToOpen, out var mountPointPath))
                {
                    continue;
                }

                if (TryOpenInExplorer(mountPointPath.ToString()))
                {
                    return;
                }
            }
            
            logger.Trace($"{LogTag} Couldn't open original location '{pathToOpen}' of '{item.Name}'");
        }

        /// <summary>
        /// Any exception from the process helper is swallowed and reported as false, so Execute can
        /// go on to the next mount point.
        /// </summary>
        private bool TryOpenInExplorer(string filePath)
        {
            try
            {
                this.processHelper.SelectFileInExplorer(filePath);
                return true;
            }
            catch (Exception)
            {
                logger.Trace($"{LogTag} Couldn't open location '{filePath}' in explorer");
                return false;
            }
        }

        /// <summary>
        /// Returns the first local path, in the order the item service gives them, that isn't under
        /// favorites. Example: paths [favorites copy, project copy] give (true, project copy),
        /// while only favorites copies, or no paths at all, give (false, default).
        /// </summary>
        private async Task<(bool exists, InternalPath path)> TryGetNonFavoritePath(Item favoritedItem)
        {
            var paths = itemService.GetLocalPaths(favoritedItem.Id);
            if (paths.Count == 0)
            {
                return (false, default);
            }

            foreach (var path in paths)
            {
                if (!(await pathHelper.IsPathRootedInFavorites(path)))
                {
                    return (true, path);
                }
            }

            return (false, default);
        }

        private async Task<(bool exists, InternalPath path)> TryGetNonFavoritePathFromRemote(Item favoritedItem)
        {
            System.Uri favoritedItemUrl = null;

            // Files read their url field and folders compute theirs through GetUrl; any other item
            // type ends the remote lookup as not found.
            switch (favoritedItem)
            {
                case FileSystemFile favoritedFileSystemFile:
                    favoritedItemUrl = favoritedFileSystemFile.url;
                    break;
                case FileSystemFolder favoritedFileSystemFolder:
                    favoritedItemUrl = favoritedFileSystemFolder.GetUrl();
                    break;
                default:
                    return (false, default);
            }

            // A missing URL means there is nothing to look up, so no remote call is made.
            if (favoritedItemUrl == null)
            {
                return (false, default);
            }

            var remoteItem = await remoteItemService.GetItemWithSemanticPath(favoritedItemUrl);

            // An item returned without a semantic path can't be placed locally, so the lookup
            // reports not found.
            if (remoteItem.SemanticPath == null)
            {
                return (false, default);
            }
            // Converting to InternalPath gives the same form the local lookup returns, so Execute
            // treats both sources alike.
            var path = SemanticPathHelper.GetInternalPath(remoteItem.SemanticPath);

            return (true, path);
        }
    }
}
