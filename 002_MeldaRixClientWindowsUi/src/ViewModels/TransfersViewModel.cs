/*
 * Tracks file transfers for display by consuming batches of transfer status messages from an
 * aggregator and grouping them into one view model per root transfer. External downloads are
 * grouped under their root id and everything else under the message's own id. A group is created
 * only when its first message is Registered, and it leaves the pending set when it is Removed or
 * completed. Groups that end as Complete are also turned into completed entries, newest first and
 * capped in number. The aggregator subscription is attached on load and at login and detached on
 * reset, which runs at logout. Pending state is guarded by one lock and the completed list by
 * another.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Windows;
using System.IO.Abstractions;
using System;
using AutoNotifier;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Models.App;


namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Pending state lives in two structures: a dictionary keyed by group id and a list whose order
    /// drives what the UI shows. They are updated at different steps of batch handling.
    /// </summary>
    public class TransfersViewModel : SFViewModelBase
    {
        private readonly ITransferMessageAggregator transferMessageAggregator;
        private readonly IViewModelService vmService;
        private readonly ISettingsProvider settings;
        private readonly ISfWindowsApp currentApp;
        private readonly IFileSystem fileSystem;
        private readonly FileRecoveryOptions fileRecoveryOptions;
        private readonly IProcessHelper processHelper;
        private readonly Func<TransferViewModel, CompletedTransferViewModel> completedTransferFactory;
        /// <summary>
        /// Caps how many pending items the PendingTransfers snapshot returns. The full pending list
        /// itself is not trimmed.
        /// </summary>
        private readonly int maxPendingTransfersToShow;
        /// <summary>
        /// Caps CompletedTransfers. The oldest entries are dropped once the count is exceeded.
        /// </summary>
        private readonly int maxCompletedTransfersToShow;
        private bool isActive;
        private RelayCommand openFileExplorerCommand;

        // fast lookup to check if we have a transfer, represents ALL Pending
        private readonly Dictionary<string, TransferViewModel> pendingTransfersDict = new Dictionary<string, TransferViewModel>();

        // The full list of pending transfer models
        private readonly List<TransferViewModel> internalPendingTransfers = new List<TransferViewModel>();

        // Full list of completed exposed to UI via this class's property
        public ObservableCollection<CompletedTransferViewModel> CompletedTransfers { get; } = new ObservableCollection<CompletedTransferViewModel>();

        /// <summary>
        /// Guards pendingTransfersDict and internalPendingTransfers, which are touched from the
        /// aggregator callback and from property getters.
        /// </summary>
        private readonly object pendingTransfersLock = new object();
        /// <summary>
        /// Guards CompletedTransfers while entries are inserted and trimmed on the UI dispatcher.
        /// </summary>
        private readonly object completedTransfersLock = new object();

        public TransfersViewModel(
            IAppService appService,
            IMessenger messenger,
            IViewModelService vmService,
            ISettingsProvider settings,
            IUIDispatcherService dispatcherService,
            ISfWindowsApp currentApp,
            ITransferMessageAggregator transferMessageAggregator,
            IFileSystem fileSystem,
            IIdentityService identityService,
            FileRecoveryOptions fileRecoveryOptions,
            IProcessHelper processHelper,
            Func<TransferViewModel, CompletedTransferViewModel> completedTransferFactory,
            int maxPendingTransfersToShow,
            int maxCompletedTransfersToShow)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.vmService = vmService;
            this.settings = settings;
            this.currentApp = currentApp;
            // The login and logout handlers drive the load and reset cycle, so the aggregator
            // subscription follows the user session rather than the construction of this object.
            this.currentApp.LogoutFinished += CurrentApp_LogoutFinished;
            this.currentApp.LoginFinished += CurrentApp_LoginFinished;            
            this.transferMessageAggregator = transferMessageAggregator;
            this.fileSystem = fileSystem;
            this.fileRecoveryOptions = fileRecoveryOptions;
            this.processHelper = processHelper;
            this.completedTransferFactory = completedTransferFactory;
            this.maxPendingTransfersToShow = maxPendingTransfersToShow;
            this.maxCompletedTransfersToShow = maxCompletedTransfersToShow;
            // IsActive starts true and is independent of IsLoaded. Nothing in this class switches
            // it off.
            IsActive = true;
        }

        public override void Reset()
        {
            // The base reset runs first, then this class detaches from the aggregator so that no
            // batch repopulates the cleared collections.
            base.Reset();

            // We clear instances to ensure we don't have hanging references
            transferMessageAggregator.AggregationAvailable -= HandleTransferMessageAggration;
            lock (pendingTransfersLock)
            {
                internalPendingTransfers.Clear();
                pendingTransfersDict.Clear();
                // CompletedTransfers is cleared here under the pending lock, not under
                // completedTransfersLock.
                CompletedTransfers.Clear();
            }

            Cleanup();

            // Clearing IsLoaded lets the next Load, triggered by login, subscribe again.
            IsLoaded = false;
        }

        [Interceptor]
        public void Load()
        {
            // Load is idempotent. A second call while loaded does nothing.
            if (IsLoaded)
            {
                return;
            }

            // The handler is detached before it is attached, so even an unexpected path cannot
            // register it twice and process each batch twice.
            transferMessageAggregator.AggregationAvailable -= HandleTransferMessageAggration;
            transferMessageAggregator.AggregationAvailable += HandleTransferMessageAggration;
            IsLoaded = true;
        }

        public ObservableCollection<TransferViewModel> PendingTransfers
        {
            get
            {
                lock (pendingTransfersLock)
                {
                    // Each get builds a new collection from the first maxPendingTransfersToShow
                    // entries, so the UI must re-read the property after a change notification.
                    // For example, with 12 pending and a cap of 10, only the 10 oldest additions
                    // are returned.
                    return new ObservableCollection<TransferViewModel>(internalPendingTransfers.Take(maxPendingTransfersToShow));
                }
            }
        }

        #region Commands

        [AutoCommand]
        public RelayCommand OpenFileExplorerCommand
        {
            // The command is created lazily on first access and then reused.
            get => openFileExplorerCommand ?? (openFileExplorerCommand = new RelayCommand(ExecuteOpenFileExplorerCommand));
        }
        #endregion

        #region Properties

        public bool IsActive
        {
            get => isActive;
            set
            {
                if (isActive != value)
                {
                    isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }
        public bool HasPendingTransfers
        {
            // This reads the list count without taking pendingTransfersLock, unlike the upload and
            // download checks below.
            get => internalPendingTransfers.Count > 0;
        }
        public bool HasPendingUploads
        {
            get
            {
                lock (pendingTransfersLock)
                {
                    // The dictionary is checked here, not the list. Within a batch the dictionary
                    // gains and loses entries before UpdatePending brings the list in line.
                    return pendingTransfersDict.Values.Any(i => i.IsUpload);
                }
            }
        }

        public bool HasPendingDownloads
        {
            get
            {
                lock (pendingTransfersLock)
                {
                    return pendingTransfersDict.Values.Any(i => i.IsDownload);
                }
            }
        }
        #endregion
        #region Event Handlers

        private void CurrentApp_LogoutFinished(object sender, EventArgs e)
        {
            // Reset runs on the UI thread because it clears CompletedTransfers, which the UI binds
            // to. PendingTransfers is then raised so the UI picks up an empty snapshot.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Reset();
                RaisePropertyChanged(nameof(PendingTransfers));
            });
        }

        private void CurrentApp_LoginFinished(object sender, bool e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Load runs on the UI dispatcher, where it reattaches the aggregator handler for
                // the new session.
                Load();
            });
        }

        private void HandleTransferMessageAggration(object sender, TransferMessageAggregationEventArgs e)
        {
            HandleTransferMessagesInBatch(e.Items);
        }

        #endregion Event Handlers

        #region Helpers

        private void HandleTransferMessagesInBatch(ImmutableArray<TransferStatusMessage> messageBatch)
        {
            var transfersAdded = new List<TransferViewModel>();
            var transfersToRemove = new List<TransferViewModel>();
            var transfersCompleted = new List<TransferViewModel>();

            foreach (var message in messageBatch)
            {

                // Sync downloads are never shown as transfers and are skipped entirely.
                if (message.TransferType == TransferType.SyncDownload)
                {
                    continue;
                }

                // Queue items of other types become null here. The group id then falls back to the
                // message id.
                var queueItem = message.TransferQueueItem as TransferQueueItem;

                // Use the root id, or if this will be a root , its own id
                var groupId =
                    queueItem is ExternalDownloadQueueItem edqi ? edqi.RootId :
                    queueItem is OakwoodExternalDownloadQueueItem oedqi ? oedqi.RootId :
                    message.Id;

                // This TransferViewModel represents a batch or root item
                if (!TryGetPendingModelForId(groupId, out var currentTransfer))
                {
                    // Registered means that we've not seen it before
                    if (message.TransferStatus == TransferStatus.Registered)
                    {
                        // Messages for an unknown group that are not Registered are dropped, since
                        // there is no model to attach them to. OnTransferAdded returns null if the
                        // group is already in the dictionary, and then nothing is added to the
                        // list.
                        currentTransfer = OnTransferAdded(queueItem, message);

                        if (currentTransfer != null)
                        {
                            transfersAdded.Add(currentTransfer);
                        }
                    }
                }

                // Tell the model about the new info
                if (currentTransfer != null)
                {
                    // The child is keyed by the message's own id, while the model is keyed by the
                    // group id. For an external download, many file messages therefore update one
                    // root model.
                    currentTransfer.AddOrUpdateChild(message.Id, message);

                    // The group's overall status is read after the child update. A Removed group
                    // is dropped without producing a completed entry.
                    if (currentTransfer.TransferStatus == TransferStatus.Removed)
                    {
                        OnTransferCanceled(currentTransfer);
                        transfersToRemove.Add(currentTransfer);
                    }
                    else if (currentTransfer.IsCompleted)
                    {
                        // A group is removed from pending whenever IsCompleted is true, but only a
                        // status of exactly Complete adds it to the completed list. Other finished
                        // states leave pending without a completed entry. If a group is added and
                        // finished in the same batch, it is in both transfersAdded and
                        // transfersToRemove, so it never appears in the pending list.
                        OnTransferComplete(currentTransfer, queueItem);
                        transfersToRemove.Add(currentTransfer);
                        if (currentTransfer.TransferStatus == TransferStatus.Complete)
                        {
                            transfersCompleted.Add(currentTransfer);
                        }
                    }
                }
            }

            // List and notification updates happen once per batch, after every message has been
            // applied, rather than once per message.
            UpdatePending(transfersAdded, transfersToRemove);
            UpdateCompleted(transfersCompleted);
        }

        private bool TryGetPendingModelForId(string id, out TransferViewModel currentTransfer)
        {
            // Lookups take the lock because OnTransferAdded and the removals change the dictionary
            // from the aggregator callback.
            lock (pendingTransfersLock)
            {
                if (pendingTransfersDict.TryGetValue(id, out currentTransfer))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Tell the provider that the transfer has begun (external downloads, web uploads)
        /// </summary>
        /// <param name="transferQueueItem"></param>
        /// <returns></returns>
        private TransferViewModel OnTransferAdded(TransferQueueItem transferQueueItem, TransferStatusMessage message)
        {
            // The model is rooted at the external download's root item, or else at the message's
            // own item, matching the group id chosen by the caller.
            IFileSystemItemBase rootCollection = null;
            string groupId = null;

            if (transferQueueItem is ExternalDownloadQueueItem externalDownloadQueueItem)
            {
                rootCollection = externalDownloadQueueItem.RootItem;
                groupId = externalDownloadQueueItem.RootId;
            }
            else if (transferQueueItem is OakwoodExternalDownloadQueueItem oakwoodExternalDownloadQueueItem)
            {
                rootCollection = oakwoodExternalDownloadQueueItem.RootItem;
                groupId = oakwoodExternalDownloadQueueItem.RootId;
            }
            else
            {
                rootCollection = message.Item;
                groupId = message.Id;
            }

            // The model is created and loaded before the lock is taken. If another caller has
            // already added the same group id, this instance is not added to the dictionary.
            var transfer = GetLoadedTransferViewModel(rootCollection, groupId, message.TransferType);

            lock (pendingTransfersLock)
            {
                if (!pendingTransfersDict.ContainsKey(groupId))
                {
                    pendingTransfersDict.Add(groupId, transfer);
                    return transfer;
                }
            }

            return null;
        }


        /// <summary>
        /// Tell the provider that the transfer is complete (external downloads, web uploads)
        /// </summary>
        /// <param name="transferQueueItem"></param>
        private void OnTransferComplete(TransferViewModel transfer, TransferQueueItem transferQueueItem)
        {
            lock (pendingTransfersLock)
            {
                // Removal uses transfer.Id, so the model's Id must equal the group id it was added
                // under, or the dictionary entry stays behind.
                pendingTransfersDict.Remove(transfer.Id);
                vmService.Unregister(transfer);
            }
            // The completion message carries every child and the group's final status, so
            // listeners learn about each file of the group.
            MessengerInstance.Send(new QueueItemCompleteMessage(transfer.GetChildren(),
                                                        transfer.TransferStatus));
        }

        /// <summary>
        /// Stop tracking a transfer that was canceled
        /// </summary>
        /// <param name="transfer"></param>
        private void OnTransferCanceled(TransferViewModel transfer)
        {
            lock (pendingTransfersLock)
            {
                pendingTransfersDict.Remove(transfer.Id);
                vmService.Unregister(transfer);
            }
        }

        /// <summary>
        /// This is called with empty lists for most batches. The guard skips both locking and UI
        /// notifications when nothing changed.
        /// </summary>
        private void UpdatePending(IReadOnlyCollection<TransferViewModel> transfersToAdd,
                                   IReadOnlyCollection<TransferViewModel> transfersToRemove)
        {
            if (transfersToAdd.Count > 0 || transfersToRemove.Count > 0)
            {
                lock (pendingTransfersLock)
                {
                    internalPendingTransfers.AddRange(transfersToAdd);
                    // Additions are applied before removals, so a group that appears in both lists
                    // ends up absent.
                    internalPendingTransfers.RemoveRange(transfersToRemove);
                }

                // All four properties are raised together because each one derives from the
                // pending collections just changed.
                DispatcherService.CheckBeginInvokeOnUI(() =>
                {
                    RaisePropertyChanged(nameof(PendingTransfers));
                    RaisePropertyChanged(nameof(HasPendingUploads));
                    RaisePropertyChanged(nameof(HasPendingDownloads));
                    RaisePropertyChanged(nameof(HasPendingTransfers));
                });
            }
        }

        private void UpdateCompleted(List<TransferViewModel> transfersCompleted)
        {
            // We didn't actually complete any, we're done
            if (!transfersCompleted.Any())
            {
                return;
            }

            // Add completed entries to CompletedTransfers
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                lock (completedTransfersLock)
                {
                    foreach (var transfer in transfersCompleted)
                    {
                        var complete = completedTransferFactory(transfer);
                        // Each entry goes in at index 0, so the newest appears first. With a cap
                        // of 3 and 3 entries, a fourth insert makes the count 4 and the last
                        // entry, the oldest, is removed.
                        CompletedTransfers.Insert(0, complete);

                        // Clip if we have too many
                        if (CompletedTransfers.Count > maxCompletedTransfersToShow)
                        {
                            CompletedTransfers.RemoveAt(CompletedTransfers.Count - 1);
                        }
                    }
                }
            });

        }

        private TransferViewModel GetLoadedTransferViewModel(
            IFileSystemItemBase group,
            string groupId,
            TransferType transferType)
        {
            // A view model is resolved from the service locator by group id and then loaded with
            // the root item, type and id before it is used as the pending entry for that group.
            var transferVM = Ioc.ServiceLocator.GetInstance<TransferViewModel>(groupId);

            transferVM.Load(group, transferType, groupId);

            return transferVM;
        }

        #endregion Helpers

        #region Private Interface Implementations


        private void ExecuteOpenFileExplorerCommand()
        {
            // Opening the file explorer is delegated to whichever component handles
            // OpenFileExplorerMessage. This class only sends the message.
            MessengerInstance.Send(new OpenFileExplorerMessage());
        }



        #endregion Private Interface Implementations
    }
}
