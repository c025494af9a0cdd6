/*
 * Declares asynchronous StartServices and StopServices operations, both returning Task.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncMigrationModeServiceManager
    {
        Task StartServices();
        Task StopServices();
    }
}
