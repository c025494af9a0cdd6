/*
 * A context-menu command whose work runs asynchronously through Execute.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public interface IContextMenuAction
    {
        Task Execute();
    }
}
