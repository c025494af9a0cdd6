// Stand-in for the product's change-event channels (MeldaRix.Client.Windows.Util.Event), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Util.Event
{
    /// <summary>
    /// The sending end of a channel: every published value goes to each attached receiver.
    /// </summary>
    public class ChannelEventSource<T>
    {
        private readonly List<ChannelEventReceiver<T>> receivers = new List<ChannelEventReceiver<T>>();

        public void PublishChangeEvent(T value)
        {
            ChannelEventReceiver<T>[] current;
            lock (this.receivers)
            {
                current = this.receivers.ToArray();
            }

            foreach (var receiver in current)
            {
                receiver.Deliver(value);
            }
        }

        internal void Attach(ChannelEventReceiver<T> receiver)
        {
            lock (this.receivers)
            {
                this.receivers.Add(receiver);
            }
        }

        internal void Detach(ChannelEventReceiver<T> receiver)
        {
            lock (this.receivers)
            {
                this.receivers.Remove(receiver);
            }
        }
    }

    /// <summary>
    /// The receiving end of a channel: runs its handler for each value on the given scheduler,
    /// one value after the other in publishing order.
    /// </summary>
    public sealed class ChannelEventReceiver<T> : IDisposable
    {
        private readonly ChannelEventSource<T> source;
        private readonly TaskScheduler scheduler;
        private readonly Func<T, Task> handler;
        private readonly object sync = new object();
        private Task last = Task.CompletedTask;
        private bool disposed;

        public ChannelEventReceiver(ChannelEventSource<T> source, TaskScheduler scheduler, Action<T> handler)
            : this(source, scheduler, WrapAction(handler))
        {
        }

        public ChannelEventReceiver(ChannelEventSource<T> source, TaskScheduler scheduler, Func<T, Task> handler)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.scheduler = scheduler ?? TaskScheduler.Default;
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
            this.source.Attach(this);
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                this.disposed = true;
            }

            this.source.Detach(this);
        }

        internal void Deliver(T value)
        {
            lock (this.sync)
            {
                if (this.disposed)
                {
                    return;
                }

                this.last = this.last.ContinueWith(
                    _ => this.handler(value),
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.None,
                    this.scheduler).Unwrap();
            }
        }

        private static Func<T, Task> WrapAction(Action<T> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            return value =>
            {
                handler(value);
                return Task.CompletedTask;
            };
        }
    }

}
