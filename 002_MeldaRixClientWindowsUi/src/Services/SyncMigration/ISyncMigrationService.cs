/*
 * Declares synchronous control of sync migration: start and stop, eligibility and prompt checks,
 * dismissing the prompt, starting the migration, restarting in migration mode, and reading the
 * state.
 */
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncMigrationService
    {
        void Start();
        void Stop();
        bool CanMigrate();
        bool CanPromptUserToMigrate();
        void DismissMigrationPrompt();
        void StartMigration();
        void RestartAppInMigrationMode();
        bool IsAppRunningInMigrationMode();
        SyncMigrationState GetSyncMigrationState();
    }
}
