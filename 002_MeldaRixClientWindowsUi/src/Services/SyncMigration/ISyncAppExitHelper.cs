/*
 * Declares an async close that waits a number of seconds, can be cancelled, and returns a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncAppExitHelper
    {
        Task<bool> Close(int waitSeconds, CancellationToken cancellationToken);
    }
}
