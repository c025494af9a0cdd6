// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs): the downloader and the drive's view of the server store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs
{
    /// <summary>Writes a file's content: a server file from the API store, a local-only file from the drive folder.</summary>
    public class Downloader : IDownloader
    {
        private readonly IMeldaRixClient client;
        private readonly IMountPointService mountPointService;

        public Downloader(IMeldaRixClient client, IMountPointService mountPointService)
        {
            this.client = client;
            this.mountPointService = mountPointService;
        }

        public async Task Download(IFileSystemItemBase item, Stream destination)
        {
            if (item is IFileSystemItem remote && remote.ExistsInRemote)
            {
                Uri uri = remote.url ?? client.Items.GetEntityUriFromId(remote.Id);
                using (Stream content = await client.ExecuteAsync(client.Items.Download(uri)).ConfigureAwait(false))
                {
                    await content.CopyToAsync(destination).ConfigureAwait(false);
                }

                return;
            }

            if (!DriveStore.TryGetLocalPath(mountPointService, item.LocalPath, out string localPath) || !System.IO.File.Exists(localPath))
            {
                throw new FileNotFoundException("The file is not on the drive.", item.LocalPath.Value);
            }

            using (Stream content = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                await content.CopyToAsync(destination).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The drive's local numbers: one per path, kept for the life of the process.</summary>
    internal static class DriveLocalIds
    {
        private static readonly ConcurrentDictionary<InternalPath, LocalId> ByPath = new ConcurrentDictionary<InternalPath, LocalId>();
        private static readonly ConcurrentDictionary<LocalId, InternalPath> ById = new ConcurrentDictionary<LocalId, InternalPath>();
        private static int last;

        public static LocalId For(InternalPath path)
        {
            return ByPath.GetOrAdd(path, p =>
            {
                var id = new LocalId((uint)System.Threading.Interlocked.Increment(ref last));
                ById[id] = p;
                return id;
            });
        }

        public static bool TryGetPath(LocalId id, out InternalPath path) => ById.TryGetValue(id, out path);

        /// <summary>A number of the same count that names no path.</summary>
        public static LocalId New() => new LocalId((uint)System.Threading.Interlocked.Increment(ref last));
    }

    /// <summary>
    /// The drive's view of the server: the items of the API store by drive path (names under the top
    /// folder; the "Favorites" folder, id "favorites", holds the favourite items), and the drive folder on disk.
    /// </summary>
    internal static class DriveStore
    {
        public const string FavoritesFolderName = "Favorites";
        public const string FavoritesId = "favorites";

        public static async Task<Folder> GetTopAsync(IMeldaRixClient client)
        {
            return (Folder)await client.ExecuteAsync(client.Items.Get(client.Items.GetAlias(ItemAlias.Top))).ConfigureAwait(false);
        }

        /// <summary>The Favorites folder under the top folder: the account's favourite items, each keeping its own parent.</summary>
        public static Folder GetFavorites(IMeldaRixClient client, Folder top)
        {
            return new Folder
            {
                Id = FavoritesId,
                Name = FavoritesFolderName,
                FileName = FavoritesFolderName,
                url = client.Items.GetEntityUriFromId(FavoritesId),
                Parent = top,
                Info = new ItemInfo { CanView = true },
                Children = Descendants(top).Where(i => i.Favorite != null).ToList(),
            };
        }

        public static async Task<Item?> FindByIdAsync(IMeldaRixClient client, string id)
        {
            if (string.Equals(id, FavoritesId, StringComparison.OrdinalIgnoreCase))
            {
                return GetFavorites(client, await GetTopAsync(client).ConfigureAwait(false));
            }

            return string.IsNullOrEmpty(id) ? null : await FindByUriAsync(client, client.Items.GetEntityUriFromId(id)).ConfigureAwait(false);
        }

        public static async Task<Item?> FindByUriAsync(IMeldaRixClient client, Uri uri)
        {
            try
            {
                return await client.ExecuteAsync(client.Items.Get(uri)).ConfigureAwait(false);
            }
            catch (ODataException e) when (e.Code == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public static IEnumerable<Item> ChildrenOf(Item item) => (item as Folder)?.Children?.ToList() ?? new List<Item>();

        public static IEnumerable<Item> Descendants(Folder folder)
        {
            var pending = new Queue<Item>(ChildrenOf(folder));
            while (pending.Count > 0)
            {
                Item item = pending.Dequeue();
                yield return item;
                foreach (Item child in ChildrenOf(item))
                {
                    pending.Enqueue(child);
                }
            }
        }

        public static string NameOf(Item item) => item.FileName ?? item.Name ?? string.Empty;

        /// <summary>The item's drive path outside Favorites: the names from the top folder down to it.</summary>
        public static InternalPath PathOf(Item item)
        {
            var names = new List<string>();
            for (Item? current = item; current != null && !current.IsTop() && current.Info?.IsAccountRoot != true; current = current.Parent)
            {
                names.Insert(0, NameOf(current));
            }

            return new InternalPath(string.Join("\\", names));
        }

        /// <summary>The server item shown at the drive path, or null.</summary>
        public static async Task<Item?> FindByPathAsync(IMeldaRixClient client, InternalPath path)
        {
            Folder top = await GetTopAsync(client).ConfigureAwait(false);
            IReadOnlyList<FileName> segments = path.Segments;
            if (segments.Count == 0)
            {
                return top;
            }

            IEnumerable<Item> children = ChildrenOf(top);
            int start = 0;
            Item? current = null;
            if (segments[0] == FavoritesFolderName && !children.Any(c => new FileName(NameOf(c)) == segments[0]))
            {
                current = GetFavorites(client, top);
                children = ChildrenOf(current);
                start = 1;
            }

            for (int i = start; i < segments.Count; i++)
            {
                current = children.FirstOrDefault(c => new FileName(NameOf(c)) == segments[i]);
                if (current == null)
                {
                    return null;
                }

                children = ChildrenOf(current);
            }

            return current;
        }

        /// <summary>The server item as the drive holds it at the given parent path.</summary>
        public static IFileSystemItem ToDriveItem(Item item, InternalPath parentPath)
        {
            Item target = item is Folder ? new FileSystemFolder() : (Item)new FileSystemFile();
            foreach (var property in item.GetType().GetProperties())
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                    && property.DeclaringType!.IsAssignableFrom(target.GetType())
                    && property.Name != nameof(Item.ParentPath))
                {
                    property.SetValue(target, property.GetValue(item));
                }
            }

            target.FileName = NameOf(item);
            target.Name = item.Name ?? target.FileName;
            var driveItem = (IFileSystemItem)target;
            if (driveItem is FileSystemFolder folder)
            {
                folder.ParentPath = parentPath;
                folder.Name = new FileName(NameOf(item));
                folder.LocalId = DriveLocalIds.For(folder.LocalPath);
            }
            else if (driveItem is FileSystemFile file)
            {
                file.ParentPath = parentPath;
                file.Name = new FileName(NameOf(item));
                file.LocalId = DriveLocalIds.For(file.LocalPath);
            }

            return driveItem;
        }

        /// <summary>A file or folder that so far is only in the drive folder on disk.</summary>
        public static IFileSystemItem? ToLocalOnlyItem(string localPath, InternalPath path)
        {
            if (Directory.Exists(localPath))
            {
                var info = new DirectoryInfo(localPath);
                var folder = new FileSystemFolder
                {
                    Name = new FileName(info.Name),
                    ParentPath = path.GetParentPath(),
                    CreationDate = info.CreationTimeUtc,
                    LastWriteDate = info.LastWriteTimeUtc,
                };
                folder.LocalId = DriveLocalIds.For(path);
                return folder;
            }

            if (System.IO.File.Exists(localPath))
            {
                var info = new FileInfo(localPath);
                var file = new FileSystemFile
                {
                    Name = new FileName(info.Name),
                    ParentPath = path.GetParentPath(),
                    FileSizeBytes = info.Length,
                    CreationDate = info.CreationTimeUtc,
                    LastWriteDate = info.LastWriteTimeUtc,
                };
                file.LocalId = DriveLocalIds.For(path);
                return file;
            }

            return null;
        }

        public static bool TryGetLocalPath(IMountPointService mountPointService, InternalPath path, out string localPath)
        {
            if (mountPointService.TryGetMountPointPath(path, out MountPointPath mountPointPath))
            {
                localPath = mountPointPath.Value;
                return true;
            }

            localPath = string.Empty;
            return false;
        }

        /// <summary>A drive path given either as an internal path or as a full local path under a mount point.</summary>
        public static bool TryGetInternalPath(IMountPointService mountPointService, string path, out InternalPath internalPath)
        {
            if (MountPointPath.IsValidMountPointPath(path))
            {
                return mountPointService.TryGetInternalPath(new MountPointPath(path), out internalPath);
            }

            internalPath = new InternalPath(path);
            return true;
        }
    }
}
