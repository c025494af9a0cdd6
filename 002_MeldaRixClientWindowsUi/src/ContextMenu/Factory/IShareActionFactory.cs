/*
 * Creates a single share menu action covering several items under one parent folder, and a flag
 * marks a dashboard origin.
 */
#region

using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public interface IShareActionFactory
    {
        IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare, bool fromDashboard);
    }
}
