/*
 * Runs the service's IPC server as a task that takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObdaVik.Services
{
    public interface IServiceIpcServer
    {
        Task Run(CancellationToken ct);
    }
}
