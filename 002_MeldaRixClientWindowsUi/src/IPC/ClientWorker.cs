/*
 * Serves one IPC connection on its own thread. After a fixed greeting exchange, it repeatedly
 * receives a JSON request string and passes it to a fresh JsonHandler through HandleJson, then
 * sends the JSON reply back as null-terminated UTF-8. Each request and reply runs inside a
 * reporting scope tagged "ContextMenu". Any failed send or receive, including an ordinary
 * disconnect, ends the loop; the connection is then destroyed and the Listener owner is asked to
 * drop this worker by ConnectionHandle. A malformed request never ends the loop, because
 * HandleJson turns it into an error reply.
 */
using System;
using System.Text;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Interop;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    class ClientWorker
    {
        readonly ILogger logger;
        private static readonly string LogTag = "[ClientWorker]";

        readonly IReportingService reportingService;
        readonly IContextMenuActionHandler contextMenuActionHandler;
        readonly IConnectionService connectionService;
        /// <summary>
        /// The lazy services are handed to each JsonHandler unresolved, so their Value is only
        /// created when a command actually needs that service.
        /// </summary>
        readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
        readonly Lazy<IContextMenuActionService> actionServiceLazy;
        /// <summary>
        /// The Listener that holds this worker; it is told to remove the worker once the connection
        /// is finished.
        /// </summary>
        private Listener owner;
        /// <summary>
        /// Native connection id passed to every WinIpc call, and the key the owner uses to remove
        /// this worker.
        /// </summary>
        public readonly int ConnectionHandle;

        public ClientWorker(int connectionHandle, Listener owner, ILogger logger, IReportingService reportingService, IContextMenuActionHandler contextMenuActionHandler, IConnectionService connectionService, Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy, Lazy<IContextMenuActionService> actionServiceLazy)
        {
            ConnectionHandle = connectionHandle;
            this.owner = owner;
            this.logger = logger;
            this.reportingService = reportingService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
            this.actionServiceLazy = actionServiceLazy;
        }

        /// <summary>
        /// Thread entry point; it returns only after the connection has been destroyed and the
        /// owner has been notified.
        /// </summary>
        public void ThreadMain()
        {
            string json;
            bool login = false;

            // No request is read until the handshake succeeds; login records which of the two
            // accepted replies the client sent.
            if (!ValidateHandShake(ref login))
            {
                logger.Trace(LogTag + " ValidateHandShake failed.");
                // As on the normal loop exit, the connection is destroyed and the owner drops this
                // worker by its handle.
                WindowsIpc.WinIpcDestroy(ConnectionHandle);
                owner.RemoveClientWorker(ConnectionHandle);
                return;
            }

            // The identity token is only logged here, as a diagnostic aid.
            nint pipeHandle = WindowsIpc.WinIpcGetIdentityToken(ConnectionHandle);
            logger.Trace($"{LogTag} NamedPipe handle = {pipeHandle}");
            while (true)
            {
                // The scope is disposed at the end of every iteration, including on break, so each
                // request gets its own scope.
                using (reportingService.PushRequestId("ContextMenu"))
                {
                    json = string.Empty;
                    SfResult err = WindowsIpc.WinIpcReceiveString(ConnectionHandle, out json);
                    // A failed receive is the normal way this loop ends when the client closes the
                    // pipe.
                    if (!ValidateResult(err, LogTag + " WinIpcReceiveString Result:"))
                    {
                        break;
                    }

                    // HandleJson does not throw, so a bad or failing request produces an error
                    // reply and the loop keeps serving.
                    string result = HandleJson(logger, json, contextMenuActionHandler);

                    // Append '\0'
                    byte[] resultBuffer = Encoding.UTF8.GetBytes(result + "\0");

                    // The terminator is counted in the length, e.g. a 40-character ASCII reply is
                    // logged and sent as 41 bytes.
                    logger.Trace($"{LogTag} Sending {resultBuffer.Length} bytes");
                    err = WindowsIpc.WinIpcSend(ConnectionHandle, resultBuffer);
                    if (!ValidateResult(err, LogTag + " WinIpcSend Result:"))
                    {
                        break;
                    }
                }
            }

            // Reached only through break; the cleanup mirrors the handshake failure path above.
            WindowsIpc.WinIpcDestroy(ConnectionHandle);
            owner.RemoveClientWorker(ConnectionHandle);
        }

        /// <summary>
        /// Sends a null-terminated greeting, then requires the client's reply to equal one of two
        /// fixed strings exactly, using an ordinal, case-sensitive comparison. The longer string
        /// sets login to true and the shorter one sets it to false. Any other reply, or a failed
        /// send or receive, returns false and leaves login unchanged.
        /// </summary>
        bool ValidateHandShake(ref bool login)
        {
            // The \0 is encoded into the bytes, so the peer receives a terminated greeting.
            UTF8Encoding encoding = new UTF8Encoding();
            var hostname = encoding.GetBytes("HOST.EXAMPLE\0");
            SfResult result = WindowsIpc.WinIpcSend(ConnectionHandle, hostname);
            if (result != SfResult.SfSuccess)
            {
                logger.Error(LogTag + " ValidateHandShake: Init packet send failed. " + result);
                return false;
            }

            string clientResponse = string.Empty;
            result = WindowsIpc.WinIpcReceiveString(ConnectionHandle, out clientResponse);
            if (result != SfResult.SfSuccess)
            {
                logger.Error(LogTag + " ValidateHandShake: Init Receive packet failed. " + result);
                return false;
            }

            string expectedResponse = "PEER.EXAMPLE";
            if (string.Equals("PEER.EXAMPLE.LOGIN", clientResponse, StringComparison.Ordinal))
            {
                login = true;
            }
            else if (string.Equals(expectedResponse, clientResponse, StringComparison.Ordinal))
            {
                login = false;
            }
            else
            {
                logger.Error(LogTag + " ValidateHandShake: Receive packet failed.");
                // Lengths are logged because strings that differ only in invisible characters,
                // such as a trailing terminator, print alike.
                logger.Error(LogTag + " ValidateHandShake: Expected string = " + expectedResponse + ", length = " + expectedResponse.Length);
                logger.Error(LogTag + " ValidateHandShake: Actual string = " + clientResponse + ", length = " + clientResponse.Length);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for SfSuccess. The two end-of-pipe results are logged at trace level
        /// as an ordinary disconnect, and every other result is logged as an error; the caller
        /// breaks on false either way.
        /// </summary>
        bool ValidateResult(SfResult result, string loggerTag)
        {
            if (result != SfResult.SfSuccess)
            {
                if (result == SfResult.SfError_IpcEnded || result == SfResult.SFError_WindowsPipeEnded)
                {
                    logger.Trace(loggerTag + " Client connection disconnected");
                }
                else
                {
                    logger.Error(LogTag + " Connection failed with client. err = " + result);
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one request into a reply string. Unparseable JSON is caught as JsonException while
        /// constructing JsonHandler and gives an InvalidProtocol reply, as does an empty result
        /// from Run. Any other exception, including one thrown by a command handler inside Run,
        /// gives a BadArgument reply.
        /// </summary>
        internal string HandleJson(ILogger logger, string json, IContextMenuActionHandler contextMenuActionHandler)
        {
            try
            {
                JsonHandler jsonHandler = null;
                try
                {
                    jsonHandler = new JsonHandler(json, logger, contextMenuActionHandler, connectionService, autoConflictResolutionLazy, actionServiceLazy);
                }
                catch (Newtonsoft.Json.JsonException e)
                {
                    logger.Error(e, LogTag + " HandleJson: Invalid JSON.");
                }

                string result = String.Empty;
                // jsonHandler is null here only when parsing failed.
                if (jsonHandler != null)
                    result = jsonHandler.Run();

                if (string.IsNullOrEmpty(result))
                {
                    result = JsonResponseSerializer.FromResult(SfResult.SfError_InvalidProtocol);
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                return JsonResponseSerializer.FromResult(SfResult.SfError_BadArgument);
            }
        }
    }
}
