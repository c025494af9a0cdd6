/*
 * Creates the request menu action for one folder, which runs when awaited.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface IRequestActionFactory
    {
        IContextMenuAction GetRequestAction(Folder folder);
    }
}
