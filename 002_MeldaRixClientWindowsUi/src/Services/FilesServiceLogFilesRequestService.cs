/*
 * Sends a copy-log-files command to the files service through the communicator and turns a missing
 * or failed reply into an exception.
 */
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class FilesServiceLogFilesRequestService : IFilesServiceLogFilesRequestService
    {
        private readonly IFilesServiceCommunicator filesServiceCommunicator;

        public FilesServiceLogFilesRequestService(IFilesServiceCommunicator filesServiceCommunicator)
        {
            this.filesServiceCommunicator = filesServiceCommunicator;
        }

        public async Task RequestLogFilesCopy()
        {
            var request = new Models.Types.ServiceCommands.CopyLogFilesRequest();
            var result = await filesServiceCommunicator.SendCommand(request);
            // A null reply throws with the fixed message and no inner exception, while an Error
            // reply carries its own message and exception; every other result counts as success.
            if (result == null || result.Result == Models.Types.ServiceCommands.CommandResult.Error)
            {
                throw new System.Exception(result?.ErrorMessage ?? "Service call for copy log files failed", result?.Exception);
            }
        }
    }
}
