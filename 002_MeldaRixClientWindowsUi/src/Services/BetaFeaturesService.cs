/*
 * Keeps the locally stored admin beta-features flag in line with the account preference on the
 * server, polling on a timer that starts in the constructor. If the admin flag goes from on to off
 * while the user had beta features on, the user flag is also cleared and
 * BetaFeaturesAdminSettingDisabled is raised. The user's own choice is stored through
 * SaveUserSetting. Both flags are read back from the settings provider.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Settings;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class BetaFeaturesService : IBetaFeaturesService
    {
        private readonly IMeldaRixClient sfClient;
        private readonly ILogger logger;
        private readonly ISettingsProvider settingsProvider;
        private readonly IUserConnectionService userConnectionService;
        private readonly double pollingIntervalInMs;
        private const string LogTag = "[BetaFeaturesService]";

        private Timer timer;
        public event EventHandler BetaFeaturesAdminSettingDisabled;

        public BetaFeaturesService(
            IMeldaRixClient sfClient,
            ILogger logger,
            ISettingsProvider settingsProvider,
            IBetaFeaturesSettings betaFeaturesSettings,
            IUserConnectionService userConnectionService)
        {
            this.sfClient = sfClient;
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.userConnectionService = userConnectionService;
            pollingIntervalInMs = betaFeaturesSettings.PollingIntervalInMs;
            // Polling begins as soon as the object is built, with no separate start call.
            SetTimer();
        }

        /// <summary>
        /// Does nothing while the user is disconnected. If the server value can't be read (null),
        /// the stored value is kept and nothing changes. Otherwise the stored value is overwritten
        /// and saved only when it differs. For example, stored true and server false with the user
        /// flag on: admin is saved as false, then DisableBetaFeatures clears the user flag. Stored
        /// false and server true: only the admin flag is saved.
        /// </summary>
        public async Task ApplyUpdatedAdminSettingIfNeeded()
        {
            if (!userConnectionService.IsUserConnected)
            {
                return;
            }

            var existingSetting = IsBetaFeaturesEnabledByAdmin();
            logger.Info($"{LogTag} BetaFeatures stored admin setting is {existingSetting}");

            bool accountSetting = existingSetting;
            var accountSettingInput = await GetBetaFeatureAccountPreference();

            if (accountSettingInput.HasValue)
            {
                accountSetting = accountSettingInput.Value;
                logger.Info($"{LogTag} BetaFeatures current admin setting is {accountSetting}");
            }
            else
            {
                logger.Info($"{LogTag} BetaFeatures account admin setting is unset, using existing setting");
            }

            if (existingSetting != accountSetting)
            {
                settingsProvider.BetaFeaturesEnabledByAdmin = accountSetting;
                settingsProvider.Save();

                if (ShouldDisableBetaFeatures(existingSetting, accountSetting))
                {
                    DisableBetaFeatures();
                }
            }
        }

        /// <summary>
        /// Clearing is needed only on a true-to-false change while the user flag is on; any other
        /// combination leaves the user flag alone.
        /// </summary>
        private bool ShouldDisableBetaFeatures(bool existingSetting, bool accountSetting)
            => existingSetting && !accountSetting && IsBetaFeaturesEnabledByUser();

        public void SaveUserSetting(bool enableBetaFeatures)
        {
            settingsProvider.BetaFeaturesEnabledByUser = enableBetaFeatures;
            settingsProvider.Save();
        }

        public bool IsBetaFeaturesEnabledByUser()
            => settingsProvider.BetaFeaturesEnabledByUser;

        public bool IsBetaFeaturesEnabledByAdmin()
            => settingsProvider.BetaFeaturesEnabledByAdmin;

        private void DisableBetaFeatures()
        {
            logger.Info($"{LogTag} BetaFeatures previously enabled by admin and disabled now");
            settingsProvider.BetaFeaturesEnabledByUser = false;
            settingsProvider.Save();
            // Raised after the save, so handlers read the already cleared user flag.
            BetaFeaturesAdminSettingDisabled?.Invoke(this, EventArgs.Empty);
        }

        private void SetTimer()
        {
            // AutoReset repeats the Elapsed event every interval until the timer is disabled, and
            // Elapsed is raised on a thread-pool thread, not the UI thread.
            timer = new Timer(pollingIntervalInMs);
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Elapsed += Timer_elapsed;
        }

        private void Timer_elapsed(object sender, ElapsedEventArgs e)
            => ApplyUpdatedAdminSettingIfNeeded().Forget();

        /// <summary>
        /// The items request is awaited first and its result is discarded; if it or the preferences
        /// call throws, the error is logged and null means "unknown" to the caller.
        /// </summary>
        private async Task<bool?> GetBetaFeatureAccountPreference()
        {
            try
            {
                await sfClient.Items.Get(sfClient.Items.GetEntityUriFromId("top")).ExecuteAsync();
                var accountPreference = await sfClient.Accounts.GetPreferences().ExecuteAsync();
                return accountPreference.EnableObrotroFilesBetaFeatures;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Unable to fetch AccountPreferences");
                return null;
            }
        }
    }
}
