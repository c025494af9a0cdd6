// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Transfer.Services): the queue of uploads and downloads the user starts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Services
{
    /// <summary>
    /// Runs each queued transfer in the background: an upload sends a local file (or a folder's
    /// files, making its folders) to a server folder of the API store; a download writes the file's
    /// content to a local path. A cancelled transfer ends as removed.
    /// </summary>
    public class TransferQueue : ITransferQueue
    {
        private readonly IMeldaRixClient client;
        private readonly IDownloader downloader;
        private readonly GalaSoft.MvvmLight.Messaging.IMessenger messenger;
        private readonly ConcurrentDictionary<string, (TransferQueueItemTask Task, CancellationTokenSource Cancel)> running =
            new ConcurrentDictionary<string, (TransferQueueItemTask, CancellationTokenSource)>();

        public TransferQueue(IMeldaRixClient client, IDownloader downloader, GalaSoft.MvvmLight.Messaging.IMessenger messenger)
        {
            this.client = client;
            this.downloader = downloader;
            this.messenger = messenger;
        }

        public void Cancel(TransferQueueItemTask task)
        {
            if (running.TryRemove(task.Id, out var entry))
            {
                entry.Cancel.Cancel();
            }

            task.Status = TransferStatus.Removed;
        }

        public void CancelAll()
        {
            foreach (var entry in running.Values.ToList())
            {
                Cancel(entry.Task);
            }
        }

        public TransferQueueItemTask EnqueueExternalUpload(MountPointPath path, Uri destinationUrl)
        {
            var item = new ExternalUploadQueueItem(path, destinationUrl)
            {
                Item = new FileSystemFile { Name = path.GetFileName() },
                FileSizeBytes = System.IO.File.Exists(path.Value) ? new FileInfo(path.Value).Length : (long?)null,
            };
            return Start(item, async ct =>
            {
                if (!(await DriveStore.FindByUriAsync(client, destinationUrl).ConfigureAwait(false) is Folder destination))
                {
                    throw new DirectoryNotFoundException($"The destination folder {destinationUrl} does not exist.");
                }

                item.UploadedFile = await UploadPath(path.Value, destination, ct).ConfigureAwait(false);
                item.DestinationLocalPath = DriveStore.PathOf(destination).GetChildPath(path.GetFileName());
            });
        }

        public TransferQueueItemTask EnqueueExternalDownload(FileSystemFile file, MountPointPath destination, IFileSystemItem rootItem, string rootId)
        {
            var item = new ExternalDownloadQueueItem(rootId)
            {
                DestinationPath = destination,
                FileToDownload = file,
                RootItem = rootItem,
                Item = file,
                FileSizeBytes = file.FileSizeBytes,
            };
            return Start(item, ct => DownloadTo(file, destination, ct));
        }

        public TransferQueueItemTask EnqueueExternalOakwoodDownload(FileSystemOakwoodFile file, MountPointPath destination, FileSystemOakwoodItem rootItem, string rootId)
        {
            var item = new OakwoodExternalDownloadQueueItem(file, destination, rootItem, rootId) { FileSizeBytes = file.FileSizeBytes };
            return Start(item, ct => DownloadTo(file, destination, ct));
        }

        private TransferQueueItemTask Start(TransferQueueItem item, Func<CancellationToken, Task> work)
        {
            var task = new TransferQueueItemTask(item);
            var cancel = new CancellationTokenSource();
            running[task.Id] = (task, cancel);
            // Each change of the transfer's state is told to the app (the transfers screen listens), with its progress:
            // the item's size, none of it done until the transfer is complete.
            void SetStatus(TransferStatus status)
            {
                task.Status = status;
                long size = item.FileSizeBytes ?? 0;
                bool complete = status == TransferStatus.Complete;
                messenger.Send(new Messages.TransferStatusMessage(item, status) { TransferProgress = new TransferProgress(complete ? size : 0, size, item.Id, complete) });
            }

            SetStatus(TransferStatus.Registered);
            Task.Run(async () =>
            {
                try
                {
                    SetStatus(TransferStatus.Active);
                    await work(cancel.Token).ConfigureAwait(false);
                    SetStatus(TransferStatus.Complete);
                }
                catch (OperationCanceledException)
                {
                    SetStatus(TransferStatus.Removed);
                }
                catch (Exception e)
                {
                    item.FailedAttempts++;
                    item.ODataExceptionReason = (e as Api.Client.Exceptions.ODataException)?.ExceptionReason?.Enum;
                    SetStatus(TransferStatus.Failed);
                }
                finally
                {
                    running.TryRemove(task.Id, out _);
                    cancel.Dispose();
                }
            });
            return task;
        }

        private async Task<Api.Client.Models.File?> UploadPath(string localPath, Folder destination, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (Directory.Exists(localPath))
            {
                string name = Path.GetFileName(localPath.TrimEnd('\\', '/'));
                var store = (client as InternalMeldaRixClient)?.Store ?? throw new InvalidOperationException("The API client keeps no store to make folders in.");
                var folder = DriveStore.ChildrenOf(destination).OfType<Folder>().FirstOrDefault(c => string.Equals(DriveStore.NameOf(c), name, StringComparison.OrdinalIgnoreCase))
                    ?? (Folder)store.Add(new Folder { Name = name, FileName = name, CreationDate = DateTime.UtcNow, Children = new List<Item>() }, destination);
                foreach (string entry in Directory.EnumerateFileSystemEntries(localPath))
                {
                    await UploadPath(entry, folder, ct).ConfigureAwait(false);
                }

                return null;
            }

            using (var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var request = new UploadSpecificationRequest
                {
                    Parent = destination.url ?? client.Items.GetEntityUriFromId(destination.Id),
                    FileName = Path.GetFileName(localPath),
                    FileSize = stream.Length,
                    ClientCreatedDate = System.IO.File.GetCreationTimeUtc(localPath),
                    ClientModifiedDate = System.IO.File.GetLastWriteTimeUtc(localPath),
                };
                return await client.GetFileUploader(request, stream).UploadAsync(ct).ConfigureAwait(false);
            }
        }

        private async Task DownloadTo(IFileSystemItemBase file, MountPointPath destination, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            string target = Directory.Exists(destination.Value) ? Path.Combine(destination.Value, file.Name.Value) : destination.Value;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string partial = target + ".part";
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await downloader.Download(file, stream).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();
            if (System.IO.File.Exists(target))
            {
                System.IO.File.Delete(target);
            }

            System.IO.File.Move(partial, target);
        }
    }
}
