/*
 * Requests an asynchronous copy of the files service's log files.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IFilesServiceLogFilesRequestService
    {
        Task RequestLogFilesCopy();
    }
}
