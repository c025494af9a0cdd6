/*
 * Queues messages of any type while offline and later returns the stored ones.
 */
#region

using System.Collections.Generic;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services.Reporting
{
    public interface IOfflineErrorLogStore<T>
    {
        void Queue(T message);

        IEnumerable<T> GetOfflineMessages();
    }
}
