// Stand-in for the client side of the service pipe in the product's sync engine library
// (MeldaRix.Client.Windows.Cbfs.Services), which is not in this repo.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using Newtonsoft.Json;

namespace MeldaRix.Client.Windows.Cbfs.Services
{
    public interface IFilesServiceCommunicator
    {
        Task<CommandResponse> SendCommand(CommandRequest request);
    }

    public class FilesServiceCommunicator : IFilesServiceCommunicator
    {
        private const int ConnectTimeoutMs = 5000;
        private readonly string pipeName;

        public FilesServiceCommunicator(string pipeName = ServicePipe.Name)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Raised for each progress line the service writes before its response.
        /// </summary>
        public event EventHandler<string> ProgressReceived;

        public async Task<CommandResponse> SendCommand(CommandRequest request)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation))
            {
                pipe.Connect(ConnectTimeoutMs);
                var encoding = new UTF8Encoding(false);
                var reader = new StreamReader(pipe, encoding);
                var writer = new StreamWriter(pipe, encoding) { AutoFlush = true };
                await writer.WriteLineAsync(JsonConvert.SerializeObject(request, typeof(CommandRequest), ServicePipe.JsonSettings));

                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (line.StartsWith(ServicePipe.ResponsePrefix, StringComparison.Ordinal))
                    {
                        return JsonConvert.DeserializeObject<CommandResponse>(line.Substring(ServicePipe.ResponsePrefix.Length), ServicePipe.JsonSettings);
                    }

                    ProgressReceived?.Invoke(this, line);
                }

                return new CommandResponse(new IOException("The service closed the pipe without a response"));
            }
        }
    }
}
