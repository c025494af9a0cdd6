// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.ENS), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.ENS
{
    /// <summary>The subscription to the event notification service.</summary>
    public interface IEnsSubscriber
    {
        /// <summary>Drops the current subscription and subscribes again.</summary>
        Task Reset();
    }

    /// <summary>Counts its subscriptions; a reset starts a new one.</summary>
    public class EnsSubscriber : IEnsSubscriber
    {
        public int SubscriptionCount { get; private set; }

        public Task Reset()
        {
            SubscriptionCount++;
            return Task.CompletedTask;
        }
    }

    /// <summary>Receives the event notifications of the subscription; created once the user is signed in.</summary>
    public class EnsEventReceiver
    {
        public EnsEventReceiver(IEnsSubscriber subscriber)
        {
            Subscriber = subscriber;
        }

        public IEnsSubscriber Subscriber { get; }
    }
}
