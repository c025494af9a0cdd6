/*
 * Contract for a drop target. IsValidDrop screens a drag, then Drop processes the data
 * asynchronously and reports success. DragDropArgs holds the current event.
 */
using System.Threading.Tasks;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IDragDroppable
    {
        string DragAdornerLabel { get; }
        DragEventArgs DragDropArgs { get; set; }
        bool IsValidDrop(DragEventArgs e);
        Task<bool> Drop(IDataObject data);
    }
}
