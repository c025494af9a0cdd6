/*
 * Declares two builders: recoverable error view models built from an IRemoteAction, and
 * unrecoverable ones built from a FailedAction.
 */
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public interface IErrorViewModelFactory
    {
        RecoverableErrorViewModel GetRecoverableErrorViewModel(IRemoteAction recoverableAction);
        UnrecoverableErrorViewModel GetUnrecoverableErrorViewModel(FailedAction unrecoverableAction);
    }
}
