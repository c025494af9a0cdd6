// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local): the drive's local item records and the path finder.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Local
{
    /// <summary>
    /// Keeps the drive's items by path: loaded from the server's top folder and the drive folder,
    /// looked up in the API store and on disk when not yet kept; sync rules come from the sync roots.
    /// </summary>
    public class LocalItemService : ILocalItemService
    {
        private readonly IMeldaRixClient client;
        private readonly IMountPointService mountPointService;
        private readonly ISyncService syncService;
        private readonly ConcurrentDictionary<InternalPath, IFileSystemItem> items = new ConcurrentDictionary<InternalPath, IFileSystemItem>();

        public LocalItemService(IMeldaRixClient client, IMountPointService mountPointService, ISyncService syncService)
        {
            this.client = client;
            this.mountPointService = mountPointService;
            this.syncService = syncService;
        }

        public Task ClearCache()
        {
            items.Clear();
            return Task.CompletedTask;
        }

        public void Update(ScopedUpdates.ScopedUpdate update)
        {
            if (update.Item is IFileSystemItem item)
            {
                items[item.LocalPath] = item;
            }
            else if (update.LocalId is LocalId localId && DriveLocalIds.TryGetPath(localId, out InternalPath path))
            {
                items.TryRemove(path, out _);
            }
        }

        public Task LoadCacheFromDisk(FileSystemFolder remoteTop)
        {
            return Task.Run(() =>
            {
                items.Clear();
                Add(remoteTop, InternalPath.Root);
                foreach (MountPoint mountPoint in mountPointService.GetMountPoints())
                {
                    if (!Directory.Exists(mountPoint.LocalDirectory))
                    {
                        continue;
                    }

                    foreach (string entry in Directory.EnumerateFileSystemEntries(mountPoint.LocalDirectory, "*", SearchOption.AllDirectories))
                    {
                        if (mountPoint.TryGetInternalPath(new MountPointPath(entry), out InternalPath path) && !items.ContainsKey(path)
                            && DriveStore.ToLocalOnlyItem(entry, path) is IFileSystemItem local)
                        {
                            items[path] = local;
                        }
                    }
                }
            });
        }

        public IFileSystemItem? Get(InternalPath path)
        {
            if (items.TryGetValue(path, out IFileSystemItem item))
            {
                return item;
            }

            Item? remote = DriveStore.FindByPathAsync(client, path).GetAwaiter().GetResult();
            IFileSystemItem? found = remote != null
                ? DriveStore.ToDriveItem(remote, path.GetParentPath())
                : DriveStore.TryGetLocalPath(mountPointService, path, out string localPath) ? DriveStore.ToLocalOnlyItem(localPath, path) : null;
            if (found != null)
            {
                items[path] = found;
            }

            return found;
        }

        public T? Get<T>(InternalPath path)
            where T : class, IFileSystemItem
        {
            return Get(path) as T;
        }

        /// <summary>The rule of the nearest sync root at or above the path.</summary>
        public bool TryGetPathSyncRule(InternalPath path, out PathSyncRule pathSyncRule)
        {
            SyncRoot? root = syncService.SyncRoots
                .Where(r => r.Path == path || path.IsDescendantOfExclusive(r.Path))
                .OrderByDescending(r => r.Path.Segments.Count)
                .FirstOrDefault();
            pathSyncRule = root == null ? null! : new PathSyncRule(root.Path, root.SyncReason);
            return root != null;
        }

        private void Add(Item item, InternalPath path)
        {
            foreach (Item child in DriveStore.ChildrenOf(item))
            {
                IFileSystemItem driveItem = DriveStore.ToDriveItem(child, path);
                items[driveItem.LocalPath] = driveItem;
                Add(child, driveItem.LocalPath);
            }
        }
    }

    /// <summary>Finds an item's drive path from the API store: the names from the top folder down to it.</summary>
    public class LocalPathFinder : ILocalPathFinder
    {
        private readonly IMeldaRixClient client;

        public LocalPathFinder(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<InternalPath> Resolve(Uri itemUri)
        {
            Item? item = await DriveStore.FindByUriAsync(client, itemUri).ConfigureAwait(false);
            return item == null
                ? throw new MeldaRix.Client.Windows.Cbfs.Exceptions.PathResolutionException($"No item at {itemUri}.")
                : DriveStore.PathOf(item);
        }

        public async Task<InternalPath> Resolve(Item item)
        {
            if (item.Parent == null && !item.IsTop())
            {
                Item? stored = await DriveStore.FindByIdAsync(client, item.Id).ConfigureAwait(false);
                if (stored != null)
                {
                    return DriveStore.PathOf(stored);
                }
            }

            return DriveStore.PathOf(item);
        }

        public Task<InternalPath> Resolve(IFileSystemItemBase item) => Task.FromResult(item.LocalPath);
    }
}
