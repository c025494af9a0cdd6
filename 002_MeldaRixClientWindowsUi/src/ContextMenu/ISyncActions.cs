/*
 * Maps a path sync rule or an item sync state straight to the ContextMenuAction flags it permits.
 */
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface ISyncActions
    {
        ContextMenuAction GetAllowedActions(PathSyncRule itemRule);
        ContextMenuAction GetAllowedActions(SyncState state);
    }
}
