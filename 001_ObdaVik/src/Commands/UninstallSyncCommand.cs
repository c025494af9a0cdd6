/*
 * Finds every product related to the constant upgrade code and silently uninstalls them one after
 * another. It writes one line per product and builds a "code=exitcode" summary. Any nonzero exit
 * code makes the response a failure that carries the same summary as its Message. An exception is
 * logged and returned as an error response, and products already removed stay removed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using ObdaVik.Services;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace ObdaVik.Commands
{
    /// <summary>
    /// Silently uninstalls every installed product of the sync product's upgrade code.
    /// </summary>
    public class UninstallSyncCommand : ICommand
    {
        /// <summary>
        /// The upgrade code that groups every version of the product, so each installed version is
        /// found.
        /// </summary>
        public const string SyncUpgradeCode = "{6A0F3C52-8D1E-4B7A-9C35-2E41D7B08F19}";

        private readonly ILogger logger;
        private readonly IInstallerService installerService;
        private static readonly string LogTag = "[UninstallSyncCommand]";

        public UninstallSyncCommand(ILogger logger, IInstallerService installerService)
        {
            this.logger = logger;
            this.installerService = installerService;
        }

        public async Task<CommandResponse> Execute(uint callerSessionId, NamedPipeServerStream pipeServerStream, TextWriter writer)
        {
            try
            {
                var productCodes = installerService.GetProductCodes(SyncUpgradeCode);
                logger.Information($"{LogTag} Found {productCodes.Count} product(s) to uninstall");
                var exitCodes = new int[productCodes.Count];
                for (var i = 0; i < productCodes.Count; i++)
                {
                    // Each uninstall is awaited before the next starts, so only one msiexec runs
                    // at a time.
                    exitCodes[i] = await installerService.Uninstall(productCodes[i], true);
                    writer.WriteLine($"Uninstalled {productCodes[i]}: exit code {exitCodes[i]}");
                }

                // Two products with exit codes 0 and 5 give "{A}=0, {B}=5". With no products the
                // message is empty and the response succeeds, because Any finds nothing.
                var message = string.Join(", ", productCodes.Select((code, i) => $"{code}={exitCodes[i]}"));
                if (exitCodes.Any(code => code != 0))
                {
                    return new CommandResponse(new Exception($"Uninstall failed: {message}")) { Message = message };
                }

                return new CommandResponse { Message = message };
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"{LogTag} An error occurred while uninstalling the sync product.");
                return new CommandResponse(exception);
            }
        }
    }
}
