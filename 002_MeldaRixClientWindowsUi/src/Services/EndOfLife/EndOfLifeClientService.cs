/*
 * Checks whether the running build is flagged end of life and, if so, switches the app into a
 * blocked state. CheckEndOfLife reads the executing assembly's version and asks IEndOfLifeClient
 * for a flag under the fixed product key "SFWindows". On a true flag it builds a user message and
 * calls SetClientAsEndOfLife. That method sets IsClientEndOfLife, forces the connection service
 * into simulated offline mode, and sends a message plus a system tray notification whose action is
 * OpenUpgradePage. It then raises StatusChanged. Nothing in this class sets IsClientEndOfLife back
 * to false.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Messages;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Services.EndOfLife
{
    public class EndOfLifeClientService : IEndOfLifeClientService
    {
        private static readonly string LogTag = $"[{nameof(EndOfLifeClientService)}]";
        /// <summary>
        /// Used twice: formatted into the blocked-version message and opened by OpenUpgradePage, so
        /// both always point at the same page.
        /// </summary>
        private const string UpgradePageUrl = "https://docs.example/desktop-app/windows";

        private readonly IMessenger messenger;
        private readonly IConnectionService connectionService;
        private readonly ILogger logger;
        private readonly IEndOfLifeClient endOfLifeClient;

        public event EventHandler StatusChanged;
        
        public bool IsClientEndOfLife { get; private set; }

        public EndOfLifeClientService(IMessenger messenger, IConnectionService connectionService, ILogger logger,
            IEndOfLifeClient endOfLifeClient)
        {
            this.messenger = messenger;
            this.connectionService = connectionService;
            this.logger = logger;
            this.endOfLifeClient = endOfLifeClient;
        }

        public void SetClientAsEndOfLife(string message)
        {
            this.logger.Info($"{LogTag} Marking client as end of life: {message}");
            this.IsClientEndOfLife = true;
            // Setting this makes the connection service behave as offline; what that stops is
            // decided by the connection service.
            this.connectionService.SimulateOfflineMode = true;
            this.messenger.Send(new VersionEndOfLifeMessage(message));
            // The tray notification receives OpenUpgradePage as its action, so clicking it opens
            // the same page named in the message.
            this.messenger.Send(new ShowSystemTrayMessage(AppResources.EndOfLife_ClickHereToDownload,
                AppResources.EndOfLife_Title_UnsupportedVersion, this.OpenUpgradePage));
            // Raised only after the flag, offline mode and messages are in place, so handlers
            // already see IsClientEndOfLife as true.
            this.StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task<(bool isEOL, string message)> CheckEndOfLife()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var message = string.Empty;
            var isEOL = await this.endOfLifeClient.GetEOLFlag("SFWindows", version);
            if (isEOL)
            {
                // The resource format receives the product key, the version and the upgrade page,
                // in that order.
                message = string.Format(AppResources.ErrToolVersionBlocked, "SFWindows", version, UpgradePageUrl);
                this.logger.Info("This client has reached its end of life and needs to be upgraded");
                this.SetClientAsEndOfLife(message);
            }
            // When the flag is false the result is (false, empty string) and no state changes.
            return (isEOL, message);
        }

        public void OpenUpgradePage()
        {
            // A URL cannot be started as an executable. Shell execution hands it to the system's
            // registered handler for the link.
            Process.Start(new ProcessStartInfo(UpgradePageUrl) { UseShellExecute = true });
        }
    }
}
