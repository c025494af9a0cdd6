/*
 * Raises AggregationAvailable with grouped transfer messages while running between Start and Stop.
 */
using System;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface ITransferMessageAggregator
    {
        event EventHandler<TransferMessageAggregationEventArgs> AggregationAvailable;

        void Stop();
        void Start();
    }
}
