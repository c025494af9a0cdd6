/*
 * Shows and closes conflict resolution windows for each remote action. The IfNotPresent variant
 * avoids opening a second window for an action that already has one.
 */
#region

using MeldaRix.Client.Windows.Cbfs.RemoteAction;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public interface IConflictResolutionWindowManager
    {
        void ShowResolutionWindow(IRemoteAction remoteAction);

        void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction);

        void CloseResolutionWindow(IRemoteAction remoteAction);
    }
}
