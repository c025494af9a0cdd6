using System;
using System.Collections.Immutable;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Provides a batch aggregation of <see cref="TransferStatusMessage"/>.
    /// </summary>
    public class TransferMessageAggregationEventArgs : EventArgs
    {
        /// <summary>
        /// Instantiate a new <see cref="TransferMessageAggregationEventArgs"/> with the <paramref name="items"/>.
        /// </summary>
        /// <param name="items"></param>
        public TransferMessageAggregationEventArgs(ImmutableArray<TransferStatusMessage> items) => Items = items;

        /// <summary>
        /// Gets the batch of <see cref="TransferStatusMessage"/>.
        /// </summary>
        public ImmutableArray<TransferStatusMessage> Items { get; }
    }
}
