/*
 * The update lifecycle: initialize asynchronously, reinitialize, stop, postpone with
 * RemindMeLater, or install.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IUpdateService
    {
        Task InitAsync();

        void ReInit();

        void Stop();

        void RemindMeLater();

        void InstallUpdate();
    }
}
