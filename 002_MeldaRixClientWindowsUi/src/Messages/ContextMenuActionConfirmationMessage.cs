/*
 * Immutable message pairing a context menu action with the item view model it concerns and the
 * list of API items it targets, all three set once in the constructor.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ContextMenuActionConfirmationMessage
    {
        public List<Item> Items { get; }

        public  SfWindowsItemViewModel ViewModel { get; }

        public ContextMenuAction Action { get; }

        public ContextMenuActionConfirmationMessage(SfWindowsItemViewModel vm, ContextMenuAction action, List<Item> items)
        {
            Action = action;
            Items = items;
            ViewModel = vm;
        }
    }
}
