using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using SyncReason = MeldaRix.Client.Windows.Models.Enums.SyncReason;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Decides which sync or unsync menu options an item may offer.
    /// </summary>
    public class SyncActions : ISyncActions
    {
        private readonly IForcedOfflineSyncDecider forcedSyncDecider;

        public SyncActions(IForcedOfflineSyncDecider forcedSyncDecider)
        {
            this.forcedSyncDecider = forcedSyncDecider;
        }

        /// <summary>
        /// Determines what menu options the user should have in their context menu.
        /// </summary>
        /// <param name="itemRule">The sync rule of the item</param>
        /// <returns>The context menu action the user is entitled to</returns>
        public ContextMenuAction GetAllowedActions(PathSyncRule itemRule)
        {
            // GPO items must be synced to the client.
            if (forcedSyncDecider.IsGpoSyncRule(itemRule))
            {
                return ContextMenuAction.Unspecified;
            }

            // An item from the Cloud reason offers Sync, and an item from the Sync reason offers
            // Unsync. Any other reason offers neither.
            switch (itemRule.Reason)
            {
                case SyncReason.Cloud:
                    return ContextMenuAction.Sync;

                case SyncReason.Sync:
                    return ContextMenuAction.Unsync;

                default:
                    return ContextMenuAction.Unspecified;
            }
        }

        /// <summary>
        /// Only a partially synced state offers both Sync and Unsync. Every other state offers
        /// none.
        /// </summary>
        public ContextMenuAction GetAllowedActions(SyncState state)
        {
            return state switch
            {
                SyncState.PartiallySynced => ContextMenuAction.Sync | ContextMenuAction.Unsync,
                _ => ContextMenuAction.Unspecified
            };
        }
    }
}
