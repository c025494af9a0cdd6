/*
 * Decides when to offer the user a sync migration and starts it, either from a system tray
 * notification or from command-line arguments. Start initializes the item service and runs one
 * prompt check. When prompting is not allowed, a one-shot timer is armed for the stored next
 * prompt time, and when it fires the same check runs again. Dismissing the prompt pushes that time
 * forward and re-arms the timer. Prompt timing, migration method and the exit-on-success flag are
 * all read and written through the sync migration settings.
 */
namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    using System;
    using System.Linq;
    using System.Timers;
    using GalaSoft.MvvmLight.Messaging;
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Client.Core.Extensions;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Windows.Cbfs.SyncMigration;
    using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
    using MeldaRix.Client.Windows.Ui.Helpers;
    using MeldaRix.Client.Windows.Ui.Messages;
    using MeldaRix.Client.Windows.Ui.Resources;
    using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
    using MeldaRix.Client.Windows.Ui.Windows;

    /// <summary>
    /// Sync migration service.
    /// </summary>
    public class SyncMigrationService : ISyncMigrationService
    {
        private readonly IEligibilityValidatorService eligibilityValidatorService;
        private readonly IMessenger messenger;
        private readonly ISyncMigrationItemService syncMigrationItemService;
        private readonly ISyncMigrationSettings syncMigrationSettings;
        private readonly ISfWindowsApp sfWindowsApp;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        private readonly IEnvironmentWrapper environmentWrapper;
        private readonly IUIDispatcherService dispatcherService;
        private readonly ILogger logger;
        /// <summary>
        /// Holds the pending prompt timer; each SetupNotificationTimer call stops and disposes the
        /// earlier instance before assigning a new one.
        /// </summary>
        private Timer notificationTimer;
        private static readonly string LogTag = "[SyncMigrationService]";

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncMigrationService"/> class.
        /// </summary>
        public SyncMigrationService(
                IEligibilityValidatorService eligibilityValidatorService,
                IMessenger messenger,
                ISyncMigrationItemService syncMigrationItemService,
                ISyncMigrationSettings syncMigrationSettings,
                ISfWindowsApp sfWindowsApp,
                ISyncMigrationAnalyticsService syncMigrationAnalyticsService,
                IEnvironmentWrapper environmentWrapper,
                IUIDispatcherService dispatcherService,
                ILogger logger)
        {
            this.eligibilityValidatorService = eligibilityValidatorService;
            this.messenger = messenger;
            this.syncMigrationItemService = syncMigrationItemService;
            this.syncMigrationSettings = syncMigrationSettings;
            this.sfWindowsApp = sfWindowsApp;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.environmentWrapper = environmentWrapper;
            this.dispatcherService = dispatcherService;
            this.logger = logger;
        }

        /// <inheritdoc />
        public void Start()
        {
            this.logger.Info(LogTag + " Starting..");

            this.syncMigrationItemService.Initialize();

            this.ShowPromptNotification();
        }

        /// <inheritdoc />
        public void Stop()
        {
            this.logger.Info(LogTag + " Stopping..");

            this.syncMigrationItemService.Uninitialize();
        }

        /// <inheritdoc />
        public bool CanMigrate()
        {
            // Eligibility is checked against a fixed version and a null second argument; only the
            // Eligible result counts, and any other result is logged and treated as not eligible.
            EligibilityResult result = this.eligibilityValidatorService.CheckMigrationEligibility(new Version("1.0.0.0"), null);
            this.logger.Info($"{LogTag} Eligibility: {result}");
            return result == EligibilityResult.Eligible;
        }

        /// <inheritdoc />
        public bool CanPromptUserToMigrate()
        {
            // The checks return false in this order: the process already runs in migration mode,
            // the setup is not eligible, or item migration is done; only after these is timing
            // considered.
            if (this.IsAppRunningInMigrationMode())
            {
                return false;
            }

            if (!this.CanMigrate())
            {
                return false;
            }

            if (this.syncMigrationSettings.GetSyncMigrationState() == SyncMigrationState.ItemMigrationDone)
            {
                return false;
            }

            // A next prompt time that was never stored reads as DateTime.MinValue, so an eligible
            // setup on a first run prompts at once; after that the prompt waits until the stored
            // time is reached.
            return this.syncMigrationSettings.GetNextPromptTimeUtc() <= DateTime.UtcNow;
        }

        /// <inheritdoc />
        public void DismissMigrationPrompt()
        {
            this.logger.Info(LogTag + " User dimissed the prompt");

            // Stores now plus the prompt frequency (7 days by default) and re-arms the timer for
            // that moment, so a dismissed prompt comes back after the interval.
            this.syncMigrationSettings.SetNextPromptTimeUtc();
            this.SetupNotificationTimer();
        }

        /// <inheritdoc />
        public void StartMigration()
        {
            // The command-line method and exit flag are persisted before the migration window is
            // shown and started.
            this.SetMigrationSettingsFromCommandLine();
            // Called after sign-in from the thread that raised CreateSessionFinished, which may be a
            // pool thread: the window is created on the UI thread, as the other windows are.
            this.dispatcherService.CheckBeginInvokeOnUI(() => WindowManager.Show<SyncMigrationWindow>().StartMigration());
        }

        /// <inheritdoc />
        public void RestartAppInMigrationMode()
        {
            // The new process is started with /migrate-sync, so IsAppRunningInMigrationMode
            // returns true there; the returned task is not awaited.
            this.sfWindowsApp.RestartApp("/migrate-sync").Forget();
        }

        /// <inheritdoc />
        public bool IsAppRunningInMigrationMode()
        {
            // Any argument beginning with /migrate-sync counts, ignoring case, including forms
            // that carry a method such as /migrate-sync:X.
            return this.GetSyncCommandLineArgument() != null;
        }

        /// <inheritdoc />
        public SyncMigrationState GetSyncMigrationState()
        {
            return this.syncMigrationSettings.GetSyncMigrationState();
        }

        private void ShowPromptNotification()
        {
            // When prompting is not allowed, a timer is armed so the check repeats later. When a
            // prompt is shown, no timer is armed here, and the next one is armed only when the
            // user dismisses the prompt.
            if (!this.CanPromptUserToMigrate())
            {
                this.SetupNotificationTimer();
                return;
            }

            this.syncMigrationAnalyticsService.SendNotificationShown();

            // The tray message carries HandleNotificationClicked as its click callback, which
            // records the click in analytics and then starts migration.
            this.messenger.Send(new ShowSystemTrayMessage(
                    AppResources.Notification_SyncTransfer_Message,
                    AppResources.Notification_SyncTransfer_Title,
                    this.HandleNotificationClicked));
        }

        private void HandleNotificationClicked()
        {
            this.syncMigrationAnalyticsService.SendNotificiationClicked();
            this.StartMigration();
        }

        private void SetupNotificationTimer()
        {
            // Stopping and disposing the old timer keeps its pending Elapsed from firing in
            // addition to the new one.
            if (this.notificationTimer != null)
            {
                this.notificationTimer.Stop();
                this.notificationTimer.Dispose();
            }

            DateTime nextPromptTimeUtc = this.syncMigrationSettings.GetNextPromptTimeUtc();

            // A time already in the past is replaced by now plus the frequency, so the wait is
            // measured to a fresh point. For example, the default 7 days gives about 604,800,000
            // ms, well below the int.MaxValue limit of roughly 24.8 days.
            if (nextPromptTimeUtc < DateTime.UtcNow)
            {
                this.syncMigrationSettings.SetNextPromptTimeUtc();

                // Update nextPromptTimeUtc after SetNextPromptTimeUtc
                nextPromptTimeUtc = this.syncMigrationSettings.GetNextPromptTimeUtc();
            }

            TimeSpan timerDuration = nextPromptTimeUtc - DateTime.UtcNow;

            // The timer accepts at most int.MaxValue milliseconds; a capped wait re-arms when it fires.
            this.notificationTimer = new Timer(Math.Min(timerDuration.TotalMilliseconds, int.MaxValue));
            // AutoReset is off, so each firing runs one prompt check, on a thread-pool thread.
            // That check creates the next timer itself whenever it cannot prompt.
            this.notificationTimer.AutoReset = false;
            this.notificationTimer.Elapsed += (sender, args) =>
            {
                this.ShowPromptNotification();
            };

            this.notificationTimer.Start();

            this.logger.Info($"{LogTag} Started notification timer for duration: {timerDuration}");
        }

        private string GetSyncCommandLineArgument()
        {
            // Returns the first matching argument, or null when none starts with /migrate-sync;
            // that null drives both IsAppRunningInMigrationMode and TryParseMigrationMethod.
            return this.environmentWrapper.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("/migrate-sync", StringComparison.OrdinalIgnoreCase));
        }

        private bool HasExitOnSuccessCommandLineArgument()
        {
            return this.environmentWrapper.GetCommandLineArgs()
                .Any(a => a.StartsWith("/exit-on-success", StringComparison.OrdinalIgnoreCase));
        }

        private void SetMigrationSettingsFromCommandLine()
        {
            string syncCommandLineArgument = this.GetSyncCommandLineArgument();

            // The method is stored only when parsing succeeds and yields something other than
            // NotSet; otherwise any method already in settings is left unchanged.
            if (this.TryParseMigrationMethod(syncCommandLineArgument, out ViewModels.SyncMigration.MigrationMethod migrationMethod) && migrationMethod != ViewModels.SyncMigration.MigrationMethod.NotSet)
            {
                this.syncMigrationSettings.SetMigrationMethod(migrationMethod);
                this.logger.Info($"{LogTag} Migration method '{migrationMethod}' selected based on command line");
            }

            // The exit flag is only set here, never cleared, so a stored true stays until
            // ClearExitOnSuccess runs.
            if (this.HasExitOnSuccessCommandLineArgument())
            {
                this.syncMigrationSettings.SetExitOnSuccess();
                this.logger.Info($"{LogTag} Sync migration set to exit automatically on success");
            }
        }

        private bool TryParseMigrationMethod(string argument, out ViewModels.SyncMigration.MigrationMethod method)
        {
            method = ViewModels.SyncMigration.MigrationMethod.NotSet;

            if (argument == null)
            {
                return false;
            }

            // Example: /migrate-sync:X splits into two parts and X is parsed. A bare /migrate-sync
            // gives one part and a value with a second colon gives three, and both return false.
            string[] parts = argument.Split(':');
            if (parts.Length != 2)
            {
                this.logger.Debug($"{LogTag} Migration method not found on command line: {argument}");
                return false;
            }

            // Parsing ignores case, and Enum.TryParse also accepts numeric text; on failure the
            // false result keeps the caller from using the out value.
            if (!Enum.TryParse(parts[1], true, out method))
            {
                this.logger.Error($"{LogTag} Migration command line argument could not be parsed: {argument}");
                return false;
            }

            return true;
        }
    }
}
