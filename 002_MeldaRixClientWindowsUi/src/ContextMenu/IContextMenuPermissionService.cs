/*
 * Computes the ContextMenuAction flags allowed for one file-system item, or a single flag set for
 * a whole list.
 */
#region

using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Enums;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuPermissionService
    {
        Task<ContextMenuAction> GetAllowedActions(List<IFileSystemItemBase> items);

        Task<ContextMenuAction> GetAllowedActions(IFileSystemItemBase item);
    }
}
