/*
 * Captures a finished transfer for the dashboard, copying the item, its last modified time and its
 * transfer type at construction. SetPath then picks a mount-point path by matching the transfer
 * type against the concrete queue item class. External downloads join the destination folder and
 * file name directly. External and regular uploads ask the mount-point service to map a local path
 * and fall back to default. IsLoaded becomes true only when a non-default path was found, which
 * lets the base Open skip resolving the path again.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using System;
    using System.IO;
    using MeldaRix.Api.Client;
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Cbfs.Mount;
    using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
    using MeldaRix.Client.Windows.Models.Types;
    using MeldaRix.Client.Windows.Ui.Helpers;
    using MeldaRix.Client.Windows.Ui.Resources;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Messaging;

    public class CompletedTransferViewModel : DashboardItemViewModel
    {
        private readonly IMountPointService mountPointService;

        public CompletedTransferViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IPathResolver pathResolver, IMountPointService mountPointService, ILogger logger, IIdentityService identityService, TransferViewModel transfer) : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            this.mountPointService = mountPointService;
            this.Item = transfer.Item;
            this.LastActivityTime = transfer.LastModified;
            this.TransferType = transfer.TransferType;
            // SetPath reads TransferType, so it must run after that property is assigned.
            this.SetPath(transfer);
        }

        public DateTime LastActivityTime { get; }

        public TransferType TransferType { get; }

        private void SetPath(TransferViewModel transfer)
        {
            var transferQueueItem = transfer.TransferQueueItem;
            if (transferQueueItem == null)
            {
                return;
            }

            // The type and the runtime class must both match. A mismatch, a missing queue item or
            // any other transfer type leaves Path at default.
            if (TransferType == TransferType.ExternalDownload
                && transferQueueItem is ExternalDownloadQueueItem download)
            {
                this.Path = this.GetPathForExternalDownload(download);
            }
            else if (TransferType == TransferType.ExternalUpload
                     && transferQueueItem is ExternalUploadQueueItem upload)
            {
                this.Path = this.GetPathForExternalUpload(upload);
            }
            else if (TransferType == TransferType.Upload
                     && transferQueueItem is UploadQueueItem uploadItem)
            {
                this.Path = this.GetPathForUpload(uploadItem);
            }

            // A default Path sets IsLoaded to false, so DashboardItemViewModel.Open later resolves
            // the path through the path resolver instead.
            this.IsLoaded = this.Path != default;
        }

        private MountPointPath GetPathForExternalDownload(ExternalDownloadQueueItem download)
        {
            // No mount-point lookup is done here; the path is the destination folder joined with
            // the downloaded file's name as strings.
            return new MountPointPath(System.IO.Path.Combine(download.DestinationPath.ToString(), download.FileToDownload.Name.ToString()));
        }

        private MountPointPath GetPathForExternalUpload(ExternalUploadQueueItem upload)
        {
            // With no destination local path there is nothing to map, so default is returned and
            // the item stays unloaded.
            if (upload.DestinationLocalPath == null)
            {
                return default;
            }

            return this.mountPointService.TryGetMountPointPath(upload.DestinationLocalPath.Value, out var mountPointPath)
                ? mountPointPath
                : default;
        }

        private MountPointPath GetPathForUpload(UploadQueueItem upload)
        {
            var localPath = upload.FileToUpload.LocalPath;
            // When the local file maps to no mount point, TryGetMountPointPath returns false and
            // default is returned.
            return this.mountPointService.TryGetMountPointPath(localPath, out MountPointPath path)
                ? path
                : default;
        }
    }
}
