/*
 * A lifecycle contract in which Start begins the context-menu service and Stop ends it.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuService
    {
        void Start();
        void Stop();
    }
}
