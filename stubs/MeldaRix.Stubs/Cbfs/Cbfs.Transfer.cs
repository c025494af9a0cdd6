// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Transfer and its sub-namespaces), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;

namespace MeldaRix.Client.Windows.Cbfs.Transfer
{
    public enum TransferStatus
    {
        Init,
        Registered,
        Added,
        Active,
        RetryLater,
        RetryNow,
        Complete,
        Failed,
        Removed,
    }

    /// <summary>Settings of the transfer queue.</summary>
    public class TransferConfig
    {
        public int RetryCooldownSeconds { get; set; } = 30;

        public int MaxConcurrentTransfers { get; set; } = 4;
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Models
{
    public enum TransferType
    {
        Upload,
        SyncDownload,
        ExternalDownload,
        ExternalUpload,
    }

    public static class TransferTypeExtensions
    {
        public static bool IsUpload(this TransferType type) => type == TransferType.Upload || type == TransferType.ExternalUpload;
    }

    /// <summary>One entry of the transfer queue; a folder transfer has child entries.</summary>
    public class TransferQueueItem
    {
        public TransferQueueItem(TransferType type, TransferQueueItem? parent = null)
        {
            Id = Guid.NewGuid().ToString("N");
            Type = type;
            Parent = parent;
        }

        public string Id { get; }

        public TransferType Type { get; }

        public TransferQueueItem? Parent { get; }

        public long? FileSizeBytes { get; set; }

        public MeldaRix.Api.Client.Models.ExceptionReason? ODataExceptionReason { get; set; }

        /// <summary>The item transferred.</summary>
        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase? Item { get; set; }

        /// <summary>How many tries failed so far.</summary>
        public int FailedAttempts { get; set; }

        public bool IsTop() => Parent == null;
    }

    /// <summary>A queued transfer and its progress; awaiting it waits until it completes, fails or is removed.</summary>
    public class TransferQueueItemTask
    {
        private readonly System.Threading.Tasks.TaskCompletionSource<TransferStatus> finished =
            new System.Threading.Tasks.TaskCompletionSource<TransferStatus>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        private TransferStatus status = TransferStatus.Added;

        public TransferQueueItemTask(TransferQueueItem transferQueueItem)
        {
            TransferQueueItem = transferQueueItem;
        }

        public TransferQueueItem TransferQueueItem { get; }

        public string Id => TransferQueueItem.Id;

        public TransferStatus Status
        {
            get => status;
            set
            {
                status = value;
                if (value == TransferStatus.Complete || value == TransferStatus.Failed || value == TransferStatus.Removed)
                {
                    finished.TrySetResult(value);
                }
            }
        }

        public System.Runtime.CompilerServices.TaskAwaiter<TransferStatus> GetAwaiter() => finished.Task.GetAwaiter();
    }

    public class UploadQueueItem : TransferQueueItem
    {
        public UploadQueueItem(TransferQueueItem? parent = null)
            : base(TransferType.Upload, parent)
        {
        }

        public MeldaRix.Client.Windows.Models.Types.MountPointPath? DestinationLocalPath { get; set; }

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase FileToUpload
        {
            get => Item!;
            set => Item = value;
        }
    }

    public class ExternalUploadQueueItem : TransferQueueItem
    {
        public ExternalUploadQueueItem(MeldaRix.Client.Windows.Models.Types.MountPointPath pathToUpload, Uri destinationUrl, TransferQueueItem? parent = null)
            : base(TransferType.ExternalUpload, parent)
        {
            PathToUpload = pathToUpload;
            DestinationUrl = destinationUrl;
        }

        public MeldaRix.Client.Windows.Models.Types.MountPointPath PathToUpload { get; }

        public Uri DestinationUrl { get; }

        public MeldaRix.Api.Client.Models.File? UploadedFile { get; set; }

        /// <summary>Where the uploaded file lands on the drive, when the destination folder is one of the drive's.</summary>
        public MeldaRix.Client.Windows.Models.Types.InternalPath? DestinationLocalPath { get; set; }

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase FileToUpload { get; set; }
    }

    public class ExternalDownloadQueueItem : TransferQueueItem
    {
        public ExternalDownloadQueueItem(string rootId, TransferQueueItem? parent = null)
            : base(TransferType.ExternalDownload, parent)
        {
            RootId = rootId;
        }

        public string RootId { get; }

        public MeldaRix.Client.Windows.Models.Types.MountPointPath DestinationPath { get; set; }

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase FileToDownload { get; set; }

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase RootItem { get; set; }
    }

    /// <summary>A download of a storage-service (Oakwood) file into a local folder outside the drive.</summary>
    public class OakwoodExternalDownloadQueueItem : TransferQueueItem
    {
        public OakwoodExternalDownloadQueueItem(MeldaRix.Client.Windows.Models.App.FileSystemOakwoodFile file, MeldaRix.Client.Windows.Models.Types.MountPointPath destinationPath, MeldaRix.Client.Windows.Models.App.FileSystemOakwoodItem rootItem, string rootId, TransferQueueItem? parent = null)
            : base(TransferType.ExternalDownload, parent)
        {
            Item = file;
            DestinationPath = destinationPath;
            RootItem = rootItem;
            RootId = rootId;
        }

        public string RootId { get; }

        public MeldaRix.Client.Windows.Models.Types.MountPointPath DestinationPath { get; }

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase RootItem { get; }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Messages
{
    using MeldaRix.Client.Windows.Cbfs.Transfer;

    /// <summary>The state of one transfer entry.</summary>
    public class TransferStatusMessage
    {
        public TransferStatusMessage(TransferQueueItem transferQueueItem, TransferStatus transferStatus, string? errorMessage = null)
        {
            TransferQueueItem = transferQueueItem;
            TransferStatus = transferStatus;
            ErrorMessage = errorMessage;
        }

        public string Id => TransferQueueItem.Id;

        public TransferQueueItem TransferQueueItem { get; }

        public TransferType TransferType => TransferQueueItem.Type;

        public MeldaRix.Client.Windows.Models.App.IFileSystemItemBase? Item => TransferQueueItem.Item;

        public TransferStatus TransferStatus { get; }

        public string? ErrorMessage { get; }

        public MeldaRix.Api.Client.Transfers.TransferProgress TransferProgress { get; set; }
    }

    /// <summary>A top-level transfer finished; it carries the state of each entry.</summary>
    public class QueueItemCompleteMessage
    {
        public QueueItemCompleteMessage(IEnumerable<TransferStatusMessage> children, TransferStatus status)
        {
            Children = children.ToList();
            Status = status;
        }

        public List<TransferStatusMessage> Children { get; }

        public TransferStatus Status { get; }

        public TransferType Type => Children.Count > 0 ? Children[0].TransferType : TransferType.Upload;

        public bool MovedToRecoveryFolder { get; set; }
    }

    /// <summary>How transfer messages are batched.</summary>
    public class TransferMessageAggregatorOptions
    {
        public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(1);

        public int BatchLimit { get; set; } = 100;
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Database
{
    /// <summary>Stores the state of pending uploads.</summary>
    public interface IPendingUploadStateDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class PendingUploadStateDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IPendingUploadStateDatabase
    {
        public PendingUploadStateDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "pendinguploads.db")
        {
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Services
{
    /// <summary>The queue of uploads and downloads that the user starts.</summary>
    public interface ITransferQueue
    {
        void Cancel(TransferQueueItemTask task);

        void CancelAll();

        TransferQueueItemTask EnqueueExternalUpload(MeldaRix.Client.Windows.Models.Types.MountPointPath path, Uri destinationUrl);

        TransferQueueItemTask EnqueueExternalDownload(MeldaRix.Client.Windows.Models.App.FileSystemFile file, MeldaRix.Client.Windows.Models.Types.MountPointPath destination, MeldaRix.Client.Windows.Models.App.IFileSystemItem rootItem, string rootId);

        TransferQueueItemTask EnqueueExternalOakwoodDownload(MeldaRix.Client.Windows.Models.App.FileSystemOakwoodFile file, MeldaRix.Client.Windows.Models.Types.MountPointPath destination, MeldaRix.Client.Windows.Models.App.FileSystemOakwoodItem rootItem, string rootId);
    }

    /// <summary>The sync transfers; they can be paused.</summary>
    public interface ISyncTransferQueue
    {
        event EventHandler<bool> SyncStatusChanged;

        bool IsPaused { get; }

        void Pause();

        void Resume();
    }

    /// <summary>A sync queue that keeps its paused state and raises the change.</summary>
    public class SyncTransferQueue : ISyncTransferQueue
    {
        public event EventHandler<bool>? SyncStatusChanged;

        public bool IsPaused { get; private set; }

        public void Pause()
        {
            if (!IsPaused)
            {
                IsPaused = true;
                SyncStatusChanged?.Invoke(this, false);
            }
        }

        public void Resume()
        {
            if (IsPaused)
            {
                IsPaused = false;
                SyncStatusChanged?.Invoke(this, true);
            }
        }
    }
}
