/*
 * Single entry point the context menu uses to obtain actions for items. Most calls are handed to
 * one of five narrower factories: share, check-in/checkout, transfer, request and sync. Workflow,
 * open-original-location and resolve-error actions are built here from the services this class
 * holds. Each Get method only creates or fetches an action and none of them runs it, so the caller
 * decides when to execute it. The constructor only stores its dependencies.
 */
using System.Collections.Immutable;
using AutoMapper;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.Services.Share;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// The delegating methods add no logic of their own, so behaviour changes for those actions
    /// belong in the narrower factories.
    /// </summary>
    public class ContextMenuActionFactory : IContextMenuActionFactory
    {
        /// <summary>
        /// The five fields from here are the narrower factories that the delegating methods forward
        /// to.
        /// </summary>
        private readonly IShareActionFactory shareActionFactory;
        private readonly ICheckinCheckoutActionFactory checkinCheckoutActionFactory;
        private readonly ITransferActionFactory transferActionFactory;
        private readonly IRequestActionFactory requestActionFactory;
        private readonly ISyncActionFactory syncActionsFactory;
        /// <summary>
        /// The services from here on are used only by the three actions this class builds directly.
        /// </summary>
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IPathHelper pathHelper;
        private readonly IRemoteItemService remoteItemService;
        private readonly IProcessHelper processHelper;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IUIDispatcherService dispatcherService;

        public ContextMenuActionFactory(IShareActionFactory shareActionFactory,
            ICheckinCheckoutActionFactory checkinCheckoutActionFactory,
            ITransferActionFactory transferActionFactory,
            IRequestActionFactory requestActionFactory,
            ISyncActionFactory syncActionsFactory,
            IPermissionService permissionService,
            IReportingService reportingService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IPathHelper pathHelper,
            IRemoteItemService remoteItemService,
            IProcessHelper processHelper,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictDetectionService conflictDetectionService,
            IUIDispatcherService dispatcherService)
        {
            this.shareActionFactory = shareActionFactory;
            this.checkinCheckoutActionFactory = checkinCheckoutActionFactory;
            this.transferActionFactory = transferActionFactory;
            this.requestActionFactory = requestActionFactory;
            this.syncActionsFactory = syncActionsFactory;
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.logger = logger;
            this.pathHelper = pathHelper;
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.processHelper = processHelper;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            this.dispatcherService = dispatcherService;
        }
        
        /// <summary>
        /// The upload target is a single destination folder; the transfer factory builds the
        /// action.
        /// </summary>
        public IContextMenuAction GetUpload(IFileSystemFolderBase destination)
        {
            return transferActionFactory.GetUpload(destination);
        }
        
        /// <summary>
        /// The parent folder and the selected items are forwarded unchanged to the transfer
        /// factory.
        /// </summary>
        public IContextMenuAction GetDownload(IFileSystemFolderBase parent, ImmutableArray<IFileSystemItemBase> itemsToDownload)
        {
            return transferActionFactory.GetDownload(parent, itemsToDownload);
        }

        /// <summary>
        /// Built directly; this is the only directly built action that receives the dispatcher
        /// service.
        /// </summary>
        public IContextMenuAction GetInitiateWorkflow(File file)
        {
            return new InitiateWorkflowAction(permissionService, reportingService, dispatcherService, file);
        }
        
        /// <summary>
        /// Discard, both checkout variants and check-in all go to checkinCheckoutActionFactory.
        /// </summary>
        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            return checkinCheckoutActionFactory.GetDiscardCheckOut(fileToDiscard);
        }

        /// <summary>
        /// The prompted and silent checkouts are separate requests to that factory, which decides
        /// how they differ.
        /// </summary>
        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            return checkinCheckoutActionFactory.GetCheckOutWithPrompt(fileToCheckOut);
        }

        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            return checkinCheckoutActionFactory.GetSilentCheckOut(fileToCheckOut);
        }

        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            return checkinCheckoutActionFactory.GetCheckIn(fileToCheckIn);
        }
      
        /// <summary>
        /// Built directly and needs the most services: mount points, item lookup, path helper,
        /// remote items and a process helper, in addition to the item itself.
        /// </summary>
        public IContextMenuAction GetOpenOriginalLocationAction(Item item)
        {
            return new OpenOriginalLocationAction(permissionService, reportingService, logger, mountPointService,
                itemService, pathHelper, remoteItemService, item, processHelper);
        }

        /// <summary>
        /// Sync and unsync both go to the sync factory, which gives each a different target reason.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return syncActionsFactory.GetSyncAction(items);
        }

        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return syncActionsFactory.GetUnsyncAction(items);
        }
        
        /// <summary>
        /// fromDashboard is passed through unchanged, along with the parent folder and the items.
        /// </summary>
        public IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare, bool fromDashboard)
        {
            return shareActionFactory.GetUnifiedShareAction(parentFolder, itemsToShare, fromDashboard);
        }
        
        /// <summary>
        /// Forwards to GetRequestAction on the request factory, which takes the same single folder.
        /// </summary>
        public IContextMenuAction GetUnifiedRequestAction(Folder folder)
        {
            return requestActionFactory.GetRequestAction(folder);
        }

        /// <summary>
        /// Built directly from the item, the conflict window manager and the conflict detection
        /// service, along with the permission, reporting and logging services.
        /// </summary>
        public IContextMenuAction GetResolveAction(IFileSystemItem item)
        {
            return new ResolveErrorAction(item, conflictResolutionWindowManager, conflictDetectionService, permissionService, reportingService, logger);

        }
        
    }
}
