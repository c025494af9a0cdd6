/*
 * Creates upload and download menu actions. An upload targets a destination folder. A download
 * takes the parent folder together with the chosen items under it.
 */
#region

using System.Collections.Immutable;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface ITransferActionFactory
    {
        IContextMenuAction GetUpload(IFileSystemFolderBase destination);

        IContextMenuAction GetDownload(IFileSystemFolderBase parent, ImmutableArray<IFileSystemItemBase> itemsToDownload);
    }
}
