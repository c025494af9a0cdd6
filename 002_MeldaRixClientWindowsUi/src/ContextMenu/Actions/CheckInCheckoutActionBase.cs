/*
 * Shared base for check-in and checkout context-menu actions: it holds the services they need and
 * offers three helpers that derived actions call from their success and failure paths.
 * UpdateLocalAndLastKnownState writes a file's new lock info to the local item store, queues an
 * add-or-update of its last-known remote record and then notifies the file system of a content
 * change. GetActionExecuteExceptionMessage turns an exception, possibly wrapped, into user text.
 * RefreshParent starts a background refresh of the file's parent folder.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Resources;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Permission and reporting services are passed on to ContextMenuActionBase; the fields here
    /// hold the rest of what the check-in and checkout steps use.
    /// </summary>
    public abstract class CheckInCheckoutActionBase : ContextMenuActionBase
    {
        /// <summary>
        /// Messenger, Logger, dispatcherService and the view model are protected so derived actions
        /// use them directly; the private services are reached only through the helpers below.
        /// </summary>
        protected readonly IMessenger Messenger;
        protected readonly ILogger Logger;
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly CheckInCheckOutViewModel checkInCheckOutViewModel;
        private readonly ILocalItemService localItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly IModelConverter modelConverter;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly IRefreshService refreshService;

        protected CheckInCheckoutActionBase(IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            IFileSystemNotifier fileSystemNotifier,
            IRefreshService refreshService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ILogger logger)
            : base(permissionService, reportingService)
        {
            this.localItemService = localItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.modelConverter = modelConverter;
            this.checkInCheckOutViewModel = checkInCheckOutViewModel;
            this.fileSystemNotifier = fileSystemNotifier;
            this.refreshService = refreshService;

            Messenger = messenger; 
            this.dispatcherService = dispatcherService;
            Logger = logger;
        }

        /// <summary>
        /// The file is read through two other views via Cast, as an IFileSystemItem for
        /// LocalId.Value and LocalPath and as a FileSystemFile for the notification path, so it
        /// must support both.
        /// </summary>
        protected void UpdateLocalAndLastKnownState(File updatedFile)
        {
            // The local item store receives a lock info update keyed by the file's local id.
            var fileLockInfoUpdate = new FileLockInfoUpdate(updatedFile.Cast<IFileSystemItem>().LocalId.Value, updatedFile);
            localItemService.Update(fileLockInfoUpdate);
            // Queued by local path: the converted file supplies the record when none exists, and
            // for an existing record the lambda overwrites only LockOwnerId and returns the same
            // object.
            lastKnownRemoteItemService.EnqueueAddOrUpdate<LastKnownRemoteFile>(updatedFile.Cast<IFileSystemItem>().LocalPath,
                modelConverter.ToLastKnownRemoteFile(updatedFile), existing =>
                {
                    existing.LockOwnerId = updatedFile.GetLockOwnerId();
                    return existing;
                });
            var spec = updatedFile.Cast<FileSystemFile>();
            // The content-change notification is raised last, after both stores have been given
            // the update.
            fileSystemNotifier.NotifyFileContentChange(spec.LocalPath);
        }

        /// <summary>
        /// An ODataException is used as is; an AggregateException gives its first inner exception
        /// if that is an ODataException; any other exception is unwrapped one level. Example: an
        /// AggregateException whose first inner exception is an ODataException carrying a message
        /// returns that message's Message text.
        /// </summary>
        protected string GetActionExecuteExceptionMessage(Exception exception)
        {
            ODataException oDataException = null;
            
            // Case order matters: a ZoneUnavailableException is recognised only when its
            // InnerException is neither an ODataException nor an AggregateException, because those
            // guards are checked first.
            switch (exception)
            {
                case ODataException oe:
                    oDataException = oe;
                    break;
                case AggregateException ae:
                    // Only the first inner exception is examined; if it is not an ODataException
                    // the result stays null, even when a later one is.
                    oDataException = ae.InnerExceptions.FirstOrDefault() as ODataException;
                    break;
                case Exception ex when ex.InnerException is ODataException inner:
                    oDataException = inner;
                    break;
                case Exception ex when ex.InnerException is AggregateException agg:
                    oDataException = agg.InnerExceptions.FirstOrDefault() as ODataException;
                    break;
                case Exception ex when ex is ZoneUnavailableException:
                    return AppResources.Action_ZoneUnavailable;
            }

            // When no OData exception was found, or it has no ODataExceptionMessage, the generic
            // failure text is returned.
            if (oDataException?.ODataExceptionMessage != null)
            {  
                return oDataException.ODataExceptionMessage.Message;
            }

            return AppResources.Action_FailedToExecuteAction;
        }

        protected void RefreshParent(FileSystemFile fileSystemFile)
        {
            // The refresh is tagged as a user check-in/checkout, is queued behind any refresh
            // already in progress, and lists the parent path for explorer notification.
            var behavior = new RefreshBehavior
            {
                Context =
                    new RefreshContext(CallerIdentity.User, CallerAction.CheckInCheckOut),
                IfRefreshInProgress = RefreshBehavior.InProgress.Enqueue,
                NotifyExplorerPaths = new()
                {
                    fileSystemFile.ParentPath
                }
            };
            // Forget drops the task, so this method returns before the refresh finishes; a Parent
            // that is not a FileSystemFolder is passed as null.
            refreshService.Refresh(fileSystemFile.Parent as FileSystemFolder, behavior).Forget();
        }
    }
}
