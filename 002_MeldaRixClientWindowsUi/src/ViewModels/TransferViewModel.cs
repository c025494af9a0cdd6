/*
 * Represents one transfer on the dashboard as a combination of per-child status messages keyed by
 * id. Load sets the item, name, direction and whether it can be cancelled. AddOrUpdateChild then
 * stores each incoming child status and, under the children lock, recomputes the combined status,
 * error text and display progress before raising the computed properties on the UI thread. Byte
 * totals, counts and failure flags are recomputed from the children on every read rather than
 * cached. The cancel command asks the transfer queue to cancel every child, and Reset clears the
 * state so the instance can be loaded again.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class TransferViewModel : DashboardItemViewModel
    {
        private readonly ITransferQueue transferQueue;
        private readonly TransferConfig transferConfig;
        /// <summary>
        /// Holds the latest status message for each child id, where a new message for an existing
        /// id replaces the old one. Code guards it by locking the dictionary itself, which is why
        /// the computed properties below lock on it.
        /// </summary>
        private readonly Dictionary<string, TransferStatusMessage> children;
        private string _id;
        private bool _isDownload;
        private bool _isUpload;
        private bool _canCancel;
        private DateTime _lastModified;
        private TransferStatus _transferStatus;
        private string _errorMessage;
        private TransferType _transferType;
        private string _name;
        private string _progressForDisplay;
        public RelayCommand CancelTransferCommand { get; }

        public string Key { get; }

        public string Id
        {
            get
            {
                return _id;
            }
            private set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        public bool IsDownload
        {
            get
            {
                return _isDownload;
            }
            private set
            {
                if (_isDownload != value)
                {
                    _isDownload = value;
                    OnPropertyChanged(nameof(IsDownload));
                }
            }
        }

        public bool IsUpload
        {
            get
            {
                return _isUpload;
            }
            private set
            {
                if (_isUpload != value)
                {
                    _isUpload = value;
                    OnPropertyChanged(nameof(IsUpload));
                }
            }
        }

        public bool CanCancel
        {
            get
            {
                return _canCancel;
            }
            private set
            {
                if (_canCancel != value)
                {
                    _canCancel = value;
                    OnPropertyChanged(nameof(CanCancel));
                }
            }
        }

        /// <summary>
        /// Counts children whose last status is Complete; the active folder progress text uses it
        /// to number the item in progress.
        /// </summary>
        public int CompletedChildren
        {
            get
            {
                lock (children)
                {
                    return children.Values.Count(i => i.TransferStatus == TransferStatus.Complete);
                }
            }
        }

        public int TotalChildren
        {
            get
            {
                return children.Count;
            }
        }

        /// <summary>
        /// Sums over all children, so a folder's totals grow as more child statuses arrive.
        /// </summary>
        public long BytesTransferred
        {
            get
            {
                lock (children)
                {
                    return children.Values.Sum(i => i.TransferProgress.BytesTransferred);
                }
            }
        }

        public long TotalBytes
        {
            get
            {
                lock (children)
                {
                    return children.Values.Sum(i => i.TransferProgress.TotalBytes);
                }
            }
        }

        /// <summary>
        /// This is a fraction, not multiplied by 100: 250 of 1000 bytes gives 0.25. The locks
        /// inside BytesTransferred and TotalBytes re-enter the same monitor, so nesting them here
        /// does not block.
        /// </summary>
        public double PercentageComplete
        {
            get
            {
                lock (children)
                {
                    return (double)BytesTransferred / (double)TotalBytes;
                }
            }
        }

        public DateTime LastModified
        {
            get
            {
                return _lastModified;
            }
            private set
            {
                if (_lastModified != value)
                {
                    _lastModified = value;
                    OnPropertyChanged(nameof(LastModified));
                }
            }
        }

        public TransferStatus TransferStatus
        {
            get
            {
                return _transferStatus;
            }
            private set
            {
                // IsPending and IsCompleted are derived from the status and have no setters, so
                // their change is raised here along with it.
                if (!_transferStatus.Equals(value))
                {
                    _transferStatus = value;
                    OnPropertyChanged(nameof(IsPending));
                    OnPropertyChanged(nameof(IsCompleted));
                    OnPropertyChanged(nameof(TransferStatus));
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        /// <summary>
        /// True when any child has had at least one failed attempt, even if it is now retrying;
        /// this chooses between the waiting and retrying texts.
        /// </summary>
        public bool HasFailedItem
        {
            get
            {
                lock (children)
                {
                    return children.Values.Any(i => i.TransferQueueItem.FailedAttempts > 0);
                }
            }
        }

        /// <summary>
        /// Exposes the underlying queue item only for a single-child transfer; with zero or several
        /// children, or when the item is not a TransferQueueItem, the result is null.
        /// </summary>
        public TransferQueueItem TransferQueueItem
        {
            get
            {
                lock (children)
                {
                    if (children.Count == 1)
                    {
                        var child = children.First();
                        return child.Value.TransferQueueItem as TransferQueueItem;
                    }
                }

                return null;
            }
        }

        public TransferType TransferType
        {
            get
            {
                return _transferType;
            }
            set
            {
                if (!_transferType.Equals(value))
                {
                    _transferType = value;
                    OnPropertyChanged(nameof(TransferType));
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            private set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string ProgressForDisplay
        {
            get
            {
                return _progressForDisplay;
            }
            set
            {
                if (_progressForDisplay != value)
                {
                    _progressForDisplay = value;
                    OnPropertyChanged(nameof(ProgressForDisplay));
                }
            }
        }

        /// <summary>
        /// These are the statuses still expected to make progress; IsCompleted covers the terminal
        /// ones, and a status in neither list makes both false.
        /// </summary>
        public bool IsPending
        {
            get
            {
                switch (TransferStatus)
                {
                    case TransferStatus.Added:
                    case TransferStatus.Active:
                    case TransferStatus.RetryLater:
                    case TransferStatus.RetryNow:
                        return true;
                }

                return false;
            }
        }

        public bool IsCompleted
        {
            get
            {
                switch (TransferStatus)
                {
                    case TransferStatus.Complete:
                    case TransferStatus.Failed:
                    case TransferStatus.Removed:
                        return true;
                }

                return false;
            }
        }

        public TransferViewModel(
            [ServiceKey]string key,
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ITransferQueue transferQueue,
            TransferConfig transferConfig,
            IPathResolver pathResolver,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            Key = key;
            this.transferQueue = transferQueue;
            this.transferConfig = transferConfig;
            this.children = new Dictionary<string, TransferStatusMessage>();
            CancelTransferCommand = new RelayCommand(this.ExecuteCancelTransferCommand);
        }

        /// <summary>
        /// This override leaves Key, Name, TransferType and the direction flags as they are; the
        /// next Load overwrites them.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            Item = null;
            Id = null;
            lock (children)
            {
                children.Clear();
            }
            ProgressForDisplay = null;
            Cleanup();
        }

        [Interceptor]
        public void Load(
            IFileSystemItemBase transferItem,
            TransferType transferType,
            string transferId = null)
        {
            // Id falls back in order: the explicit transfer id, then a file system item's Id, then
            // an Oakwood item's Rid, and null if none applies.
            Id = transferId ?? (transferItem as IFileSystemItem)?.Id ?? (transferItem as IFileSystemOakwoodItem)?.Rid;

            Item = transferItem;
            Name = transferItem.Name.ToString();
            TransferType = transferType;
            LastModified = DateTime.Now;
            IsLoaded = true;
            // Sync and external downloads count as downloads, while plain and external uploads
            // count as uploads. Only downloads and external uploads can be cancelled, so a plain
            // Upload leaves CanCancel false.
            IsDownload = transferType == TransferType.ExternalDownload || transferType == TransferType.SyncDownload;
            IsUpload = transferType == TransferType.ExternalUpload || transferType == TransferType.Upload;
            CanCancel = IsDownload || transferType == TransferType.ExternalUpload;
        }

        [Interceptor]
        public void AddOrUpdateChild(
            string id,
            TransferStatusMessage status)
        {
            // A null status is ignored, leaving the children and all computed state unchanged.
            if (status == null)
            {
                return;
            }

            lock (children)
            {
                // Indexer assignment inserts a new child or replaces its earlier message, so a
                // repeated id never creates a duplicate entry.
                children[id] = status;
                // Order matters here: the error text reads the freshly computed status, and the
                // display text reads both the status and the error text.
                InternalCalculateTransferStatusChanged();
                LastModified = DateTime.Now;
                InternalCalculateErrorMessage();
                InternalCalculateProgressForDisplay();
            }

            // PercentageComplete and HasFailedItem have no setters, so their change is announced
            // explicitly and marshalled to the UI thread after the lock is released.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                RaisePropertyChanged(nameof(this.PercentageComplete));
                RaisePropertyChanged(nameof(this.HasFailedItem));
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool ContainsChild(string id)
        {
            lock (children)
            {
                return children.ContainsKey(id);
            }
        }

        /// <summary>
        /// Returns the dictionary's values view, which reflects later additions.
        /// </summary>
        public IEnumerable<TransferStatusMessage> GetChildren()
        {
            return children.Values;
        }

        [Interceptor]
        private void ExecuteCancelTransferCommand()
        {
            // Copies the children under the lock, so the queue calls run without holding it and
            // later updates cannot change the collection during the loop.
            List<TransferStatusMessage> snapshot;
            lock (children)
            {
                snapshot = children.Values.ToList();
            }

            foreach (var child in snapshot)
            {
                // Sends one cancel request per child.
                transferQueue.Cancel(new TransferQueueItemTask(child.TransferQueueItem as TransferQueueItem));
            }
        }

        /// <summary>
        /// Folds the child statuses into one, and the first matching rule wins. Any Active gives
        /// Active. All Added gives Added. A mix of Added with any status at or after RetryLater
        /// gives Active when the user is connected and Added otherwise. Next come uniform Removed,
        /// RetryNow, RetryLater or Complete, then any Failed, then any Removed, and anything else
        /// is Added. For example, {Complete, Failed} becomes Failed and {Complete, RetryNow} falls
        /// through to Added. It is called only after a child was stored, so the set is never empty.
        /// </summary>
        private void InternalCalculateTransferStatusChanged()
        {
            if (children.Values.Any(i => i.TransferStatus == TransferStatus.Active))
            {
                TransferStatus = TransferStatus.Active;
            }
            else if (children.Values.All(i => i.TransferStatus == TransferStatus.Added))
            {
                TransferStatus = TransferStatus.Added;
            }
            else if (children.Values.Any(i => i.TransferStatus == TransferStatus.Added)
                && children.Values.Any(i => i.TransferStatus >= TransferStatus.RetryLater))
            {
                // The >= test depends on the numeric order of the TransferStatus values.
                TransferStatus = AppService.UserConnectionService.IsUserConnected ? TransferStatus.Active : TransferStatus.Added;
            }
            else if (children.Values.All(i => i.TransferStatus == TransferStatus.Removed))
            {
                TransferStatus = TransferStatus.Removed;
            }
            else if (children.Values.All(i => i.TransferStatus == TransferStatus.RetryNow))
            {
                TransferStatus = TransferStatus.RetryNow;
            }
            else if (children.Values.All(i => i.TransferStatus == TransferStatus.RetryLater))
            {
                TransferStatus = TransferStatus.RetryLater;
            }
            else if (children.Values.All(i => i.TransferStatus == TransferStatus.Complete))
            {
                TransferStatus = TransferStatus.Complete;
            }
            else if (children.Values.Any(i => i.TransferStatus == TransferStatus.Failed))
            {
                TransferStatus = TransferStatus.Failed;
            }
            else if (children.Values.Any(i => i.TransferStatus == TransferStatus.Removed))
            {
                TransferStatus = TransferStatus.Removed;
            }
            else
            {
                TransferStatus = TransferStatus.Added;
            }
        }

        /// <summary>
        /// Picks the text in priority order. First comes a specific message for the first child
        /// carrying an OData reason of not authorized, not allowed or not found. Next comes the
        /// first non-null child error, and finally a generic text if the combined status is Failed.
        /// Other reasons fall through to the child messages, and a null result clears an earlier
        /// error.
        /// </summary>
        private void InternalCalculateErrorMessage()
        {
            // Monitor locks are reentrant, so taking this lock again inside AddOrUpdateChild does
            // not block.
            lock (children)
            {
                var odataExceptionMessage = children.Values.FirstOrDefault(i => i.TransferQueueItem.ODataExceptionReason != null);
                if (odataExceptionMessage != null)
                {
                    switch (odataExceptionMessage.TransferQueueItem.ODataExceptionReason.Value)
                    {
                        case ExceptionReason.NotAuthorized:
                        case ExceptionReason.NotAllowed:
                            ErrorMessage = AppResources.UploadError_NotAllowed;
                            return;
                        case ExceptionReason.NotFound:
                            ErrorMessage = AppResources.UploadError_NotFound;
                            return;
                    }
                }

                var message = children.Select(i => i.Value.ErrorMessage).FirstOrDefault(j => j != null);
                // An empty child message counts as missing here, so a failed transfer gets the
                // generic text instead.
                if (TransferStatus == TransferStatus.Failed && string.IsNullOrEmpty(message))
                {
                    ErrorMessage = AppResources.ErrorTransferringItem;
                }
                else
                {
                    ErrorMessage = message;
                }
            }
        }

        /// <summary>
        /// Complete shows the total size, Active shows running progress, and Failed reuses the
        /// error text computed just before. Added, the retry states and Removed fall to the waiting
        /// or retry text.
        /// </summary>
        private void InternalCalculateProgressForDisplay()
        {
            switch (TransferStatus)
            {
                case TransferStatus.Complete:
                    ProgressForDisplay = FileSizeHelper.GetFileSizeStringFromBytesRounded(TotalBytes);
                    break;
                case TransferStatus.Active:
                    ProgressForDisplay = GetProgressForDisplayForActiveTransfer();
                    break;
                case TransferStatus.Failed:
                    ProgressForDisplay = ErrorMessage;
                    break;
                default:
                    ProgressForDisplay = GetDefaultProgressForDisplay();
                    break;
            }
        }

        /// <summary>
        /// For a folder the format gets a one-based position and the child count: with 2 of 5
        /// children complete it passes 3 and 5. For other items it gets the rounded transferred and
        /// total sizes.
        /// </summary>
        private string GetProgressForDisplayForActiveTransfer()
        {
            var total = FileSizeHelper.GetFileSizeStringFromBytesRounded(TotalBytes);
            var transferred = FileSizeHelper.GetFileSizeStringFromBytesRounded(BytesTransferred);
            string format = IsDownload ? AppResources.Page_Queue_DownloadInProgress : AppResources.Page_Queue_UploadInProgress;
            if (Item is Folder)
            {
                return string.Format(format, CompletedChildren + 1, TotalChildren);
            }
            else
            {
                return string.Format(format, transferred, total);
            }
        }

        /// <summary>
        /// With no failed attempt the transfer is just waiting. After a failure the text depends on
        /// connectivity and quotes the configured cooldown in seconds when the user is online.
        /// </summary>
        private string GetDefaultProgressForDisplay()
        {
            if (!this.HasFailedItem)
            {
                return AppResources.Page_Queue_Waiting;
            }

            if (AppService.UserConnectionService.IsUserConnected)
            {
                return string.Format(AppResources.QueueError_Retrying, transferConfig.RetryCooldownSeconds);
            }

            return AppResources.QueueError_RetryingWhenOnline;
        }
    }
}
