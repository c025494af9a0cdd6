/*
 * Discards the check-out of one file after the user confirms in a dialog. Execute checks
 * permission off the UI thread, then on the UI thread loads the shared CheckInCheckOutViewModel,
 * wires OnDiscardCheckOutComplete and shows a dialog whose OK runs the discard command. The
 * completion handler clears the file's check-out info and updates local state on success. A server
 * NotFound is treated the same as success. Other failures are logged, reported and shown.
 */
#region

using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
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
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

// ReSharper disable InconsistentNaming

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class DiscardCheckOutAction : CheckInCheckoutActionBase
    {
        private static readonly string LogTag = "[DiscardCheckOutAction]";
        /// <summary>
        /// The same object is changed in place on success; its check-out info is cleared and it is
        /// then passed on as the updated state.
        /// </summary>
        private readonly FileSystemFile fileToDiscard;

        public DiscardCheckOutAction(IPermissionService permissionService, IReportingService reportingService, ILocalItemService localItemService,
                                     ILastKnownRemoteItemService lastKnownRemoteItemService, IModelConverter modelConverter,
                                     CheckInCheckOutViewModel checkInCheckOutViewModel, FileSystemFile fileToDiscard, IFileSystemNotifier fileSystemNotifier, IMessenger messenger,
                                     IRefreshService refreshService, IUIDispatcherService dispatcherService, ILogger logger)
            : base(
                permissionService, reportingService, localItemService, lastKnownRemoteItemService, modelConverter, checkInCheckOutViewModel, fileSystemNotifier, refreshService,
                messenger, dispatcherService, logger)
        {
            this.fileToDiscard = fileToDiscard;
        }

        #region Overrides

        /// <summary>
        /// Returns the permission task directly without awaiting it; Execute awaits it.
        /// </summary>
        protected override Task<bool> CanExecute() { return permissionService.CanDiscardCheckOutAsync(fileToDiscard); }

        public override async Task Execute()
        {
            Logger.Debug($"{LogTag} Checking permissions for discard checkout of {fileToDiscard.FileName}");
            // Unlike CheckOutAction, the permission check sits outside any try, so an exception
            // from it propagates to the caller of Execute.
            if (!await CanExecute())
            {
                Logger.Info($"{LogTag} {fileToDiscard.FileName} discard checkout disabled due to unavailable permissions");
                return;
            }

            // LoadAsync and the dialog both run inside the UI callback. The try inside the lambda
            // matters because the dispatcher does not return this lambda's task to Execute.
            dispatcherService.CheckBeginInvokeOnUI(async () =>
                                                   {
                                                       try
                                                       {
                                                           await checkInCheckOutViewModel.LoadAsync(fileToDiscard);

                                                           var dialog = new MessageWindow(string.Format(AppResources.Confirmation_DiscardCheckOut, fileToDiscard.FileName))
                                                                        {
                                                                            TitleText = AppResources.Notification_DiscardCheckOut_Title,
                                                                            Tag = checkInCheckOutViewModel,
                                                                            OkCommand = checkInCheckOutViewModel.DiscardCheckOutCommand,
                                                                            OkCommandText = AppResources.Action_Discard
                                                                        };

                                                           // Subscribes after LoadAsync succeeds but before the
                                                           // dialog can trigger the command. A load failure
                                                           // therefore leaves no handler attached.
                                                           checkInCheckOutViewModel.DiscardCheckOutComplete += OnDiscardCheckOutComplete;

                                                           dialog.Show();
                                                       }
                                                       catch (Exception exception)
                                                       {
                                                           HandleDiscardCheckOutFailure(exception);
                                                       }
                                                   });
        }

        #endregion Overrides

        #region Private Methods

        private void OnDiscardCheckOutComplete(Object sender, ActionResult<File> result)
        {
            // Detaches at once so that a later completion on the shared view model does not run
            // this action's handler again.
            checkInCheckOutViewModel.DiscardCheckOutComplete -= OnDiscardCheckOutComplete;

            if (result.Success)
            {
                HandleDiscardCheckOutSuccess();
                return;
            }

            HandleDiscardCheckOutFailure(result.Exception);
        }

        private void HandleDiscardCheckOutSuccess()
        {
            // The server's result is not used here; the local file object is updated by clearing
            // its check-out info, and the same object is then stored.
            fileToDiscard.ClearCheckOutInfo();
            UpdateLocalAndLastKnownState(fileToDiscard);
            Logger.Info($"{LogTag} {fileToDiscard.FileName} discard checkout successful");
            Messenger.Send(new DiscardCheckOutCompleteMessage(fileToDiscard));
        }

        private void HandleDiscardCheckOutFailure(Exception exception)
        {
            var message = GetActionExecuteExceptionMessage(exception);

            Logger.Error(exception, $"Discard Check out failed with {message}");

            // Failures are logged and, unless ignorable, reported before the NotFound case is
            // checked, so even a NotFound that is then handled as success still reaches the error
            // log.
            if (!exception.IsIgnorableException())
            {
                reportingService.HandledException(exception);
            }

            if (exception is ODataException data)
            {
                // NotFound means no check-out remains on the server, which is the result a discard
                // aims for, so the success path runs and no error is shown.
                if (data.ExceptionReason == ExceptionReason.NotFound)
                {
                    HandleDiscardCheckOutSuccess();
                    return;
                }

                // Any other OData failure refreshes the parent so the listing matches the server;
                // non-OData failures skip the refresh and only show the message.
                RefreshParent(fileToDiscard);
            }

            Messenger.Send(new ShowErrorMessageWindowMessage(message));
        }

        #endregion Private Methods
    }
}
