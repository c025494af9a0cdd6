/*
 * Immutable message holding a context menu action and the item view model it starts on, both fixed
 * at construction.
 */
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ContextMenuActionStartMessage
    {
        public SfWindowsItemViewModel ViewModel { get; }

        public ContextMenuAction Action { get; }

        public ContextMenuActionStartMessage(SfWindowsItemViewModel viewModel, ContextMenuAction action)
        {
            ViewModel = viewModel;
            Action = action;
        }
    }
}
