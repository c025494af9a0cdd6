/*
 * Produces menu entries for dashboard items. Entries for a recent file depend on the
 * allowed-action flags passed in, and a recoverable error gets its own entries.
 */
using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IDashboardItemActionsProvider
    {
        IEnumerable<MenuItemActionViewModel> GetActionsForRecentFile(ContextMenuAction supportedActions, RecentFileViewModel viewModel);
        IEnumerable<MenuItemActionViewModel> GetActionsForRecoverableError(RecoverableErrorViewModel recoverableErrorViewModel);
    }
}
