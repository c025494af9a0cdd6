/*
 * From the read-only list of selected file system items, returns one ContextMenuAction value
 * rather than a collection.
 */
using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Models.App;
namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuActionBlacklist
    {
        ContextMenuAction GetBlacklistedActions(IReadOnlyList<IFileSystemItem> selectedItems);
    }
}
