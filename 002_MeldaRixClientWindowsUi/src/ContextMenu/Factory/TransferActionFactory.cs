/*
 * Builds upload and download actions for the context menu. The constructor stores fifteen
 * services. GetUpload and GetDownload each create a new action from a subset of those services
 * plus the call's target: a destination folder for uploads, or a parent folder and the selected
 * items for downloads. Both actions receive the same transfer queue, drive service, internal
 * action service, action service, messenger, dispatcher, mount point service, item service and
 * logger held here. Work from either action therefore goes to the one queue instance this factory
 * was given.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Collections.Immutable;
using System.IO.Abstractions;
using MeldaRix.Client.Windows.Ui.Helpers;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class TransferActionFactory : ITransferActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IMeldaRixDriveService meldaRixDriveService;
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly IReportingService reportingService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IInternalActionService internalActionService;
        private readonly ITransferQueue transferQueue;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IFileSystem fileSystem;
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IActionService actionService;
        private readonly IPathLengthUtils pathLengthUtils;

        /// <summary>
        /// Dependencies are only stored; nothing is checked or resolved in the constructor.
        /// </summary>
        public TransferActionFactory(IPermissionService permissionService,
            IMeldaRixDriveService meldaRixDriveService,
            IFolderSelectHelper folderSelectHelper,
            IReportingService reportingService,
            IInternalActionService internalActionService,
            ITransferQueue transferQueue,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IFileSystem fileSystem,
            IActionService actionService,
            IFilesSelectHelper filesSelectHelper,
            IPathLengthUtils pathLengthUtils)
        {
            this.permissionService = permissionService;
            this.meldaRixDriveService = meldaRixDriveService;
            this.folderSelectHelper = folderSelectHelper;
            this.reportingService = reportingService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.internalActionService = internalActionService;
            this.transferQueue = transferQueue;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.itemService = itemService;
            this.actionService = actionService;
            this.filesSelectHelper = filesSelectHelper;
            this.pathLengthUtils = pathLengthUtils;
        }

        /// <summary>
        /// Only the upload action gets filesSelectHelper, and the destination folder is passed as
        /// its last argument.
        /// </summary>
        public IContextMenuAction GetUpload(IFileSystemFolderBase destination)
        {
            return new UploadAction(permissionService, reportingService, transferQueue, meldaRixDriveService, internalActionService, 
                filesSelectHelper, dispatcherService, actionService, mountPointService, itemService, logger, messenger, destination);
        }

        /// <summary>
        /// Only the download action gets folderSelectHelper, fileSystem and pathLengthUtils; its
        /// constructor takes itemsToDownload before parent, the reverse of this method's parameter
        /// order.
        /// </summary>
        public IContextMenuAction GetDownload(IFileSystemFolderBase parent, ImmutableArray<IFileSystemItemBase> itemsToDownload)
        {
            return new DownloadAction(permissionService, reportingService, meldaRixDriveService, itemService, folderSelectHelper, messenger, fileSystem,
                transferQueue, dispatcherService, internalActionService, actionService, mountPointService, logger, pathLengthUtils, itemsToDownload, parent);
        }

    }
}
