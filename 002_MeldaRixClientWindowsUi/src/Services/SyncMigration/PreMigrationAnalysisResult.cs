/*
 * Lists the possible analysis outcomes; NotSet comes first, so it is the default value zero.
 */
namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public enum PreMigrationAnalysisResult
    {
        NotSet,
        NoError,
        Canceled,
        LowDiskSpaceError,
        NoInternet,
        PendingActions,
        FailedToStopSync,
        GenericError,
        FailedToMoveSyncRoot
    }
}
