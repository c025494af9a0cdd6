/*
 * Serves the service's named pipe. Run creates one pipe instance per client, waits for a
 * connection and hands the connected pipe to HandleClient without awaiting it, so clients are
 * served concurrently. HandleClient reads a single JSON request line, finds the client's session,
 * runs the matching command with a synchronized writer for progress lines, and finishes with one
 * prefixed response line. Cancelling the token ends the listening loop, while clients already
 * connected finish on their own.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using ObdaVik.Commands;
using Serilog;

namespace ObdaVik.Services
{
    /// <summary>
    /// Serves the service's local pipe: one request line per client, progress lines, then the response line.
    /// </summary>
    public class ServiceIpcServer : IServiceIpcServer
    {
        private const string LogPrefix = "[ServiceIpcServer]";
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private readonly ILogger logger;
        private readonly ICommandFactory commandFactory;
        private readonly string pipeName;

        public ServiceIpcServer(ILogger logger, ICommandFactory commandFactory, string pipeName)
        {
            this.logger = logger;
            this.commandFactory = commandFactory;
            this.pipeName = pipeName;
        }

        public async Task Run(CancellationToken ct)
        {
            logger.Information($"{LogPrefix} Listening on pipe {pipeName}");
            while (!ct.IsCancellationRequested)
            {
                var pipe = CreatePipe();
                var connection = pipe.WaitForConnectionAsync(ct);
                // The infinite delay lets cancellation end the wait even when the connection wait
                // does not observe the token.
                await Task.WhenAny(connection, Task.Delay(Timeout.Infinite, ct));
                if (ct.IsCancellationRequested)
                {
                    if (!OnWindows && !connection.IsCompleted)
                    {
                        // Off Windows the wait ignores its cancellation and, while a client of this name is still
                        // being served, takes the next connection, even one meant for a later server: it is ended
                        // with a connection of its own.
                        using (var wake = new NamedPipeClientStream(".", pipeName))
                        {
                            wake.Connect(1000);
                        }
                    }

                    // The instance was never connected, so it is disposed here instead of in
                    // HandleClient.
                    pipe.Dispose();
                    break;
                }

                // Rethrows the error if the connection wait failed, and that error ends Run.
                await connection;
                // Not awaited; HandleClient catches its own errors, so the loop can create the
                // next instance at once.
                HandleClient(pipe).Forget();
            }

            logger.Information($"{LogPrefix} Stopped listening on pipe {pipeName}");
        }

        private NamedPipeServerStream CreatePipe()
        {
            // Signed-in users may connect to the service, which runs as LocalSystem. Pipes off Windows take no ACL and cannot be drained.
            PipeSecurity security = null;
            if (OnWindows)
            {
                security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            }

            // A buffer size of 0 takes the system default. Asynchronous is required for
            // WaitForConnectionAsync to run without blocking.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }

        private async Task HandleClient(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                // UTF-8 without a byte order mark, so the response line does not start with stray
                // bytes ahead of the JSON.
                var encoding = new UTF8Encoding(false);
                var reader = new StreamReader(pipe, encoding);
                // Synchronized so progress lines from event threads and the final line do not
                // interleave. AutoFlush sends each line to the client at once.
                var writer = TextWriter.Synchronized(new StreamWriter(pipe, encoding) { AutoFlush = true });
                CommandResponse response;
                try
                {
                    // Only the first line is read. If the client closes first, the null line makes
                    // deserialization throw, and that becomes an error response.
                    var request = JsonConvert.DeserializeObject<CommandRequest>(await reader.ReadLineAsync(), ServicePipe.JsonSettings);
                    // The client's session id is what lets commands act in the caller's own
                    // session.
                    if (!GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var sessionId))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "GetNamedPipeClientSessionId failed");
                    }

                    logger.Information($"{LogPrefix} {request.CommandType} requested from session {sessionId}");
                    response = await commandFactory.GetCommand(request).Execute(sessionId, pipe, writer);
                }
                catch (Exception e)
                {
                    // Every failure becomes a response, so the client still gets a final line.
                    logger.Error(e, $"{LogPrefix} Could not run the requested command");
                    response = new CommandResponse(e);
                }

                try
                {
                    // The prefix lets the client tell the response apart from progress lines.
                    writer.WriteLine(ServicePipe.ResponsePrefix + JsonConvert.SerializeObject(response, ServicePipe.JsonSettings));
                    if (OnWindows)
                    {
                        // Blocks until the client has read everything, since disposing the pipe
                        // could otherwise discard unread data.
                        pipe.WaitForPipeDrain();
                    }
                }
                catch (Exception e)
                {
                    // The client may already be gone; the pipe is still disposed when the using
                    // block ends.
                    logger.Warning(e, $"{LogPrefix} Could not send the response");
                }
            }
        }

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint clientSessionId);
    }
}
