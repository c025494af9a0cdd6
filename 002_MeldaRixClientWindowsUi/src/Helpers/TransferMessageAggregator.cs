using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Timers;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Aggregates <see cref="TransferStatusMessage"/> into batched <see cref="TransferMessageAggregationEventArgs"/>.
    /// </summary>
    public class TransferMessageAggregator : ITransferMessageAggregator, IDisposable
    {
        /// <summary>
        /// This list also serves as the lock. Messenger callbacks and the timer's thread-pool
        /// callback both touch it, so every access goes through that lock.
        /// </summary>
        private readonly List<TransferStatusMessage> batchedList = new List<TransferStatusMessage>();
        
        /// <summary>
        /// Event raised when a batch of messages is available
        /// </summary>
        public event EventHandler<TransferMessageAggregationEventArgs> AggregationAvailable;

        private readonly IMessenger messenger;
        private readonly TimeSpan delay;
        private readonly int batchLimit;
        private Timer timer;
        
        /// <summary>
        /// Create a new <see cref="TransferMessageAggregator"/> which will aggregate the events published on the  <see cref="IMessenger"/>.
        /// </summary>
        /// <param name="messenger"></param>
        /// <param name="options"></param>
        public TransferMessageAggregator(
            IMessenger messenger,
            TransferMessageAggregatorOptions options)
        {
            this.messenger = messenger;
            this.delay = options.Delay;
            this.batchLimit = options.BatchLimit;

            this.ConfigureTimer();
        }

        /// <summary>
        /// Configure the <see cref="timer"/>
        /// </summary>
        private void ConfigureTimer()
        {
            // The timer ticks every delay whether or not messages arrive, and a full batch does
            // not reset it. A batch is therefore sent when it reaches batchLimit or at the next
            // tick, whichever comes first. With a limit of 100 and 250 quick messages, two batches
            // of 100 go out at once and the remaining 50 go out at the next tick.
            this.timer = new Timer(this.delay.TotalMilliseconds)
            {
                AutoReset = true,
                Enabled = false
            };
            this.timer.Elapsed += this.Timer_Elapsed;
        }

        /// <summary>
        /// Start aggregating
        /// </summary>
        public void Start()
        {
            this.timer.Start();
            this.messenger.Register<TransferStatusMessage>(this, this.HandleTransferStatusMessage);
        }

        /// <summary>
        /// Stop aggregating
        /// </summary>
        public void Stop()
        {
            // Messages still pending are dropped without raising the event.
            this.messenger.Unregister(this);
            this.timer.Stop();
            lock (this.batchedList)
            {
                batchedList.Clear();
            }
        }

        /// <summary>
        /// Handles all transfer status updates
        /// </summary>
        /// <param name="message"></param>
        private void HandleTransferStatusMessage(TransferStatusMessage message)
        {
            lock (this.batchedList)
            {
                // Add the message to the batch file.
                this.batchedList.Add(message);

                // Check to see if the batch has reached capacity.
                if (this.batchedList.Count == this.batchLimit)
                {
                    // Send the aggregated results.
                    this.SendAggregation();
                }
            }
        }

        /// <summary>
        /// Check the queue and send immediately 
        /// </summary>
        private void SendAggregation()
        {
            // The lock is re-entrant, so calling this from inside the lock in
            // HandleTransferStatusMessage is fine.
            lock (this.batchedList)
            {
                if (this.batchedList.Count > 0)
                {
                    this.OnAggregationAvailable();
                }
            }
        }

        /// <summary>
        /// Raise the <see cref="AggregationAvailable"/> event
        /// </summary>
        private void OnAggregationAvailable()
        {
            // Handlers run on the timer or messenger thread while the lock is held, so a slow
            // handler stalls message intake. The copy is taken before the clear, which lets
            // handlers keep their items. With no subscribers, the batch is still cleared and lost.
            AggregationAvailable?.Invoke(this, new TransferMessageAggregationEventArgs(this.batchedList.ToImmutableArray()));

            // Clear the items.
            this.batchedList.Clear();
        }

        /// <summary>
        /// Event handler for when the timer expires.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.SendAggregation();
        }

        /// <summary>
        /// Dispose the <see cref="TransferMessageAggregator"/> and release any resources.
        /// </summary>
        public void Dispose()
        {
            // After this call, Start and Stop cannot be used, because the timer field is null.
            this.timer.Dispose();
            this.timer = null;
        }
    }
}
