/*
 * Builds the check-in, check-out and discard-check-out menu actions for a single local file.
 * Check-out comes in a prompting form and a silent form. Each result runs only when its Execute is
 * awaited.
 */
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface ICheckinCheckoutActionFactory
    {
        IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard);
        IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut);
        IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut);
        IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn);
    }
}
