/*
 * Persists the sync migration state, chosen method, next prompt time and an exit-on-success flag
 * in a key-value settings store, and reads the prompt interval from app configuration. Each setter
 * writes its key and saves the store straight away. Each getter returns a fallback (NotSet,
 * default(DateTime) or false) when TryGetValue finds no usable value. The next prompt time is
 * computed here from the current UTC time plus the prompt frequency, so callers only trigger the
 * update.
 */
namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
    using MeldaRix.Client.Windows.Ui.Settings;
    using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
    using System;

    /// <inheritdoc />
    public class SyncMigrationSettings : ISyncMigrationSettings
    {
        /// <summary>
        /// Serves both as the fallback when the config key is missing and as the replacement for a
        /// non-positive configured value.
        /// </summary>
        private const int DefaultPromptFrequencyDays = 7;
        private const string SyncMigrationPromptFrequencyKey = "SyncMigrationPromptFrequencyDays";

        private const string NextPromptTimeUtcKey = "NextPromptTimeUtc";
        private const string MigrationMethodKey = "MigrationMethod";
        private const string MigrationStateKey = "MigrationState";
        private const string ExitOnSuccess = "MigrationExitOnSuccess";
        private static readonly string LogTag = "[SyncMigrationSettings]";

        private readonly ISettingsProvider settingsProvider;
        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncMigrationSettings"/> class.
        /// </summary>
        public SyncMigrationSettings(ISettingsProvider settingsProvider, IAppConfigSettingsProvider appConfigSettingsProvider, ILogger logger)
        {
            this.settingsProvider = settingsProvider;
            this.appConfigSettingsProvider = appConfigSettingsProvider;
            this.logger = logger;
        }

        /// <inheritdoc />
        public void SetSyncMigrationState(SyncMigrationState syncMigrationState)
        {
            this.settingsProvider[MigrationStateKey] = syncMigrationState;
            this.settingsProvider.Save();
        }

        /// <inheritdoc />
        public SyncMigrationState GetSyncMigrationState()
        {
            if (this.settingsProvider.TryGetValue(MigrationStateKey, out SyncMigrationState state))
            {
                return state;
            }

            return SyncMigrationState.NotSet;
        }

        /// <inheritdoc />
        public void SetMigrationMethod(MigrationMethod migrationMethod)
        {
            this.settingsProvider[MigrationMethodKey] = migrationMethod;
            this.settingsProvider.Save();
        }

        /// <inheritdoc />
        public MigrationMethod GetMigrationMethod()
        {
            if (this.settingsProvider.TryGetValue(MigrationMethodKey, out MigrationMethod method))
            {
                return method;
            }

            return MigrationMethod.NotSet;
        }

        /// <inheritdoc />
        public DateTime GetNextPromptTimeUtc()
        {
            if (this.settingsProvider.TryGetValue(NextPromptTimeUtcKey, out DateTime nextPromptTimeUtc))
            {
                return nextPromptTimeUtc;
            }

            // default(DateTime) is DateTime.MinValue, so an unset time compares as already past;
            // SyncMigrationService uses this to prompt as soon as the setup is first eligible.
            return default(DateTime);
        }

        /// <inheritdoc />
        public void SetNextPromptTimeUtc()
        {
            int promptFrequencyDays = this.GetPromptFrequencyDays();

            this.logger.Info($"{LogTag} Prompt frequency days: {promptFrequencyDays}");

            // Example: with 7 days and a current time of noon UTC, the stored value is noon UTC
            // seven days later. The value is UTC, which matches the DateTime.UtcNow comparisons
            // made by SyncMigrationService.
            this.settingsProvider[NextPromptTimeUtcKey] = DateTime.UtcNow.AddDays(promptFrequencyDays);
            this.settingsProvider.Save();
        }

        /// <inheritdoc />
        public int GetPromptFrequencyDays()
        {
            int promptFrequencyDays = this.appConfigSettingsProvider.GetValueOrDefault(SyncMigrationPromptFrequencyKey, DefaultPromptFrequencyDays);

            // Zero or negative config values fall back to 7, so a configured 0 or -3 yields 7 and
            // the stored next prompt time always lies in the future.
            if (promptFrequencyDays > 0)
            {
                return promptFrequencyDays;
            }

            return DefaultPromptFrequencyDays;
        }

        /// <inheritdoc />
        public void SetExitOnSuccess()
        {
            this.logger.Info($"{LogTag} Setting Migration Exit On Success to true");

            this.settingsProvider[ExitOnSuccess] = true;
            this.settingsProvider.Save();
        }

        /// <inheritdoc />
        public bool GetExitOnSuccess()
        {
            if (this.settingsProvider.TryGetValue(ExitOnSuccess, out bool value))
            {
                return value;
            }

            return false;
        }

        /// <inheritdoc />
        public void ClearExitOnSuccess()
        {
            // Save runs only when Remove reports that the key existed, so clearing a flag that was
            // never set writes nothing.
            if (this.settingsProvider.Remove(ExitOnSuccess))
            {
                this.settingsProvider.Save();
            }
        }
    }
}
