/*
 * Runs a check-in of one file from the context menu. Execute checks permission, loads the file
 * into the shared check-in view model, subscribes to its completion event and fires its check-in
 * command. The outcome arrives later through OnCheckInComplete, which unsubscribes and then takes
 * the success or failure path. Success clears checkout info, updates local and last-known state
 * and broadcasts CheckInCompleteMessage. Failure logs, reports non-ignorable errors, treats a
 * NotFound OData error as success, refreshes the parent folder on other OData errors and shows an
 * error window.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Holds only the target file; the shared services and the view model come from
    /// CheckInCheckoutActionBase.
    /// </summary>
    public class CheckInAction : CheckInCheckoutActionBase
    {
        private readonly FileSystemFile fileToCheckIn;

        public CheckInAction(IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            FileSystemFile fileToCheckIn,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IRefreshService refreshService,
            IUIDispatcherService dispatcherService,
            ILogger logger)
            : base(permissionService, reportingService, localItemService, lastKnownRemoteItemService, modelConverter,
                checkInCheckOutViewModel, fileSystemNotifier, refreshService, messenger, dispatcherService, logger)
        {
            this.fileToCheckIn = fileToCheckIn;
        }

        /// <summary>
        /// Permission is asked for the file and its parent; if Parent is not a Folder, the cast
        /// yields null and that null is what gets passed.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            return await permissionService.CanCheckInAsync(fileToCheckIn, fileToCheckIn.Parent as Folder);
        }

        public override async Task Execute()
        {
            try
            {
                Logger.Debug($"{LogTag} Checking permissions for {fileToCheckIn.FileName} checkin");
                // When permission is denied, the method ends with an info log only; no error
                // window is shown.
                if (!await CanExecute())
                {
                    Logger.Info($"{LogTag} {fileToCheckIn.FileName} checkin disabled due to unavailable permissions");
                    return;
                }

                // LoadAsync must finish before the command runs so the view model works on this
                // file; subscribing before Execute means a completion raised during the command is
                // not missed.
                await checkInCheckOutViewModel.LoadAsync(fileToCheckIn);
                checkInCheckOutViewModel.CheckInComplete += OnCheckInComplete;
                checkInCheckOutViewModel.CheckInCommand?.Execute();
            }
            catch (Exception e)
            {
                // Exceptions thrown while loading or starting the command go through the same
                // failure path as a failed result.
                HandleCheckInFailure(e);
            }
        }

        /// <summary>
        /// This is the view model's completion callback: result.Success chooses the path, and on
        /// failure result.Exception carries the cause.
        /// </summary>
        private void OnCheckInComplete(object sender, ActionResult<MeldaRix.Api.Client.Models.File> result)
        {
            // Unsubscribing first stops this action from reacting to later check-ins that reuse
            // the same view model.
            checkInCheckOutViewModel.CheckInComplete -= OnCheckInComplete;

            if (result.Success)
            {
                HandleCheckInSuccess();
            }
            else
            {
                HandleCheckInFailure(result.Exception);
            }

        }

        /// <summary>
        /// Checkout info is cleared on the in-memory file before UpdateLocalAndLastKnownState, so
        /// the lock details that method writes are taken from the cleared file.
        /// </summary>
        private void HandleCheckInSuccess()
        {
            fileToCheckIn.ClearCheckOutInfo();
            UpdateLocalAndLastKnownState(fileToCheckIn);
            Logger.Info($"{LogTag} {fileToCheckIn.FileName} checkin successful");
            Messenger.Send(new CheckInCompleteMessage(fileToCheckIn));
        }

        private void HandleCheckInFailure(Exception exception)
        {
                // The user-facing text comes from the base class, which digs an OData message out
                // of wrapped exceptions or falls back to generic resource text.
                var errorMessage = GetActionExecuteExceptionMessage(exception);
                Logger.Error(exception, "Check-In failed with " + errorMessage);

                // Every failure is logged, but only exceptions not marked ignorable go to the
                // reporting service.
                if (!exception.IsIgnorableException())
                {
                    reportingService.HandledException(exception);
                }

                // The switch tests the exception itself, so an ODataException wrapped in another
                // exception matches neither case, even though its message was unwrapped above.
                switch (exception)
                {
                    // A NotFound OData error is handled as a successful check-in and returns
                    // before the error window; this case must stay above the general
                    // ODataException case, which would otherwise catch it.
                    case ODataException oe when (oe.ExceptionReason == ExceptionReason.NotFound):
                        HandleCheckInSuccess();
                        return;
                    // Other OData errors start a refresh of the parent folder and then fall
                    // through to the error window; non-OData exceptions skip the refresh.
                    case ODataException _:
                        RefreshParent(fileToCheckIn);
                        break;
                }

                // Reached for every failure except NotFound.
                Messenger.Send(new ShowErrorMessageWindowMessage(errorMessage));
        }

        private static readonly string LogTag = "[CheckInAction]";
    }
}
