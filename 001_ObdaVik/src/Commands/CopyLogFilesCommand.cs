/*
 * Copies the service's log files into the local application data folder of the client connected on
 * the named pipe. It impersonates that client only long enough to resolve the folder path, then
 * performs the copy through the logger service once impersonation has ended. Failures are returned
 * as a CommandResponse carrying an exception rather than thrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Serilog;
using ObdaVik.Logger;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace ObdaVik.Commands
{
    public class CopyLogFilesCommand : ICommand
    {
        private readonly ILogger logger;
        private readonly ILoggerService loggerService;
        private static readonly string LogTag = "[CopyLogFilesCommand]";

        public CopyLogFilesCommand(ILogger logger, ILoggerService loggerService)
        {
            this.logger = logger;
            this.loggerService = loggerService;
        }

        public async Task<CommandResponse> Execute(uint callerSessionId, NamedPipeServerStream pipeServerStream, TextWriter writer)
        {
            try
            {
                var impersonatedUserLocalAppDataDirPath = string.Empty;
                // RunAsClient runs the delegate synchronously under the pipe client's identity, so
                // GetFolderPath yields that user's folder rather than the service account's. The
                // closure writes the result into the local variable.
                pipeServerStream.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    try
                    {
                        impersonatedUserLocalAppDataDirPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    }
                    catch (Exception exception)
                    {
                        // Errors here are logged and swallowed. The path then stays empty, and the
                        // check below turns that into an error response.
                        logger.Error(exception, $"{LogTag} Exception while fetching impersonation username");
                    }
                }));

                // RunAsClient has already reverted, so the copy runs under the service's own
                // identity.
                if (!string.IsNullOrEmpty(impersonatedUserLocalAppDataDirPath))
                {
                    await loggerService.CopyLogFilesAsync(impersonatedUserLocalAppDataDirPath);
                    return new CommandResponse();
                }

                logger.Error($"{LogTag} Empty impersonation username found! Skipping Windows Service Log files copy.");
                return new CommandResponse(new Exception("Empty impersonation username found!"));
            }
            catch (Exception exception)
            {
                // Catches failures from impersonation or from CopyLogFilesAsync, including its
                // ArgumentNullException for a blank path.
                logger.Error(exception, $"{LogTag} An error occurred while performing a copy of Windows Service log files.");
                return new CommandResponse(exception);
            }
        }
    }
}
