/*
 * Declares showing and removing a ModalDialog on the primary window.
 */
using MeldaRix.Client.Windows.Ui.Dialogs;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public interface IPrimaryWindow
    {
        void ShowDialog(ModalDialog dialog);
        void RemoveDialog(ModalDialog dialog);
    }
}
