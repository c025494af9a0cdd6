/*
 * Runs an upload from this computer into one drive folder. Execute first checks upload permission
 * on the destination, then opens the file picker on the UI thread and stores the chosen paths in
 * selectedFiles. It then calls the base class's TransferItems. The overrides read the shared
 * selectedFiles list back: GetItemsToTransfer returns it, and Transfer queues each path for the
 * destination folder's url. Execute must therefore run before those overrides, or they see an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    ///     Uploads files that the user picks on this computer into one folder of the drive.
    /// </summary>
    public class UploadAction : TransferAction
    {
        private readonly ITransferQueue transferQueue;
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFileSystemFolderBase destination;
        /// <summary>
        /// Starts empty, so an override that runs before a pick sees no files, and Transfer returns
        /// at its Any check. Each pick replaces the list rather than adding to it.
        /// </summary>
        private List<string> selectedFiles = new List<string>();

        public UploadAction(IPermissionService permissionService, IReportingService reportingService, ITransferQueue transferQueue,
                            IMeldaRixDriveService meldaRixDriveService, IInternalActionService internalActionService,
                            IFilesSelectHelper filesSelectHelper, IUIDispatcherService dispatcherService, IActionService actionService,
                            IMountPointService mountPointService, IItemService itemService, ILogger logger, IMessenger messenger,
                            IFileSystemFolderBase destination)
            : base(permissionService, reportingService, messenger, internalActionService, actionService, mountPointService, itemService, logger)
        {
            this.transferQueue = transferQueue;
            this.filesSelectHelper = filesSelectHelper;
            this.dispatcherService = dispatcherService;
            this.destination = destination;
        }

        #region Overrides

        /// <summary>
        /// The user needs upload permission on the destination folder. Only the two folder types
        /// of the drive can receive an upload.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            // A destination of neither folder type, null included, falls through to false, so
            // Execute logs and stops.
            if (destination is FileSystemFolder folder)
            {
                return await permissionService.CanUpload(folder);
            }

            if (destination is FileSystemOakwoodFolder oakwoodFolder)
            {
                return await permissionService.CanUpload(oakwoodFolder);
            }

            return false;
        }

        public override async Task Execute()
        {
            // The permission check runs before the picker opens, so a refused user never gets to
            // choose files.
            if (!await CanExecute())
            {
                logger.Info($"Upload to {destination?.FileName} is not allowed");
                return;
            }

            // The file picker needs the UI thread. The chosen files are kept in a field, because
            // GetItemsToTransfer and Transfer read them later.
            dispatcherService.CheckBeginInvokeOnUI(async () =>
                                                   {
                                                       // A null selection is treated like a cancelled
                                                       // picker, so the list from any earlier pick stays as
                                                       // it was.
                                                       if (!filesSelectHelper.TryGetFilesSelection(AppResources.UploadFilter_AllFiles, out IEnumerable<string> files)
                                                           || files == null)
                                                       {
                                                           // Cancelled: nothing is uploaded.
                                                           return;
                                                       }

                                                       // ToList copies the picker's result once, so the
                                                       // later Count and foreach read a fixed list and
                                                       // never enumerate the picker's sequence again.
                                                       selectedFiles = files.ToList();
                                                       // Execute does not await this lambda, so its own
                                                       // Task can finish before any file is queued.
                                                       await TransferItems();
                                                   });
        }

        protected override Task<IEnumerable<string>> GetItemsToTransfer()
        {
            return Task.FromResult<IEnumerable<string>>(selectedFiles);
        }

        protected override Task<string> GetDestinationFolder()
        {
            // Gives the destination's local path as text, for the base class to use as the target.
            return Task.FromResult(destination.LocalPath.ToString());
        }

        /// <summary>
        /// Runs when the files are not already on the drive, so the server-side copy of the base
        /// class did not apply. Each file goes into the transfer queue as an external upload.
        /// </summary>
        protected override Task Transfer()
        {
            // The queue needs a cloud url. A destination that passed CanExecute but is not a
            // Folder is logged, and nothing is queued.
            if (!(destination is Folder folder))
            {
                logger.Error($"Upload destination {destination.FileName} is not a cloud folder");
                return Task.CompletedTask;
            }

            if (!selectedFiles.Any())
            {
                return Task.CompletedTask;
            }

            // One message carries the whole count before anything is enqueued. Three picked files
            // send one message with count 3, then make three enqueue calls.
            messenger.Send(new ItemsAddedToQueueMessage(TransferType.ExternalUpload, selectedFiles.Count));

            foreach (var file in selectedFiles)
            {
                // Each local file path is wrapped as a MountPointPath and queued against the
                // folder's url, one entry per file.
                transferQueue.EnqueueExternalUpload(new MountPointPath(file), folder.url);
            }

            logger.Info($"Queued {selectedFiles.Count} files for upload to {folder.Name}");
            return Task.CompletedTask;
        }

        #endregion Overrides
    }
}
