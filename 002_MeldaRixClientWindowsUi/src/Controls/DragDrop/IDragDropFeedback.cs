/*
 * Callbacks a control receives when a drag enters it, leaves it or drops on it.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    public interface IDragDropFeedback
    {
        void OnDragEnter();

        void OnDragLeave();

        void OnDrop();
    }
}
