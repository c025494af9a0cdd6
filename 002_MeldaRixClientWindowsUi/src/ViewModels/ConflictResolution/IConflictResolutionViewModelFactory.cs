/*
 * Declares building a conflict-resolution view model for a conflicted IRemoteAction.
 */
using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution {
    public interface IConflictResolutionViewModelFactory {
        ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction);
    }
}
