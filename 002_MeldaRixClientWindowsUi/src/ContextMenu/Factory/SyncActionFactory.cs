/*
 * Creates sync and unsync actions for a selection of file-system items. Both public methods go
 * through one private builder, which makes a SyncAction from the stored services, the items and a
 * sync reason. Only that reason differs between the two.
 */
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using System.Collections.Immutable;
using SyncReason = MeldaRix.Client.Windows.Models.Enums.SyncReason;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class SyncActionFactory : ISyncActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly ISyncService syncService;

        public SyncActionFactory(IPermissionService permissionService,
            IReportingService reportingService,
            IFileSystemNotifier fileSystemNotifier,
            ISyncService syncService)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.fileSystemNotifier = fileSystemNotifier;
            this.syncService = syncService;
        }
 
        
        /// <summary>
        /// Sync passes SyncReason.Sync as the new reason.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return GetSyncAction(items, SyncReason.Sync);
        }

        /// <summary>
        /// Unsync reuses the same action type and passes SyncReason.Cloud as the new reason.
        /// </summary>
        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return GetSyncAction(items, SyncReason.Cloud);
        }

        private IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items, SyncReason newReason)
        {
            // A new SyncAction is created per call; the items and newReason are its only per-call
            // inputs.
            return new SyncAction(permissionService,reportingService,syncService, fileSystemNotifier, items, newReason);
            
        }
    }
}
