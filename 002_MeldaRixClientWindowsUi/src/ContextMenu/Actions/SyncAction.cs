/*
 * Context-menu action that syncs or unsyncs a batch of file-system items, depending on the reason
 * given at construction. Each item is dispatched by type to the sync service. Explorer is then
 * asked, after a delay, to refresh the folders whose overlay icons may have changed. Execute does
 * its work synchronously and returns a completed task. An unknown item type or reason throws from
 * Execute itself.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Resources;
using SyncReason = MeldaRix.Client.Windows.Models.Enums.SyncReason;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using MeldaRix.Client.Core.Extensions;
    using MeldaRix.Client.Core.Services;

    class SyncAction : ContextMenuActionBase
    {
        private readonly ISyncService syncService;

        private readonly IFileSystemNotifier explorerNotifier;

        private readonly ImmutableArray<IFileSystemItem> items;

        private readonly SyncReason newReason;

        public SyncAction(IPermissionService permissionService, IReportingService reportingService, ISyncService syncService, IFileSystemNotifier explorerNotifier, ImmutableArray<IFileSystemItem> items, SyncReason newReason)
            : base(permissionService, reportingService)
        {
            this.syncService = syncService;
            this.explorerNotifier = explorerNotifier;
            this.items = items;
            this.newReason = newReason;
        }

        /// <summary>
        /// Items are handled one by one in order, so an exception on one item leaves the earlier
        /// items already changed and the later ones untouched.
        /// </summary>
        public override Task Execute()
        {
            foreach (var item in this.items)
            {
                Execute(item);
            }

            return Task.CompletedTask;
        }

        protected override Task<bool> CanExecute() => Task.FromResult(true);

        private void Execute(IFileSystemItem item)
        {
            if (item is FileSystemFile file)
            {
                Execute(file);
            }
            else if (item is FileSystemFolder folder)
            {
                Execute(folder);
            }
            else
            {
                throw new ArgumentException($"Invalid {typeof(IFileSystemItem)} type parameter {nameof(item)}");
            }
        }

        private void Execute(FileSystemFile file)
        {
            if (this.newReason == SyncReason.Sync)
            {
                this.syncService.SyncItem(file);
            }
            else if (this.newReason == SyncReason.Unsynchronized)
            {
                this.syncService.UnsyncItem(file);
            }
            else
            {
                ThrowUnknownSyncReason();
            }

            // Reached only if the sync call didn't throw; for a file, only the listing of its
            // parent folder is refreshed.
            this.RefreshOverlayIcon(file.ParentPath);
        }

        private void Execute(FileSystemFolder folder)
        {
            if (this.newReason == SyncReason.Sync)
            {
                this.syncService.SyncItem(folder);
            }
            else if (this.newReason == SyncReason.Unsynchronized)
            {
                this.syncService.UnsyncItem(folder);
            }
            else
            {
                ThrowUnknownSyncReason();
            }

            // A folder refreshes both its own contents and its parent, where the folder itself is
            // listed.
            this.RefreshOverlayIcon(folder.LocalPath);
            this.RefreshOverlayIcon(folder.ParentPath);
        }

        private void ThrowUnknownSyncReason()
        {
            throw new ArgumentException($"Unexpected {nameof(SyncReason)}: {this.newReason}");
        }

        /// <summary>
        /// The refresh is fire-and-forget: the method returns at once and the notification runs in
        /// a continuation about 1.5 seconds later, outside Execute's control, so its failures never
        /// reach Execute.
        /// </summary>
        private void RefreshOverlayIcon(InternalPath path)
        {
            // Explorer doesn't like folder to be refreshed too quickly after creation
            // So we need a 1.5 seconds delay.
            Task.Delay(TimeSpan.FromSeconds(1.5))
                .ContinueWith(_ => this.explorerNotifier.NotifyFolderContentChange(path))
                .Forget();
        }
    }
}
