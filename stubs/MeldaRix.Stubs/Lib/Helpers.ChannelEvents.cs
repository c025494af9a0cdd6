// Stand-in for the product's shared client libraries (MeldaRix.Client.Helpers, MeldaRix.Client.Interfaces.Request: channel events), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Interfaces.Request
{
    /// <summary>
    /// Publishes changes of one value to subscribed handlers.
    /// </summary>
    public interface IChannelEventPublisher<T>
    {
        void Subscribe(Action<T> handler);

        void Subscribe(Func<T, Task> handler);

        void Unsubscribe(Action<T> handler);

        void Unsubscribe(Func<T, Task> handler);
    }
}

namespace MeldaRix.Client.Helpers
{
    /// <summary>
    /// Keeps one receiver per subscribed handler; unsubscribing disposes that receiver.
    /// </summary>
    public class ChannelEventSubscriptionManager<T>
    {
        private readonly object gate = new object();
        private readonly Dictionary<Delegate, object> receivers = new Dictionary<Delegate, object>();

        public void Subscribe<TReceiver>(Action<T> handler, Func<Action<T>, TReceiver> createReceiver)
        {
            Add(handler, () => createReceiver(handler));
        }

        public void Subscribe<TReceiver>(Func<T, Task> handler, Func<Func<T, Task>, TReceiver> createReceiver)
        {
            Add(handler, () => createReceiver(handler));
        }

        public void Unsubscribe(Action<T> handler)
        {
            Remove(handler);
        }

        public void Unsubscribe(Func<T, Task> handler)
        {
            Remove(handler);
        }

        private void Add(Delegate handler, Func<object> createReceiver)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (gate)
            {
                if (!receivers.ContainsKey(handler))
                {
                    receivers[handler] = createReceiver();
                }
            }
        }

        private void Remove(Delegate handler)
        {
            object receiver = null;
            lock (gate)
            {
                if (handler != null && receivers.TryGetValue(handler, out receiver))
                {
                    receivers.Remove(handler);
                }
            }

            (receiver as IDisposable)?.Dispose();
        }
    }
}
