// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services): item look-up, open files, server reads, versions, search, connection and update requests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace MeldaRix.Client.Windows.Cbfs.Services
{
    /// <summary>Looks up the drive's items: server items of the API store by path, and items only in the drive folder.</summary>
    public class ItemService : IItemService
    {
        private readonly IMeldaRixClient client;
        private readonly IMountPointService mountPointService;

        public ItemService(IMeldaRixClient client, IMountPointService mountPointService)
        {
            this.client = client;
            this.mountPointService = mountPointService;
        }

        public async Task<IFileSystemItemBase?> GetAsync(InternalPath path)
        {
            Item? remote = await DriveStore.FindByPathAsync(client, path).ConfigureAwait(false);
            if (remote != null)
            {
                return DriveStore.ToDriveItem(remote, path.GetParentPath());
            }

            return DriveStore.TryGetLocalPath(mountPointService, path, out string localPath) ? DriveStore.ToLocalOnlyItem(localPath, path) : null;
        }

        public Task<IFileSystemItemBase?> GetAsync(MountPointPath path)
        {
            return mountPointService.TryGetInternalPath(path, out InternalPath internalPath)
                ? GetAsync(internalPath)
                : Task.FromResult<IFileSystemItemBase?>(null);
        }

        public async Task<T?> GetAsync<T>(InternalPath path)
            where T : class, IFileSystemItemBase
        {
            return await GetAsync(path).ConfigureAwait(false) as T;
        }

        public async Task<(bool Success, IEnumerable<IFileSystemItemBase> Children)> TryGetChildren(InternalPath folderPath)
        {
            var children = new Dictionary<FileName, IFileSystemItemBase>();
            Item? remote = await DriveStore.FindByPathAsync(client, folderPath).ConfigureAwait(false);
            bool found = remote is Folder;
            if (remote is Folder folder)
            {
                foreach (Item child in DriveStore.ChildrenOf(folder))
                {
                    IFileSystemItem item = DriveStore.ToDriveItem(child, folderPath);
                    children[item.Name] = item;
                }
            }

            if (DriveStore.TryGetLocalPath(mountPointService, folderPath, out string localPath) && Directory.Exists(localPath))
            {
                found = true;
                foreach (string entry in Directory.EnumerateFileSystemEntries(localPath))
                {
                    InternalPath childPath = folderPath.GetChildPath(new FileName(Path.GetFileName(entry)));
                    if (!children.ContainsKey(childPath.GetFileName()) && DriveStore.ToLocalOnlyItem(entry, childPath) is IFileSystemItem item)
                    {
                        children[item.Name] = item;
                    }
                }
            }

            return (found, children.Values.ToList());
        }

        public IReadOnlyCollection<InternalPath> GetLocalPaths(string itemId)
        {
            Item? item = DriveStore.FindByIdAsync(client, itemId).GetAwaiter().GetResult();
            if (item == null)
            {
                return new InternalPath[0];
            }

            var paths = new List<InternalPath> { DriveStore.PathOf(item) };
            if (item.Favorite != null)
            {
                paths.Add(new InternalPath(DriveStore.FavoritesFolderName).GetChildPath(new FileName(DriveStore.NameOf(item))));
            }

            return paths;
        }

        public FileSystemFolder GetLocalFolderWithoutNameOrPath(MeldaRixId id)
        {
            if (!(DriveStore.FindByIdAsync(client, id.Value).GetAwaiter().GetResult() is Folder folder))
            {
                throw new KeyNotFoundException($"The drive holds no folder with id {id.Value}.");
            }

            return (FileSystemFolder)DriveStore.ToDriveItem(folder, DriveStore.PathOf(folder).GetParentPath());
        }
    }

    /// <summary>
    /// Files of the drive folder that another program holds open (a file that cannot be opened
    /// exclusively is open). The open set is read anew on each call and the changes are raised.
    /// </summary>
    public class RunningFiles : IRunningFiles
    {
        private readonly IMountPointService mountPointService;
        private readonly object gate = new object();
        private HashSet<MountPointPath> open = new HashSet<MountPointPath>();

        public RunningFiles(IMountPointService mountPointService)
        {
            this.mountPointService = mountPointService;
        }

        public event EventHandler<MountPointPath>? FileOpen;

        public event EventHandler<MountPointPath>? FileClosed;

        public bool IsFileOpenLocally(LocalId localId)
        {
            return DriveLocalIds.TryGetPath(localId, out InternalPath path)
                && mountPointService.TryGetMountPointPath(path, out MountPointPath mountPointPath)
                && IsOpen(mountPointPath.Value);
        }

        public IReadOnlyCollection<MountPointPath> GetCurrentOpenFiles()
        {
            var now = new HashSet<MountPointPath>();
            foreach (MountPoint mountPoint in mountPointService.GetMountPoints())
            {
                if (!Directory.Exists(mountPoint.LocalDirectory))
                {
                    continue;
                }

                foreach (string file in Directory.EnumerateFiles(mountPoint.LocalDirectory, "*", SearchOption.AllDirectories))
                {
                    if (IsOpen(file))
                    {
                        now.Add(new MountPointPath(file));
                    }
                }
            }

            HashSet<MountPointPath> before;
            lock (gate)
            {
                before = open;
                open = now;
            }

            foreach (MountPointPath opened in now.Except(before))
            {
                FileOpen?.Invoke(this, opened);
            }

            foreach (MountPointPath closed in before.Except(now))
            {
                FileClosed?.Invoke(this, closed);
            }

            return now.ToList();
        }

        private static bool IsOpen(string file)
        {
            if (!System.IO.File.Exists(file))
            {
                return false;
            }

            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Loads and refreshes folders of the drive and looks items up by local path.</summary>
    public class InternalActionService : IInternalActionService
    {
        private readonly IMeldaRixClient client;
        private readonly IItemService itemService;
        private readonly IRefreshService refreshService;
        private readonly IMountPointService mountPointService;

        public InternalActionService(IMeldaRixClient client, IItemService itemService, IRefreshService refreshService, IMountPointService mountPointService)
        {
            this.client = client;
            this.itemService = itemService;
            this.refreshService = refreshService;
            this.mountPointService = mountPointService;
        }

        public async Task LoadConnectorRootFolder(string connectorFolderId, Uri hostUri)
        {
            Item? folder = await DriveStore.FindByIdAsync(client, connectorFolderId).ConfigureAwait(false)
                ?? await DriveStore.FindByUriAsync(client, new Uri(hostUri, "Items(" + connectorFolderId + ")")).ConfigureAwait(false);
            if (!(folder is Folder))
            {
                throw new DirectoryNotFoundException($"The connector folder {connectorFolderId} does not exist.");
            }

            await RefreshFolderById(new RefreshContext(CallerIdentity.System, CallerAction.FolderRefresh), folder.Id).ConfigureAwait(false);
        }

        public async Task RefreshFolderById(RefreshContext refreshContext, string folderId)
        {
            Item? folder = await DriveStore.FindByIdAsync(client, folderId).ConfigureAwait(false);
            if (!(folder is Folder))
            {
                throw new DirectoryNotFoundException($"The folder {folderId} does not exist.");
            }

            await RefreshFolderByPath(refreshContext, DriveStore.PathOf(folder)).ConfigureAwait(false);
        }

        public Task RefreshFolderByPath(RefreshContext refreshContext, MountPointPath folderPath)
        {
            if (!mountPointService.TryGetInternalPath(folderPath, out InternalPath internalPath))
            {
                throw new DirectoryNotFoundException($"{folderPath} is not on the drive.");
            }

            return RefreshFolderByPath(refreshContext, internalPath);
        }

        public async Task RefreshFolderByPath(RefreshContext refreshContext, InternalPath folderPath)
        {
            FileSystemFolder? folder = await itemService.GetAsync<FileSystemFolder>(folderPath).ConfigureAwait(false);
            if (folder == null)
            {
                throw new DirectoryNotFoundException($"{folderPath} is not a folder of the drive.");
            }

            await refreshService.Refresh(folder, new RefreshBehavior { Context = refreshContext }).ConfigureAwait(false);
        }

        public async Task<(bool Success, T Item)> TryGetItem<T>(MountPointPath path)
            where T : class, IFileSystemItemBase
        {
            var item = await itemService.GetAsync(path).ConfigureAwait(false) as T;
            return (item != null, item!);
        }

        public async Task<IEnumerable<IFileSystemItemBase>> GetItems(IEnumerable<MountPointPath> paths)
        {
            var items = new List<IFileSystemItemBase>();
            foreach (MountPointPath path in paths)
            {
                IFileSystemItemBase? item = await itemService.GetAsync(path).ConfigureAwait(false);
                if (item != null)
                {
                    items.Add(item);
                }
            }

            return items;
        }
    }

    /// <summary>Reads items from the API store.</summary>
    public class RemoteItemService : IRemoteItemService
    {
        private readonly IMeldaRixClient client;

        public RemoteItemService(IMeldaRixClient client)
        {
            this.client = client;
        }

        public Folder GetTop() => DriveStore.GetTopAsync(client).GetAwaiter().GetResult();

        /// <summary>The item named by a semantic path ("/Folder/Sub/File", names from the top folder).</summary>
        public async Task<Item> GetItemWithSemanticPath(Uri semanticPath)
        {
            string path = Uri.UnescapeDataString(semanticPath.IsAbsoluteUri ? semanticPath.AbsolutePath : semanticPath.OriginalString);
            Item? item = await DriveStore.FindByPathAsync(client, new InternalPath(path)).ConfigureAwait(false);
            return item ?? throw new Api.Client.Exceptions.ODataException(System.Net.HttpStatusCode.NotFound, ExceptionReason.NotFound, $"No item at {path}.");
        }

        public async Task<Item> GetForViewDetails(Item item, MeldaRix.Client.Services.Capabilities.IItemCapabilities capabilities, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Uri uri = item.url ?? client.Items.GetEntityUriFromId(item.Id);
            return await client.ExecuteAsync(client.Items.Get(uri), ct).ConfigureAwait(false);
        }

        public async Task<User> GetFolderOwner(Folder folder)
        {
            Item? current = folder.Owner == null ? await DriveStore.FindByIdAsync(client, folder.Id).ConfigureAwait(false) : folder;
            User? owner = current?.Owner ?? current?.Creator;
            return await client.ExecuteAsync(client.Users.Get(owner?.Id)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Versions of storage files. A resource id names an item of the API store (its last ':' or '/'
    /// segment); its versions are the store's files of the same stream.
    /// </summary>
    public class OakwoodResourceService : IOakwoodResourceService
    {
        private readonly IMeldaRixClient client;

        public OakwoodResourceService(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<List<OakwoodItem>> GetFileVersions(IFileSystemOakwoodItem item, int skip, int take)
        {
            Uri uri = client.Items.GetEntityUriFromId(IdOf(item.Rid));
            ODataFeed<Api.Client.Models.File> feed = await client.ExecuteAsync(client.Items.Stream(uri)).ConfigureAwait(false);
            return (feed?.Feed ?? Enumerable.Empty<Api.Client.Models.File>())
                .OrderByDescending(f => f.CreationDate)
                .Skip(skip)
                .Take(take)
                .Select(f => new OakwoodItem
                {
                    Rid = f.Id,
                    Etag = f.Version?.ToString() ?? f.Id,
                    Name = f.FileName ?? f.Name,
                    CreatedDate = f.CreationDate,
                    LastModifiedDate = f.ClientModifiedDate ?? f.CreationDate,
                    IsVersioned = true,
                    SizeInBytes = f.FileSizeBytes,
                    FileHash = f.Hash,
                })
                .ToList();
        }

        public async Task DeleteItemVersions(List<OakwoodItem> versions)
        {
            var store = (client as InternalMeldaRixClient)?.Store
                ?? throw new InvalidOperationException("The API client keeps no store to delete from.");
            foreach (OakwoodItem version in versions)
            {
                Item? item = await DriveStore.FindByIdAsync(client, IdOf(version.Rid)).ConfigureAwait(false);
                if (item != null)
                {
                    store.Remove(item);
                }
            }
        }

        private static string IdOf(string rid)
        {
            string[] parts = (rid ?? string.Empty).Split(new[] { ':', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? string.Empty : parts[parts.Length - 1];
        }
    }

    /// <summary>Searches the items under the top folder of the API store.</summary>
    public class ItemSearcher : IItemSearcher
    {
        private readonly IMeldaRixClient client;

        public ItemSearcher(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<(bool Success, IFileSystemItem Item)> TryGetItemStartingWithId(string idPrefix)
        {
            Folder top = await DriveStore.GetTopAsync(client).ConfigureAwait(false);
            Item? found = DriveStore.Descendants(top).FirstOrDefault(i => i.Id != null && i.Id.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase));
            return found == null ? (false, null!) : (true, DriveStore.ToDriveItem(found, DriveStore.PathOf(found).GetParentPath()));
        }
    }

    /// <summary>Follows the connection service and raises a change when the app goes on- or offline.</summary>
    public class ConnectionChangeHandler : IConnectionChangeHandler
    {
        private readonly IConnectionService connectionService;
        private bool isOnline;

        public ConnectionChangeHandler(IConnectionService connectionService)
        {
            this.connectionService = connectionService;
            isOnline = connectionService.IsConnected();
            connectionService.ConnectionChanged += OnConnectionChanged;
        }

        public event EventHandler<bool>? ConnectionStateChanged;

        public bool IsOnline => isOnline;

        private void OnConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            if (isOnline != e.IsConnected)
            {
                isOnline = e.IsConnected;
                ConnectionStateChanged?.Invoke(this, e.IsConnected);
            }
        }
    }

    /// <summary>
    /// Asks the service to install an update: sends the InstallUpgrade command over the service pipe
    /// and passes on the "Progress: N" lines the service writes while it downloads.
    /// </summary>
    public class AppUpdateRequestService : IAppUpdateRequestService
    {
        private const string ProgressPrefix = "Progress:";
        private readonly IFilesServiceCommunicator communicator;
        private readonly IGpoService gpoService;

        public AppUpdateRequestService(IFilesServiceCommunicator communicator, IGpoService gpoService)
        {
            this.communicator = communicator;
            this.gpoService = gpoService;
        }

        public bool ShouldRequestServiceForUpdate => gpoService.AutoUpdateMode == UpdateMode.Automatic;

        public async Task RequestUpdate(Version? canaryVersion, Action<int> progress)
        {
            var pipe = communicator as FilesServiceCommunicator;
            EventHandler<string> onLine = (sender, line) =>
            {
                if (line.StartsWith(ProgressPrefix, StringComparison.Ordinal)
                    && int.TryParse(line.Substring(ProgressPrefix.Length).Trim(), out int percent))
                {
                    progress?.Invoke(percent);
                }
            };

            if (pipe != null)
            {
                pipe.ProgressReceived += onLine;
            }

            CommandResponse response;
            try
            {
                response = await communicator.SendCommand(new InstallUpgradeRequest { CanaryVersion = canaryVersion! }).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException)
            {
                throw new MeldaRix.Client.Windows.Cbfs.Exceptions.AppUpdateInstallException("The service could not be reached to install the update.", e);
            }
            finally
            {
                if (pipe != null)
                {
                    pipe.ProgressReceived -= onLine;
                }
            }

            if (response == null || response.Result != CommandResult.Success)
            {
                throw new MeldaRix.Client.Windows.Cbfs.Exceptions.AppUpdateInstallException(
                    "The service did not install the update: " + (response?.ErrorMessage ?? "no response"), response?.Exception);
            }
        }
    }
}
