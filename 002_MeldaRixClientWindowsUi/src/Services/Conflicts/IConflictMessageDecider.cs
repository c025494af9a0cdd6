/*
 * Picks the title and message text shown for a conflicted remote action.
 */
using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public interface IConflictMessageDecider
    {
        string GetTitle(IRemoteAction conflictedAction);

        string GetMessage(IRemoteAction conflictedAction);
    }
}
