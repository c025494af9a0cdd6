/*
 * Tracks whether storage usage is enforced on the account and reflects each change in the tray
 * icon and to StatusChanged subscribers. A User object, a plain flag, or a disk-space query
 * through the client given to SetMeldaRixClient all feed the boolean overload, which acts only
 * when the value changes. The warning dialog is shown separately, through the UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ApiWrapper;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Services.AccountStorageEnforcement
{
    public class AccountStorageEnforcementService : IAccountStorageEnforcementService
    {
        private static readonly string LogTag = "[AccountStorageEnforcementService]";
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly ILogger logger;
        private ISfWindowsMeldaRixClient meldaRixClient;

        /// <summary>
        /// Starts false, so a first update with false raises no event and sends no tray message.
        /// </summary>
        public bool IsAccountStorageEnforcement { get; private set; } = false;
        public event EventHandler StatusChanged;

        public AccountStorageEnforcementService(IMessenger messenger, IUIDispatcherService dispatcherService, ILogger logger)
        {
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.logger = logger;
        }

        public void ShowWarningMessageDialog()
        {
            // The window is created inside the dispatched delegate, so it is built on the
            // dispatcher's thread; ShowDialog keeps that delegate running until the dialog closes.
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                AccountStorageEnforcementDialog window = new AccountStorageEnforcementDialog()
                {
                    Topmost = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                window.ShowDialog();
            });
        }

        public void UpdateAccountStorageEnforcementStatus(bool isAccountStorageLimitExceeded)
        {
            // Acts only on a flip: false then true sets the tray state once, and a second true is
            // ignored, so no duplicate event or message is sent.
            if (isAccountStorageLimitExceeded != this.IsAccountStorageEnforcement)
            {
                this.IsAccountStorageEnforcement = isAccountStorageLimitExceeded;
                logger.Info($"{LogTag}, account storage limit is exceeded");
                // Raised after the property is updated, so handlers read the new value.
                StatusChanged?.Invoke(this, EventArgs.Empty);
                if (isAccountStorageLimitExceeded)
                {
                    // Set and unset use the same icon state, so clearing removes exactly the state
                    // added here.
                    SetSystemTrayIconStateMessage setTrayIconMessage = new SetSystemTrayIconStateMessage(SFIconState.AccountStorageEnforcement);
                    messenger.Send(setTrayIconMessage);
                }
                else
                {
                    UnsetSystemTrayIconStateMessage resetTrayIconMessage = new UnsetSystemTrayIconStateMessage(SFIconState.AccountStorageEnforcement);
                    messenger.Send(resetTrayIconMessage);
                }
            }
        }

        public void UpdateAccountStorageEnforcementStatus(User user)
        {
            // Missing user, account or disk-space data leaves the current status unchanged rather
            // than clearing it.
            if (user?.Account?.DiskSpace == null)
            {
                return;
            }

            // A null EnforceStorageUsage counts as not enforced, so it can clear an earlier true.
            UpdateAccountStorageEnforcementStatus(user.Account.DiskSpace.EnforceStorageUsage ?? false);
        }

        public async Task<bool> GetAccountStorageEnforcementFromAPI()
        {
            // SetMeldaRixClient must be called before this; until then meldaRixClient is null.
            DiskSpace disk = await meldaRixClient.Accounts.GetDiskSpace().ExecuteAsync();
            UpdateAccountStorageEnforcementStatus(disk.EnforceStorageUsage ?? false);
            // Returns the property after the update, which equals the fetched flag with null read
            // as false.
            return this.IsAccountStorageEnforcement;
        }

        public void SetMeldaRixClient(ISfWindowsMeldaRixClient client)
        {
            this.meldaRixClient = client;
        }
    }
}
