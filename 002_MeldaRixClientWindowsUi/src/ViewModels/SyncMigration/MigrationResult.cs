/*
 * Lists the migration outcomes; Success comes first, so it is the default value zero.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    public enum MigrationResult
    {
        Success,
        GenericError,
        NetworkError,
        SyncUninstallError,
        PendingActions,
        LowDiskspaceError,
        FailedToMoveSyncRoot,
    }
}
