/*
 * Downloads selected drive items to a folder the user picks, either outside or inside the drive.
 * Execute checks download permission, then on the UI thread asks for a destination. If that
 * destination maps to a drive folder, it also needs upload permission there. It then hands off to
 * the TransferAction flow through TransferItems. The overrides read destinationPath and filter
 * itemsToDownload through per-file overwrite prompts. Each top-level item is walked recursively:
 * folders are created on disk, and each file is queued on the transfer queue under one root id per
 * top-level item. Paths that are too long are collected and shown together in one dialog.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Exceptions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Windows;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

// ReSharper disable InconsistentNaming

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    ///     Downloads a list of items to a local location.
    /// </summary>
    public class DownloadAction : TransferAction
    {
        private readonly IMeldaRixDriveService meldaRixDriveService;
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly IFileSystem fileSystem;
        private readonly ITransferQueue transferQueue;
        /// <summary>
        /// Not readonly: GetItemsToTransfer replaces it with the subset the user agreed to
        /// overwrite, and Transfer then downloads that subset.
        /// </summary>
        private ImmutableArray<IFileSystemItemBase> itemsToDownload;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IPathLengthUtils pathLengthUtils;
        private readonly IFileSystemFolderBase parent;
        /// <summary>
        /// Set in Execute from the folder picker; the Transfer, GetDestinationFolder and
        /// GetItemsToTransfer overrides all read it afterwards.
        /// </summary>
        private string destinationPath;

        public DownloadAction(IPermissionService permissionService, IReportingService reportingService, IMeldaRixDriveService meldaRixDriveService,
                              IItemService itemService, IFolderSelectHelper folderSelectHelper, IMessenger messenger,
                              IFileSystem fileSystem, ITransferQueue transferQueue, IUIDispatcherService dispatcherService,
                              IInternalActionService internalActionService, IActionService actionService, IMountPointService mountPointService, ILogger logger,
                              IPathLengthUtils pathLengthUtils, ImmutableArray<IFileSystemItemBase> itemsToDownload, IFileSystemFolderBase parent)
            : base(permissionService, reportingService, messenger, internalActionService, actionService, mountPointService, itemService, logger)
        {
            this.meldaRixDriveService = meldaRixDriveService;
            this.folderSelectHelper = folderSelectHelper;
            this.dispatcherService = dispatcherService;
            this.itemsToDownload = itemsToDownload;
            this.fileSystem = fileSystem;
            this.transferQueue = transferQueue;
            this.parent = parent;
            this.pathLengthUtils = pathLengthUtils;
        }

        #region Overrides

        protected override Task<Boolean> CanExecute()
        {
            // Uses the overload for those items only when every item is a FileSystemOakwoodItem.
            // An empty selection also takes this branch, because All is true for no items.
            if (itemsToDownload.All(i => i is FileSystemOakwoodItem))
            {
                return Task.FromResult(permissionService.CanDownload(itemsToDownload.Cast<FileSystemOakwoodItem>()));
            }

            return Task.FromResult(permissionService.CanDownload(itemsToDownload.Cast<Item>(), parent as FileSystemFolder));
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            dispatcherService.CheckBeginInvokeOnUI(async () =>
                                                   {
                                                       destinationPath = GetDestinationPath();
                                                       // Null means the folder picker was cancelled, so
                                                       // nothing happens and no message is shown.
                                                       if (destinationPath == null)
                                                       {
                                                           return;
                                                       }

                                                       // Downloading into a location inside the drive
                                                       // amounts to an upload there, so write permission on
                                                       // that folder is checked first.
                                                       if (!await CanDownloadToDestination(destinationPath))
                                                       {
                                                           var dialog =
                                                               new MessageWindow(AppResources.Message_UnableToDownload_Description)
                                                               {
                                                                   TitleText = AppResources.Message_UnableToDownload_Title,
                                                                   HasCancelButton = false
                                                               };

                                                           dialog.Show();
                                                           return;
                                                       }

                                                       // The permission checks and the destination are
                                                       // settled by this point; TransferItems runs the rest
                                                       // of the transfer flow, which includes the overrides
                                                       // below.
                                                       await TransferItems();
                                                   });
        }

        protected override async Task Transfer() { await DownloadToLocationAsync(destinationPath, itemsToDownload); }

        protected override Task<string> GetDestinationFolder() { return Task.FromResult(destinationPath); }

        protected override async Task<IEnumerable<string>> GetItemsToTransfer()
        {
            // Overwrites the field so the later download uses only the items the user kept.
            // Returns each kept item's local path as a string.
            itemsToDownload = (await GetItemsToBeDownloaded(itemsToDownload, destinationPath)).ToImmutableArray();
            return itemsToDownload.Select(item => item.LocalPath.ToString());
        }

        #endregion Overrides

        #region Private Methods

        private string GetDestinationPath()
        {
            if (!folderSelectHelper.TrySelectFolder(out string destinationPath))
            {
                return null;
            }

            return destinationPath;
        }

        private async Task<Boolean> CanDownloadToDestination(string destinationPath)
        {
            var items = await meldaRixDriveService.GetInternalItemsAsync(new[] { destinationPath });

            if (items.Any())
            {
                var item = items.First();
                if (item is FileSystemFolder folder)
                {
                    return await permissionService.CanUpload(folder);
                }

                if (item is FileSystemOakwoodFolder oakwoodFolder)
                {
                    return await permissionService.CanUpload(oakwoodFolder);
                }

                // The first returned item must be one of the two folder types; any other type is
                // reported as an unexpected derived type by throwing.
                throw new UnexpectedDerivedTypeException(item, typeof(IFileSystemFolderBase));
            }

            return true;
        }

        private async Task DownloadToLocationAsync(string destinationFolderPath, IEnumerable<IFileSystemItemBase> items)
        {
            if (!items.Any())
            {
                return;
            }

            // The count sent is the number of top-level selected items, not of files. For example,
            // a folder with 3 files plus 1 loose file gives a count of 2.
            messenger.Send(new ItemsAddedToQueueMessage(TransferType.ExternalDownload, items.Count()));

            foreach (var item in items)
            {
                // One new GUID in hyphenated "D" format per top-level item. Every file queued
                // beneath that item shares it, which ties them to one download start.
                var rootId = Guid.NewGuid().ToString("D");

                await TraverseAndCreateFileDownloadsAsync(item, destinationFolderPath, item, rootId);
            }

            // Shown once after the whole walk, listing every item that was skipped for path
            // length.
            if (itemsWithPathLengthViolations.Any())
            {
                ShowPathLengthErrorDialog();
            }
        }

        private IEnumerable<string> GetFilesInDestination(string destinationPath)
        {
            try
            {
                // Lists only file names, without their directories, so subfolders in the
                // destination never trigger the overwrite prompt.
                return fileSystem.Directory.GetFiles(destinationPath).Select(Path.GetFileName).ToArray();
            }
            catch (DirectoryNotFoundException ex)
            {
                Exception exception;

                // A blank path is wrapped in a new exception with a clearer message before
                // reporting; otherwise the original exception is reported.
                if (string.IsNullOrWhiteSpace(destinationPath))
                {
                    exception = new Exception("[DownloadToLocationAsync - destinationPath is null/empty", ex);
                }
                else
                {
                    exception = ex;
                }

                reportingService.HandledException(exception);
                // After a missing directory, an empty list means no name can match, so every item
                // is downloaded without prompts. Other exception types are not caught here.
                return new string[] { };
            }
        }

        private async Task<IReadOnlyCollection<IFileSystemItemBase>> GetItemsToBeDownloaded(IEnumerable<IFileSystemItemBase> selectedItems, string destinationPath)
        {
            var fileNamesInDestination = GetFilesInDestination(destinationPath);
            var doDownload = true;
            var itemsToBeDownloaded = new List<IFileSystemItemBase>();
            foreach (var selectedItem in selectedItems.ToList())
            {
                // Resets to true for each item, so a Cancel on one item does not carry over to the
                // next. If the dialog is closed without either command, the item is kept.
                doDownload = true;
                // Names are compared ignoring case under the current culture. For example,
                // "Report.docx" in the destination matches a selected "report.DOCX".
                if (fileNamesInDestination.Any(f => selectedItem.FileName.ToString().Equals(f, StringComparison.CurrentCultureIgnoreCase)))
                {
                    var result = new MessageWindow(string.Format(AppResources.Download_Overwrite_Title, selectedItem.FileName),
                                                   AppResources.Download_Overwrite_Message) {
                                                   AllowDrop = false,
                                                   HasOkButton = true,
                                                   OkCommandText = AppResources.Download_Overwrite_CommandText,
                                                   OkCommand = new RelayCommand(() => { doDownload = true; }),
                                                   HasCancelButton = true,
                                                   CancelCommandText = AppResources.Cancel,
                                                   CancelCommand = new RelayCommand(() => { doDownload = false; })
                                            };

                    // Awaited, so overwrite prompts appear one at a time, in selection order.
                    await result.ShowAsync();
                }

                if (doDownload)
                {
                    itemsToBeDownloaded.Add(selectedItem);
                }
            }

            return itemsToBeDownloaded;
        }

        private void ShowPathLengthErrorDialog()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
                                                   {
                                                       var dialog = new PathTooLongMessageWindow(itemsWithPathLengthViolations);
                                                       dialog.Show();
                                                   });
        }

        private async Task TraverseAndCreateFileDownloadsAsync(IFileSystemItemBase item, string path, IFileSystemItemBase rootItem, string rootId)
        {
            // Items that are neither a file nor a folder are skipped without notice.
            if (item is IFileSystemFileBase file)
            {
                AddFileDownload(file, path, rootItem, rootId);
            }
            else if (item is IFileSystemFolderBase folder)
            {
                await CreateAndDownloadFolderAsync(folder, path, rootItem, rootId);
            }
        }

        /// <summary>
        /// Adds a file to the download queue.
        /// </summary>
        /// <param name="file">The file to be downloaded. It must be an actual file <seealso cref="FileSystemFileBase"/>.</param>
        /// <param name="destination">The destination where the file should be downloaded.</param>
        /// <param name="rootItem">The root item to be downloaded, which will be used as the source in the external download.</param>
        /// <param name="rootId">The unique Id of the download initiation.</param>
        private void AddFileDownload(IFileSystemFileBase file, string destination, IFileSystemItemBase rootItem, string rootId)
        {
            // The length check uses the full destination file path, but the queue is given the
            // containing folder, wrapped in a MountPointPath.
            string destPath = Path.Combine(destination, file.FileName.ToString());
            if (pathLengthUtils.IsFilePathTooLong(destPath))
            {
                // A file whose path is too long is recorded for the summary dialog and not queued.
                itemsWithPathLengthViolations.Add(file);
                return;
            }

            if (file is FileSystemFile)
            {
                // Drive files and Oakwood files go to different enqueue methods, with the root
                // item cast to the matching type. A file of any other type is neither queued nor
                // recorded.
                transferQueue.EnqueueExternalDownload(file as FileSystemFile, new MountPointPath(destination), rootItem as IFileSystemItem, rootId);
            }
            else if (file is FileSystemOakwoodFile)
            {
                transferQueue.EnqueueExternalOakwoodDownload(file as FileSystemOakwoodFile, new MountPointPath(destination), rootItem as FileSystemOakwoodItem, rootId);
            }
        }

        /// <summary>
        /// Performs a recursive operation for download  where a folder is provided and corresponding downloads are made.
        /// </summary>
        /// <param name="folder">The folder to be downloaded. It must be a virtual folder <seealso cref="FileSystemFolderBase"/>.</param>
        /// <param name="destination">The destination where the file should be downloaded.</param>
        /// <param name="rootItem">The root item to be downloaded, which will be used as the source in the external download.</param>
        /// <param name="rootId">The unique Id of the download initiation.</param>
        private async Task CreateAndDownloadFolderAsync(IFileSystemFolderBase folder, string destination, IFileSystemItemBase rootItem, string rootId)
        {
            string destPath = fileSystem.Path.Combine(destination, folder.FileName.ToString());
            if (pathLengthUtils.IsDirectoryPathTooLong(destPath))
            {
                // When the folder's own path is too long, its whole subtree is skipped, and only
                // the folder is recorded.
                itemsWithPathLengthViolations.Add(folder);
                return;
            }

            try
            {
                // The folder is created on disk before its children are listed. Empty folders are
                // therefore still reproduced at the destination.
                fileSystem.Directory.CreateDirectory(destPath);
            }
            catch (Exception exception) when (exception is DirectoryNotFoundException || exception is PathTooLongException)
            {
                // This branch handles when the folder name is too long
                itemsWithPathLengthViolations.Add(folder);
                // Logged only, not sent to the reporting service; the folder is also added to the
                // path-length list shown to the user.
                logger.Error(exception, "create download folder failed");

                return;
            }

            try
            {
                var (success, children) = await itemService.TryGetChildren(folder.LocalPath);
                // A failed lookup, or a folder with no children, leaves just the created empty
                // directory.
                if (!success || children.IsNullOrEmpty())
                {
                    return;
                }

                foreach (var child in children)
                {
                    // Recurses with this folder's path as the new destination, passing the same
                    // root item and root id down the tree.
                    await TraverseAndCreateFileDownloadsAsync(child, destPath, rootItem, rootId);
                }
            }
            catch (Exception ex)
            {
                // An exception while listing or recursing is reported. It stops the remaining
                // children of this folder only; sibling top-level items continue.
                reportingService.HandledException(ex);
            }
        }

        #endregion Private Methods
    }
}
