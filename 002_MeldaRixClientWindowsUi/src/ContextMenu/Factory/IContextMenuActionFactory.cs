/*
 * Builds every kind of context-menu action, each returned as an IContextMenuAction that runs
 * later. Its signatures repeat those of the narrower transfer, check-in/check-out, sync and share
 * factories without inheriting them. GetUnifiedRequestAction takes the same Folder that
 * IRequestActionFactory.GetRequestAction takes.
 */
#region

using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface IContextMenuActionFactory
    {
        IContextMenuAction GetUpload(IFileSystemFolderBase destination);

        IContextMenuAction GetDownload(IFileSystemFolderBase parent, ImmutableArray<IFileSystemItemBase> itemsToDownload);

        /// <summary>
        /// Takes an API File model, not the local FileSystemFile that the check-in and check-out
        /// methods use.
        /// </summary>
        IContextMenuAction GetInitiateWorkflow(File file);

        IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard);

        IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut);
        IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut);
        IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn);

        IContextMenuAction GetOpenOriginalLocationAction(Item item);

        /// <summary>
        /// Sync and unsync each build one action for the whole batch of items.
        /// </summary>
        IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items);

        IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items);

        IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare, bool fromDashboard);

        IContextMenuAction GetResolveAction(IFileSystemItem item);

        IContextMenuAction GetUnifiedRequestAction(Folder folder);
    }
}
