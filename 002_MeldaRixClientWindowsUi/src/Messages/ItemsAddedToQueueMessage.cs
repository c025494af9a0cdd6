/*
 * Immutable message giving the transfer type and how many items were added to the queue under it.
 */
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;

namespace MeldaRix.Client.Windows.Ui.Messages {
    public class ItemsAddedToQueueMessage {
        public readonly TransferType Type;
        public readonly int ItemCount;

        public ItemsAddedToQueueMessage(TransferType type, int itemCount) {
            Type = type;
            ItemCount = itemCount;
        }
    }
}
