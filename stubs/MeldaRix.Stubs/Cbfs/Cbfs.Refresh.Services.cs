// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Refresh): reloading folders from the server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Refresh
{
    /// <summary>
    /// Reloads a folder from the API store into the drive's folder object and makes the folders
    /// under it in the drive folder on disk. A refresh of a folder already refreshing waits for it,
    /// returns, or runs again after it, as the behaviour asks.
    /// </summary>
    public class RefreshService : IRefreshService
    {
        private readonly IMeldaRixClient client;
        private readonly IMountPointService mountPointService;
        private readonly ConcurrentDictionary<InternalPath, Task> running = new ConcurrentDictionary<InternalPath, Task>();

        public RefreshService(IMeldaRixClient client, IMountPointService mountPointService)
        {
            this.client = client;
            this.mountPointService = mountPointService;
        }

        public async Task Refresh(FileSystemFolder folder, RefreshBehavior behavior)
        {
            InternalPath path = folder.LocalPath;
            if (running.TryGetValue(path, out Task current))
            {
                switch (behavior?.IfRefreshInProgress ?? RefreshBehavior.InProgress.Wait)
                {
                    case RefreshBehavior.InProgress.Return:
                        return;
                    case RefreshBehavior.InProgress.Wait:
                        await current.ConfigureAwait(false);
                        return;
                    default:
                        await current.ConfigureAwait(false);
                        break;
                }
            }

            var run = new TaskCompletionSource<bool>();
            running[path] = run.Task;
            try
            {
                await Load(folder).ConfigureAwait(false);
                run.SetResult(true);
            }
            catch (Exception e)
            {
                run.SetException(e);
                throw;
            }
            finally
            {
                running.TryRemove(path, out _);
            }
        }

        public async Task RefreshSingleChild(FileSystemFolder parent, Item child, RefreshBehavior behavior)
        {
            Item? fresh = await DriveStore.FindByIdAsync(client, child.Id).ConfigureAwait(false);
            var children = (parent.Children ?? Enumerable.Empty<Item>()).Where(c => !string.Equals(c.Id, child.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (fresh != null)
            {
                children.Add(fresh);
                if (fresh is Folder)
                {
                    MakeLocalFolder(parent.LocalPath.GetChildPath(new FileName(DriveStore.NameOf(fresh))));
                }
            }

            parent.Children = children;
            parent.FileCount = children.Count;
        }

        private async Task Load(FileSystemFolder folder)
        {
            Item? fresh = !string.IsNullOrEmpty(folder.Id)
                ? await DriveStore.FindByIdAsync(client, folder.Id).ConfigureAwait(false)
                : await DriveStore.FindByPathAsync(client, folder.LocalPath).ConfigureAwait(false);
            if (!(fresh is Folder remote))
            {
                throw new DirectoryNotFoundException($"The folder {folder.LocalPath} is no longer on the server.");
            }

            folder.Id = remote.Id;
            folder.url = remote.url;
            folder.Info = remote.Info;
            folder.Favorite = remote.Favorite;
            folder.Children = DriveStore.ChildrenOf(remote).ToList();
            folder.FileCount = folder.Children.Count();
            folder.ProgenyEditDate = remote.ProgenyEditDate;
            MakeLocalFolder(folder.LocalPath);
            foreach (Item child in folder.Children.OfType<Folder>())
            {
                MakeLocalFolder(folder.LocalPath.GetChildPath(new FileName(DriveStore.NameOf(child))));
            }
        }

        private void MakeLocalFolder(InternalPath path)
        {
            if (DriveStore.TryGetLocalPath(mountPointService, path, out string localPath))
            {
                Directory.CreateDirectory(localPath);
            }
        }
    }
}
