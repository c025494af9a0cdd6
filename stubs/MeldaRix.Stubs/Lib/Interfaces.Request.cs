// Stand-in for the product's shared client interfaces (MeldaRix.Client.Interfaces.Request), which are not in this repo.
using System;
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
