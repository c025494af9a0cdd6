/*
 * Lists the dashboard states; None comes first, so it is the default.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels {
    public enum DashboardState {
        None,
        Syncing,
        SyncPaused,
        UpToDate,
        UpdatingRecents
    }
}
