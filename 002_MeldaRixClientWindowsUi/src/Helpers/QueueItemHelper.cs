/*
 * Treats an item as failed only when it is flagged failed and its transfer is neither active nor
 * complete.
 */
using MeldaRix.Client.Windows.Cbfs.Transfer;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class QueueItemHelper
    {
        public static bool HasItemFailed(bool hasFailed, TransferStatus status)
        {
            return hasFailed && status != TransferStatus.Active && status != TransferStatus.Complete;
        }
    }
}
