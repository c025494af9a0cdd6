/*
 * Maps remote files and local file-system items to paths on the mounted virtual drive. Each public
 * method asks localPathFinder for an internal path, and GetMountPointPath then turns it into a
 * mount-point path. It prefers the mount point whose internal path is the root and otherwise asks
 * the mount-point service. If the drive is not mounted yet, the caller blocks until a
 * DriveMountedMessage arrives through the messenger or 20 seconds pass. ResolveAndRefresh also
 * fetches the remote item and refreshes it into the local cache, first filling any uncached parent
 * folders from the top down.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using File = MeldaRix.Api.Client.Models.File;
using IFilesystemProvider = MeldaRix.Client.Windows.Cbfs.IFilesystemProvider;
using IRemoteItemService = MeldaRix.Client.Windows.Cbfs.Services.IRemoteItemService;
using Item = MeldaRix.Api.Client.Models.Item;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class PathResolver : IPathResolver
    {
        private readonly IRemoteItemService remoteItemService;
        private readonly ILocalItemService localItemService;
        private readonly IRefreshService folderRefreshService;
        private readonly IFilesystemProvider fileSystemProvider;
        private readonly IMountPointService mountPointService;
        private readonly ILocalPathFinder localPathFinder;
        private readonly ILogger logger;

        /// <summary>
        /// Set by OnMount. As an AutoResetEvent, a signal that arrives while nobody waits stays set
        /// until one WaitOne consumes it, so an earlier mount lets the next wait return at once.
        /// </summary>
        private readonly EventWaitHandle mountWaitHandle = new AutoResetEvent(false);
        private const int DriveMountTimeoutMilliseconds = 1000 * 20;
        private const string LogTag = "[PathResolver]";

        public PathResolver(IRemoteItemService remoteItemService, ILocalItemService localItemService, IFilesystemProvider fileSystemProvider, IMountPointService mountPointService,
            IRefreshService folderRefreshService,
            IMessenger messenger,
            ILocalPathFinder localPathFinder,
            ILogger logger)
        {
            this.remoteItemService = remoteItemService;
            this.localItemService = localItemService;
            this.fileSystemProvider = fileSystemProvider;
            this.mountPointService = mountPointService;
            this.folderRefreshService = folderRefreshService;
            this.localPathFinder = localPathFinder;
            this.logger = logger;

            messenger.Register<DriveMountedMessage>(this, OnMount);
        }

        public async Task<string> ResolveAndRefresh(Uri fileUri)
        {
            // Path and item are resolved before the refresh, and the mount-point path is computed
            // only after the refresh completes.
            InternalPath path = await localPathFinder.Resolve(fileUri);
            Item item = await remoteItemService.GetItemWithSemanticPath(fileUri);

            logger.Info($"{LogTag} Refreshing item for resolved path: {path}");
            await RefreshItem(item, path);

            return GetMountPointPath(path).ToString();
        }

        public async Task<MountPointPath> Resolve(File file)
        {
            InternalPath path = await localPathFinder.Resolve((Item)file);
            return GetMountPointPath(path);
        }

        public async Task<MountPointPath> Resolve(IFileSystemItemBase item)
        {
            InternalPath path = await localPathFinder.Resolve(item);
            return GetMountPointPath(path);
        }

        private MountPointPath GetMountPointPath(InternalPath path)
        {
            if (!fileSystemProvider.IsMounted())
            {
                logger.Info($"{LogTag} Drive is not mounted, waiting for mount");
                // WaitOne blocks the calling thread synchronously, and its result is not checked:
                // after a 20-second timeout the lookup below still runs and may end in
                // PathResolutionException.
                mountWaitHandle.WaitOne(DriveMountTimeoutMilliseconds);
            }

            // The root drive is tried first; the mount-point service is consulted only if no root
            // drive exists or that drive cannot express the path.
            if (TryGetDefaultDrive(out MountPoint mountPoint) && mountPoint.TryGetMountPointPath(path, out MountPointPath mountPointPath))
            {
                logger.Info($"{LogTag} Returning full path: {mountPointPath}");
                return mountPointPath;
            }

            if (mountPointService.TryGetMountPointPath(path, out MountPointPath localPath))
            {
                logger.Info($"{LogTag} Returning full path: {localPath}");
                return localPath;
            }

            throw new PathResolutionException($"Unable to find internal path {path} in mounted drives");
        }

        private async Task RefreshItem(Item item, InternalPath path)
        {
            // Without a cached parent, the single-child refresh below has no folder to work on, so
            // the ancestor chain is loaded first.
            if (localItemService.Get(path.GetParentPath()) == null)
            {
                logger.Info($"{LogTag} Parent is not cached locally, kicking off cache fill");
                await FillParents(path);
            }

            logger.Info($"{LogTag} Refreshing item");
            var parentItem = localItemService.Get<FileSystemFolder>(path.GetParentPath());
            // If the parent is still not a cached folder after filling, the refresh is skipped
            // without error.
            if (parentItem != null)
            {
                // Return means a refresh already running is not waited for here. RefreshPaths, by
                // contrast, waits, so that each folder is loaded before its child is looked up.
                var behavior = new RefreshBehavior
                {
                    Context = new RefreshContext(CallerIdentity.User, CallerAction.ResolvePath),
                    IfRefreshInProgress = RefreshBehavior.InProgress.Return
                };
                await folderRefreshService.RefreshSingleChild(parentItem, item, behavior);
            }
        }

        private async Task FillParents(InternalPath path)
        {
            IEnumerable<InternalPath> pathsToRefresh = GetParentsToFill(path);
            await RefreshPaths(pathsToRefresh);
        }

        /// <summary>
        /// Walks up from the parent until the path text is empty. It collects every uncached folder
        /// plus the nearest cached ancestor above each run of missing ones, because refreshing that
        /// ancestor creates the missing child. Example for /a/b/c/f with only /a cached, assuming
        /// the walk ends after /a: /a/b/c and /a/b are pushed as missing, and /a is pushed because
        /// its child was missing. The stack then yields /a, /a/b, /a/b/c, top-most first.
        /// </summary>
        private IEnumerable<InternalPath> GetParentsToFill(InternalPath path)
        {
            var paths = new Stack<InternalPath>();

            bool parentPreviouslyMissing = false;

            for (var currentPath = path.GetParentPath(); !string.IsNullOrEmpty(currentPath.ToString()); currentPath = currentPath.GetParentPath())
            {
                var item = localItemService.Get<IFileSystemItem>(currentPath) as FileSystemFolder;

                if (item == null || parentPreviouslyMissing)
                {
                    paths.Push(currentPath);
                }

                // Remembers whether this level was missing, so that its parent is added on the
                // next step.
                parentPreviouslyMissing = item == null;
            }

            return paths;
        }

        private async Task RefreshPaths(IEnumerable<InternalPath> pathsToRefresh)
        {
            var refreshBehavior = new RefreshBehavior
            {
                Context = new RefreshContext(CallerIdentity.User, CallerAction.ResolvePath),
                IfRefreshInProgress = RefreshBehavior.InProgress.Wait
            };
            foreach (var path in pathsToRefresh)
            {
                // Paths come top-most first, so each folder should exist once the folder above it
                // was refreshed; if one does not, the chain is broken and resolution fails.
                var folder = localItemService.Get<FileSystemFolder>(path);
                if (folder == null)
                {
                    throw new PathResolutionException($"Unable to refresh path, could not find path after refreshing parent: {path}");
                }

                await folderRefreshService.Refresh(folder, refreshBehavior).ConfigureAwait(true);
            }
        }

        private bool TryGetDefaultDrive(out MountPoint defaultDrive)
        {
            defaultDrive = mountPointService.GetMountPoints().FirstOrDefault(mp => mp.InternalPath == InternalPath.Root);
            if (defaultDrive == null)
            {
                return false;
            }
            return true;
        }

        private void OnMount(DriveMountedMessage message)
        {
            mountWaitHandle.Set();
        }
    }
}
