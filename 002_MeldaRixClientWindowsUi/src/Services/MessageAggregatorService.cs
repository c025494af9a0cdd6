/*
 * Collapses bursts of transfer and file-operation notifications into one AggregateMessage per
 * type, which carries a count, and forwards it through the messenger once that type has been quiet
 * long enough. Handlers registered in the constructor pass each incoming message to AddMessage.
 * AddMessage keeps a dictionary from type to a node in a linked list ordered by last arrival,
 * newest first. A background loop started by Start checks every five seconds and sends at most the
 * least recently touched entry if its quiet period has passed. Completion notices for uploads or
 * downloads wait 10 seconds while transfers of that kind are pending and none otherwise; all other
 * types wait 3 seconds. Both collections are shared by the handlers and the loop and are changed
 * under one lock.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cbfs = MeldaRix.Client.Windows.Cbfs;

namespace MeldaRix.Client.Windows.Ui.Services
{

    public class MessageAggregatorService : IMessageAggregatorService
    {
        private const int DefaultAggregationThresholdSeconds = 3;
        private const int PendingTransfersAggregationThresholdSeconds = 10;
        private const int NoPendingTransfersAggregationThresholdSeconds = 0;
        private const int MessageLoopWaitTimeInSeconds = 5;
        private static readonly string LogTag = "[MessageAggregatorService]";

        /// <summary>
        /// Pairs the message being built with the time its type was last received; that time
        /// decides when the message is ready.
        /// </summary>
        private class AggregateMessageNode
        {
            public DateTime MostRecentMessageReceivedDate { get; set; }
            public AggregateMessage Message { get; set; }
        }

        private readonly ILogger logger;
        private readonly IMessenger messenger;
        /// <summary>
        /// The dictionary and the list must stay in step: a type is present in both or in neither,
        /// and each dictionary value is the list node for that type.
        /// </summary>
        private readonly Dictionary<AggregateMessageType, LinkedListNode<AggregateMessageNode>> aggregateMessages = new();
        private readonly LinkedList<AggregateMessageNode> orderedMessages = new();
        private readonly object aggregateMessagesLock = new object();
        /// <summary>
        /// The view model is resolved from the service locator only when a threshold for an upload
        /// or download completion is first needed.
        /// </summary>
        private readonly Lazy<TransfersViewModel> transfersViewModel;
        private bool stopRequested;

        public MessageAggregatorService(
            ILogger logger,
            IMessenger messenger)
        {
            this.logger = logger;
            this.messenger = messenger;

            transfersViewModel = new Lazy<TransfersViewModel>(() => ServiceLocator.Current.GetInstance<TransfersViewModel>());

            // Registration happens in the constructor, so messages are collected even before
            // Start; they are only sent once the loop runs.
            messenger.Register<Cbfs.Transfer.Messages.QueueItemCompleteMessage>(this, HandleQueueItemCompleteMessage);
            messenger.Register<Cbfs.Messages.MoveFailedNotificationMessage>(this, HandleMoveFailedMessage);
            messenger.Register<Cbfs.Messages.RenameFailedNotificationMessage>(this, HandleRenameFailedMessage);
            messenger.Register<Cbfs.Messages.DeleteFailedNotificationMessage>(this, HandleDeleteFailedMessage);
        }

        public void Start()
        {
            stopRequested = false;
            Task.Run(StartDequeueMessageLoop).Forget();
        }

        public void Stop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Exceptions are logged and the loop continues. Because the delay sits inside the try, a
        /// pass that throws skips its five-second wait.
        /// </summary>
        private async Task StartDequeueMessageLoop()
        {
            while (!stopRequested)
            {
                try
                {
                    SendAggregateMessageIfReady();
                    await Task.Delay(TimeSpan.FromSeconds(MessageLoopWaitTimeInSeconds));
                }
                catch (Exception exception)
                {
                    logger.Warn(exception, "Exception while dequeueing aggregate messages");
                }
            }
        }

        private void SendAggregateMessageIfReady()
        {
            // Returns early when nothing is queued.
            if (orderedMessages.Count == 0)
            {
                return;
            }

            lock (aggregateMessagesLock)
            {
                // Only the list's tail, the type least recently received, is considered on each
                // pass. For example, a DeleteFailed received at 12:00:00 with the 3-second
                // threshold becomes ready after 12:00:03, and the next pass after that sends it.
                // Several ready types are therefore sent one per pass, five seconds apart.
                var lastMessage = orderedMessages.Last.Value;
                var thresholdInSeconds = GetThresholdInSeconds(lastMessage.Message);
                var readyDate = lastMessage.MostRecentMessageReceivedDate.AddSeconds(thresholdInSeconds);

                if (DateTime.Now > readyDate)
                {
                    // The entry is removed from both collections before sending, so the next
                    // message of the same type starts a new aggregate with a count of one.
                    orderedMessages.RemoveLast();
                    aggregateMessages.Remove(lastMessage.Message.Type);

                    messenger.Send(lastMessage.Message);
                }
            }
        }

        /// <summary>
        /// Failed transfers record only a failure count. Completed ones also record the item name,
        /// and any other status is logged and ignored.
        /// </summary>
        private void HandleQueueItemCompleteMessage(Cbfs.Transfer.Messages.QueueItemCompleteMessage message)
        {
            AggregateMessage completeMessage = null;
            if (message.Status == Cbfs.Transfer.TransferStatus.Failed)
            {
                AddMessage(GetAggregateMessageTypeForTransferFailure(message));
            }
            else if (message.Status == Cbfs.Transfer.TransferStatus.Complete)
            {
                completeMessage = AddMessage(GetAggregateMessageTypeForTransferSuccess(message));
            }
            else
            {
                logger.Warn($"{LogTag} Invalid transfer status passed.");
            }

            if (completeMessage != null)
            {
                // The name is overwritten on every completion, so the aggregate sent carries the
                // name of the most recent item.
                completeMessage.MessageArgs["FileName"] = GetItemNameFromMessage(message);
            }
        }

        /// <summary>
        /// Reads only the first child, so the message must have at least one. An upload that failed
        /// with a conflict reason, or an unknown transfer type, yields the zero value of
        /// AggregateMessageType, and the caller still records it under that value.
        /// </summary>
        private AggregateMessageType GetAggregateMessageTypeForTransferFailure(Cbfs.Transfer.Messages.QueueItemCompleteMessage message)
        {
            switch (message.Type)
            {
                case Cbfs.Transfer.Models.TransferType.ExternalDownload:
                    return AggregateMessageType.DownloadFailed;
                case Cbfs.Transfer.Models.TransferType.Upload:
                    ExceptionReason? itemChangedOnRemote = message.Children[0].TransferQueueItem.ODataExceptionReason;
                    if (itemChangedOnRemote == ExceptionReason.FileUploadConflict ||
                        itemChangedOnRemote == ExceptionReason.Conflict)
                    {
                        return 0;
                    }
                    return AggregateMessageType.UploadFailed;
                case Cbfs.Transfer.Models.TransferType.ExternalUpload:
                    return AggregateMessageType.ExternalUploadFailed;
                default:
                    logger.Warn($"{LogTag} Invalid TransferType passed for failed transfer");
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Unknown transfer types are logged and map to the enum's zero value.
        /// </summary>
        private AggregateMessageType GetAggregateMessageTypeForTransferSuccess(Cbfs.Transfer.Messages.QueueItemCompleteMessage message)
        {
            switch (message.Type)
            {
                case Cbfs.Transfer.Models.TransferType.ExternalDownload:
                    return AggregateMessageType.DownloadComplete;
                case Cbfs.Transfer.Models.TransferType.Upload:
                    return AggregateMessageType.UploadComplete;
                case Cbfs.Transfer.Models.TransferType.ExternalUpload:
                    return AggregateMessageType.ExternalUploadComplete;
                default:
                    logger.Warn($"{LogTag} Invalid TransferType passed for complete transfer");
                    return 0;
            }
        }

        private void HandleMoveFailedMessage(Cbfs.Messages.MoveFailedNotificationMessage message)
        {
            // MovedToRecovery is overwritten on each failure, so the aggregate reports the latest
            // message's value.
            AddMessage(AggregateMessageType.MoveFailed).MessageArgs["MovedToRecovery"] = message.MovedToRecoveryFolder;
        }

        private void HandleRenameFailedMessage(Cbfs.Messages.RenameFailedNotificationMessage message)
        {
            AddMessage(AggregateMessageType.RenameFailed).MessageArgs["MovedToRecovery"] = message.MovedToRecoveryFolder;
        }

        private void HandleDeleteFailedMessage(Cbfs.Messages.DeleteFailedNotificationMessage message)
        {
            AddMessage(AggregateMessageType.DeleteFailed);
        }

        /// <summary>
        /// A new type gets a node at the front with a count of 0, which then rises to 1. A known
        /// type gets a fresh timestamp, moves to the front and counts up. Example: three MoveFailed
        /// messages within two seconds give one entry with a count of 3, which becomes ready 3
        /// seconds after the third.
        /// </summary>
        private AggregateMessage AddMessage(AggregateMessageType type)
        {
            lock (aggregateMessagesLock)
            {
                if (!aggregateMessages.ContainsKey(type))
                {
                    var node = orderedMessages.AddFirst(new AggregateMessageNode { MostRecentMessageReceivedDate = DateTime.Now, Message = new AggregateMessage { Type = type } });
                    aggregateMessages.Add(type, node);
                }
                else
                {
                    var node = aggregateMessages[type];
                    node.Value.MostRecentMessageReceivedDate = DateTime.Now;
                    orderedMessages.Remove(node);
                    orderedMessages.AddFirst(node);
                }
                aggregateMessages[type].Value.Message.Count++;
                return aggregateMessages[type].Value.Message;
            }
        }

        /// <summary>
        /// Only UploadComplete and DownloadComplete depend on pending transfers; every other type,
        /// including failures, uses the 3-second default.
        /// </summary>
        private int GetThresholdInSeconds(AggregateMessage message)
        {
            if (message.Type == AggregateMessageType.UploadComplete)
            {
                return GetThresholdInSecondsForUploads();
            }
            else if (message.Type == AggregateMessageType.DownloadComplete)
            {
                return GetThresholdInSecondsForDownloads();
            }

            return DefaultAggregationThresholdSeconds;
        }

        private int GetThresholdInSecondsForUploads()
        {
            // While uploads are pending, completions are held for 10 seconds after the last one.
            // With none pending, the threshold is 0, so the next pass sends the entry.
            if (transfersViewModel.Value.HasPendingUploads)
            {
                return PendingTransfersAggregationThresholdSeconds;
            }

            return NoPendingTransfersAggregationThresholdSeconds;
        }

        private int GetThresholdInSecondsForDownloads()
        {
            if (transfersViewModel.Value.HasPendingDownloads)
            {
                return PendingTransfersAggregationThresholdSeconds;
            }

            return NoPendingTransfersAggregationThresholdSeconds;
        }

        private string GetItemNameFromMessage(Cbfs.Transfer.Messages.QueueItemCompleteMessage message)
        {
            // External downloads are named after their root item; every other transfer uses the
            // first child's own item name.
            if (message.Children[0].TransferQueueItem is Cbfs.Transfer.Models.ExternalDownloadQueueItem externalDownloadItem)
            {
                return externalDownloadItem.RootItem.Name.ToString();
            }

            return message.Children[0].Item.Name.ToString();
        }
    }
}
