/*
 * A callback that is told which session event occurred, such as logoff or shutdown.
 */
#region

using MeldaRix.Client.Windows.Ui.Enums;

#endregion

namespace MeldaRix.Client.Windows.Ui.Interop
{
    public delegate void SessionEventHandler(SessionEvents evt);

}
