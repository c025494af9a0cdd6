/*
 * Wires a small Explorer command path by hand. The API client's store gets a Reports folder under
 * its top folder, and a fresh temp folder is the only mount point. ItemService, RefreshService and
 * InternalActionService share that client and mount point, and they feed ContextMenuActionFactory
 * and ContextMenuActionService. Tests call Actions with paths from PathOf, then inspect
 * SyncService's roots and the Notified list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The Explorer command path built from the client's own classes over the real stand-ins: an
    /// API store with one folder under the top folder, and a drive folder under the temp folder,
    /// each class built here over them with only the parts these commands use.
    /// </summary>
    internal sealed class ExplorerCommandsDrive
    {
        public readonly MeldaRixClient Client = new MeldaRixClient("https://acme.sf-api.example/sf/v3/");
        /// <summary>
        /// Each instance gets its own drive folder, so tests never share files on disk.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mrx-explorer-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly Messenger Messenger = new Messenger();
        public readonly SyncService SyncService = new SyncService();
        /// <summary>
        /// Every file or folder change that the sync actions report is added here, in call order.
        /// </summary>
        public readonly List<InternalPath> Notified = new List<InternalPath>();
        public readonly Folder Reports;
        public readonly ContextMenuActionService Actions;

        public ExplorerCommandsDrive()
        {
            // The store must already hold an item with the id "top"; the new folder is added under
            // it.
            var top = (Folder)Client.Store.FindItem(Client.Store.UriFor("Items", "top"));
            // FileName gives the folder its name on the drive. Info grants view, download and
            // upload, which the permission service below reads from this same client.
            Reports = (Folder)Client.Store.Add(new Folder { Name = "Reports", FileName = "Reports", Children = new List<Item>(), Info = new ItemInfo { CanView = true, CanDownload = true, CanUpload = true } }, top);
            ILogger logger = new DefaultLoggingProvider();
            var mountPoints = new MountPointService(new[] { Root });
            var items = new ItemService(Client, mountPoints);
            var refresh = new RefreshService(Client, mountPoints);
            var internalActions = new InternalActionService(Client, items, refresh, mountPoints);
            // The sync factory reports through Notifier and records sync roots in the shared
            // SyncService, which is what the tests inspect.
            var syncFactory = new SyncActionFactory(new MeldaRix.Client.Windows.Cbfs.Permissions.PermissionService(Client), null, new Notifier(Notified), SyncService);
            var factory = new ContextMenuActionFactory(null, null, null, null, syncFactory, null, null, mountPoints, items, logger, null, null, null, null, null, null);
            // The factory and the service are given the same mountPoints and items, so a path
            // under Root resolves the same way in both.
            Actions = new ContextMenuActionService(null, items, internalActions, mountPoints, null, null, null, logger, null, null, factory, null, Messenger, null, null, null);
        }

        /// <summary>
        /// For example, PathOf("Reports") is Root\Reports, the drive path of the store's Reports
        /// folder.
        /// </summary>
        public MountPointPath PathOf(string name) => new MountPointPath(Path.Combine(Root, name));

        /// <summary>
        /// File and folder notifications go into one list without being told apart.
        /// </summary>
        private sealed class Notifier : IFileSystemNotifier
        {
            private readonly List<InternalPath> notified;

            public Notifier(List<InternalPath> notified) => this.notified = notified;

            public void NotifyFileContentChange(InternalPath path) => notified.Add(path);

            public void NotifyFolderContentChange(InternalPath path) => notified.Add(path);
        }
    }
}
