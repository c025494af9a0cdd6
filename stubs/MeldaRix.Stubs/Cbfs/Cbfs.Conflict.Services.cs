// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Conflict): resolving upload conflicts between the drive folder and the API store.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Conflict
{
    /// <summary>
    /// Resolves a conflicted file: keep both (the local file goes up as a copy), overwrite (the local
    /// file replaces the server's), discard (the server's file replaces the local one) or rename
    /// (the local file or folder gets a free name and the server's file takes its place). The conflict
    /// and its action are then done.
    /// </summary>
    public class ConflictResolutionService : IConflictResolutionService
    {
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly IMeldaRixClient client;
        private readonly IMountPointService mountPointService;

        public ConflictResolutionService(IConflictDetectionService conflictDetectionService, IRemoteActionQueue remoteActionQueue, IMeldaRixClient client, IMountPointService mountPointService)
        {
            this.conflictDetectionService = conflictDetectionService;
            this.remoteActionQueue = remoteActionQueue;
            this.client = client;
            this.mountPointService = mountPointService;
        }

        public async Task SaveACopy(UploadFile uploadFile)
        {
            var (path, localPath, parent) = await Locate(uploadFile).ConfigureAwait(false);
            string copyName = FreeName(parent, path.GetFileName().Value, " (copy)");
            await Upload(localPath, parent, copyName, false).ConfigureAwait(false);
            await DownloadServerVersion(path, localPath).ConfigureAwait(false);
            Done(uploadFile);
        }

        public async Task Overwrite(UploadFile uploadFile)
        {
            var (path, localPath, parent) = await Locate(uploadFile).ConfigureAwait(false);
            await Upload(localPath, parent, path.GetFileName().Value, true).ConfigureAwait(false);
            Done(uploadFile);
        }

        public async Task Discard(IRemoteAction conflictedAction)
        {
            var (path, localPath, _) = await Locate(conflictedAction).ConfigureAwait(false);
            await DownloadServerVersion(path, localPath).ConfigureAwait(false);
            Done(conflictedAction);
        }

        public async Task<string> Rename(IRemoteAction conflictedAction)
        {
            var (path, localPath, parent) = await Locate(conflictedAction).ConfigureAwait(false);
            string newName = FreeName(parent, path.GetFileName().Value, " (conflicted copy)");
            string newLocalPath = Path.Combine(Path.GetDirectoryName(localPath)!, newName);
            if (System.IO.File.Exists(localPath))
            {
                System.IO.File.Move(localPath, newLocalPath);
            }
            else if (Directory.Exists(localPath))
            {
                Directory.Move(localPath, newLocalPath);
            }

            await DownloadServerVersion(path, localPath).ConfigureAwait(false);
            Done(conflictedAction);
            return newName;
        }

        private async Task<(InternalPath Path, string LocalPath, Folder Parent)> Locate(IRemoteAction action)
        {
            if (!(action is RemoteActionBase withPath) || !DriveStore.TryGetInternalPath(mountPointService, withPath.Path, out InternalPath path))
            {
                throw new InvalidOperationException($"The conflicted action {action} names no path of the drive.");
            }

            if (!DriveStore.TryGetLocalPath(mountPointService, path, out string localPath))
            {
                throw new InvalidOperationException($"{path} is under no mount point of the drive.");
            }

            if (!(await DriveStore.FindByPathAsync(client, path.GetParentPath()).ConfigureAwait(false) is Folder parent))
            {
                throw new DirectoryNotFoundException($"The folder of {path} is not on the server.");
            }

            return (path, localPath, parent);
        }

        private async Task Upload(string localPath, Folder parent, string fileName, bool overwrite)
        {
            using (var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var request = new UploadSpecificationRequest
                {
                    Parent = parent.url ?? client.Items.GetEntityUriFromId(parent.Id),
                    FileName = fileName,
                    FileSize = stream.Length,
                    Overwrite = overwrite,
                    ClientModifiedDate = System.IO.File.GetLastWriteTimeUtc(localPath),
                };
                await client.GetFileUploader(request, stream).UploadAsync().ConfigureAwait(false);
            }
        }

        private async Task DownloadServerVersion(InternalPath path, string localPath)
        {
            if (!(await DriveStore.FindByPathAsync(client, path).ConfigureAwait(false) is Api.Client.Models.File remote))
            {
                return;
            }

            using (Stream content = await client.ExecuteAsync(client.Items.Download(remote.url ?? client.Items.GetEntityUriFromId(remote.Id))).ConfigureAwait(false))
            using (var target = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await content.CopyToAsync(target).ConfigureAwait(false);
            }
        }

        private void Done(IRemoteAction action)
        {
            (conflictDetectionService as ConflictDetectionService)?.RemoveConflict(action.Id);
            (remoteActionQueue as RemoteActionQueue)?.Complete(action);
        }

        private static string FreeName(Folder parent, string name, string suffix)
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            string extension = Path.GetExtension(name);
            for (int n = 1; ; n++)
            {
                string candidate = stem + suffix + (n == 1 ? string.Empty : " " + n) + extension;
                if (!DriveStore.ChildrenOf(parent).Any(c => string.Equals(DriveStore.NameOf(c), candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    return candidate;
                }
            }
        }
    }
}
