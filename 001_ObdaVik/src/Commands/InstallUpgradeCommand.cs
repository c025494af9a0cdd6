/*
 * Subscribes to the update service's progress and completion events, asks it to start the update
 * for the caller's session, then waits for completion and writes one final line before returning a
 * response. Progress lines and the completion line take the same lock on the completion source.
 * Once completion is set, no progress line can follow. The handlers are removed in the finally
 * block on every path, including when the update never starts.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Serilog;
using ObdaVik.Enums;
using ObdaVik.Services;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace ObdaVik.Commands
{
    /// <summary>
    /// Downloads and starts the newest allowed installer in the caller's session, reporting progress through the writer.
    /// </summary>
    public class InstallUpgradeCommand : ICommand
    {
        private readonly ILogger logger;
        private readonly IUpdateService updateService;
        private readonly InstallUpgradeRequest request;
        private static readonly string LogTag = "[InstallUpgradeCommand]";

        public InstallUpgradeCommand(ILogger logger, IUpdateService updateService, InstallUpgradeRequest request)
        {
            this.logger = logger;
            this.updateService = updateService;
            this.request = request;
        }

        public async Task<CommandResponse> Execute(uint callerSessionId, NamedPipeServerStream pipeServerStream, TextWriter writer)
        {
            // Turns the completion event into an awaitable task, and also serves as the lock
            // object shared by both writes.
            var installComplete = new TaskCompletionSource<InstallCompleteEventArgs>();
            // The download may still report progress after it has completed: nothing follows the completion line.
            EventHandler<int> onProgress = (sender, percent) =>
            {
                lock (installComplete)
                {
                    if (!installComplete.Task.IsCompleted)
                    {
                        writer.WriteLine($"Progress: {percent}");
                    }
                }
            };
            // TrySetResult keeps the first completion event, so a second one is ignored instead of
            // throwing.
            EventHandler<InstallCompleteEventArgs> onComplete = (sender, args) => installComplete.TrySetResult(args);
            // Subscribing before StartUpdate means events raised while the update is starting are
            // not missed.
            updateService.DownloadProgressChangedEvent += onProgress;
            updateService.InstallCompleteEvent += onComplete;
            try
            {
                var result = updateService.StartUpdate(request.CanaryVersion, callerSessionId);
                logger.Information($"{LogTag} Start update for session {callerSessionId}: {result}");
                // Any result other than Started returns at once without waiting, and the finally
                // block still unsubscribes.
                if (result != StartUpdateResult.Started)
                {
                    return new CommandResponse(new InvalidOperationException($"Update not started: {result}"));
                }

                var complete = await installComplete.Task;
                lock (installComplete)
                {
                    writer.WriteLine($"InstallComplete: {(complete.Success ? "Success" : "Failed")}");
                }
                // A failed install that carries no exception still becomes an error response,
                // through the generic exception.
                return complete.Success ? new CommandResponse() : new CommandResponse(complete.Exception ?? new Exception("Update failed"));
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"{LogTag} An error occurred while starting the update.");
                return new CommandResponse(exception);
            }
            finally
            {
                // The update service outlives this command, so its later events must stop reaching
                // this client's writer.
                updateService.DownloadProgressChangedEvent -= onProgress;
                updateService.InstallCompleteEvent -= onComplete;
            }
        }
    }
}
