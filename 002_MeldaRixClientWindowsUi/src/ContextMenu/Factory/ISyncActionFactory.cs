/*
 * Creates the sync and unsync menu actions, and each call yields one action for a whole batch of
 * file-system items.
 */
#region

using System.Collections.Immutable;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface ISyncActionFactory
    {
        IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items);

        IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items);
    }
}
