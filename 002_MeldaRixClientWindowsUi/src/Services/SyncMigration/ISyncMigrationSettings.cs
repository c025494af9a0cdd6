/*
 * Declares stored migration settings: get and set pairs for state and method, the next prompt time
 * in UTC, the prompt frequency in days, and an exit-on-success flag that can be set, read and
 * cleared.
 */
using System;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncMigrationSettings
    {
        void SetSyncMigrationState(SyncMigrationState syncMigrationState);
        SyncMigrationState GetSyncMigrationState();
        void SetMigrationMethod(MigrationMethod migrationMethod);
        MigrationMethod GetMigrationMethod();
        DateTime GetNextPromptTimeUtc();
        /// <summary>
        /// Takes no argument, so the implementation works out the next prompt time itself.
        /// </summary>
        void SetNextPromptTimeUtc();
        int GetPromptFrequencyDays();
        void SetExitOnSuccess();
        bool GetExitOnSuccess();
        void ClearExitOnSuccess();
    }
}
