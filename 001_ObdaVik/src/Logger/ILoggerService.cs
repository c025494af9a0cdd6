/*
 * Asynchronously copies the service's log files into a destination path.
 */
using System.Threading.Tasks;

namespace ObdaVik.Logger
{
    public interface ILoggerService
    {
        Task CopyLogFilesAsync(string destinationPath);
    }
}
