/*
 * Checks out one file, either at once or after a confirmation dialog, and then reacts to the view
 * model's completion event. Execute checks permission, loads the file into the shared
 * CheckInCheckOutViewModel and subscribes OnCheckOutComplete before the check-out command can run,
 * so the result is never missed. On success the completion handler updates local and last-known
 * state from the server's returned file and sends a completion message. Any failure, whether
 * thrown during setup or reported in the result, goes through HandleCheckOutFailure, which logs
 * it, reports it and shows an error message.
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
    public class CheckOutAction : CheckInCheckoutActionBase
    {
        /// <summary>
        /// Prefix for every log line from this action, so its entries can be picked out of the
        /// shared log.
        /// </summary>
        private static readonly string LogTag = "[CheckOutAction]";
        private readonly FileSystemFile fileToCheckOut;
        /// <summary>
        /// When true, the check-out command runs directly with no confirmation dialog.
        /// </summary>
        private readonly bool silentCheckOut;
        /// <summary>
        /// Used only on a conflict failure, to tell whether the file is open locally.
        /// </summary>
        private readonly IRunningFiles runningFiles;

        public CheckOutAction(IPermissionService permissionService, IReportingService reportingService, ILocalItemService localItemService,
                              ILastKnownRemoteItemService lastKnownRemoteItemService, IModelConverter modelConverter,
                              CheckInCheckOutViewModel checkInCheckOutViewModel, FileSystemFile fileToCheckOut, IFileSystemNotifier fileSystemNotifier, IMessenger messenger,
                              IRunningFiles runningFiles, IRefreshService refreshService, IUIDispatcherService dispatcherService, ILogger logger, bool silentCheckOut)
            : base(
                permissionService, reportingService, localItemService, lastKnownRemoteItemService, modelConverter, checkInCheckOutViewModel, fileSystemNotifier, refreshService,
                messenger, dispatcherService, logger)
        {
            this.runningFiles = runningFiles;
            this.fileToCheckOut = fileToCheckOut;
            this.silentCheckOut = silentCheckOut;
        }

        #region Overrides

        protected override async Task<Boolean> CanExecute()
        {
            // The parent is passed as a Folder, or as null when the parent is some other type; the
            // permission service decides what null means.
            return await permissionService.CanCheckOutAsync(fileToCheckOut, fileToCheckOut.Parent as Folder);
        }

        public override async Task Execute()
        {
            // The try covers the permission check, LoadAsync and the start of the check-out, so an
            // exception from any of them is shown to the user rather than lost in the async Task.
            try
            {
                Logger.Debug($"{LogTag} Checking permissions for {fileToCheckOut.FileName} checkout");
                if (!await CanExecute())
                {
                    Logger.Info($"{LogTag} {fileToCheckOut.FileName} checkout disabled due to unavailable permissions");
                    // A denied permission is logged at Info and returns quietly; the user sees no
                    // error dialog.
                    return;
                }

                // The view model must be loaded with this file before subscribing and before the
                // command runs, because the command acts on whatever file the view model currently
                // holds.
                await checkInCheckOutViewModel.LoadAsync(fileToCheckOut);
                checkInCheckOutViewModel.CheckOutComplete += OnCheckOutComplete;

                if (silentCheckOut)
                {
                    Logger.Debug($"{LogTag} Permforming {fileToCheckOut.FileName} checkout silently");

                    // The command is awaited here, so in silent mode any failure the command
                    // raises reaches the catch below.
                    await PerformSilentCheckOut();
                }
                else
                {
                    Logger.Debug($"{LogTag} Permforming {fileToCheckOut.FileName} checkout with prompt");

                    // No await here: the dialog is shown asynchronously on the UI thread, and the
                    // outcome arrives later only through OnCheckOutComplete.
                    PromptForCheckOut();
                }
            }
            catch (Exception exception)
            {
                HandleCheckOutFailure(exception);
            }
        }

        #endregion Overrides

        #region Private Methods

        private async Task PerformSilentCheckOut() { await checkInCheckOutViewModel.CheckOutCommand.ExecuteAsync(); }

        private void PromptForCheckOut()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
                                                   {
                                                       // The expiration text is formatted with the number
                                                       // 24 and the localized hours unit. OK runs the view
                                                       // model's CheckOutCommand, and the view model is
                                                       // attached as Tag.
                                                       var dialog = new MessageWindow(string.Format(AppResources.CheckOut_FileName_Message, fileToCheckOut.FileName),
                                                                                      string.Format(AppResources.CheckOut_Expiration_Message, 24, AppResources.Time_Hours))
                                                                    {
                                                                        TitleText = AppResources.Notification_CheckOut_Title,
                                                                        Tag = checkInCheckOutViewModel,
                                                                        OkCommand = checkInCheckOutViewModel.CheckOutCommand,
                                                                        OkCommandText = AppResources.Action_CheckOut,
                                                                        Name = "CheckoutConfirmationWindow"
                                                                    };
                                                       dialog.Show();
                                                   });
        }

        private void OnCheckOutComplete(Object sender, ActionResult<File> result)
        {
            // Unsubscribes first so that this action handles one completion at most, even though
            // the view model is a shared instance.
            checkInCheckOutViewModel.CheckOutComplete -= OnCheckOutComplete;

            if (result.Success)
            {
                // Uses result.Result, the file returned by the check-out, rather than
                // fileToCheckOut, so local state holds the server's check-out details.
                UpdateLocalAndLastKnownState(result.Result);
                Logger.Info($"{LogTag} {fileToCheckOut.FileName} checkout successful");
                Messenger.Send(new CheckOutCompleteMessage(fileToCheckOut));
                return;
            }

            HandleCheckOutFailure(result.Exception);
        }

        private void HandleCheckOutFailure(Exception exception)
        {
            var message = GetActionExecuteExceptionMessage(exception);

            Logger.Error(exception, $"Checkout failed with {message}");

            // Every failure is logged, but only exceptions not flagged as ignorable are sent to
            // the reporting service.
            if (!exception.IsIgnorableException())
            {
                reportingService.HandledException(exception);
            }

            if (exception is ODataException data)
            {
                // A conflict usually means the server state differs from what is shown, so the
                // parent listing is refreshed.
                if (data.ExceptionReason == ExceptionReason.Conflict)
                {
                    RefreshParent(fileToCheckOut);

                    if (runningFiles.IsFileOpenLocally(fileToCheckOut.LocalId))
                    {
                        // Joins with a space, giving "<error text> <reopen hint>" when the file is
                        // open locally.
                        message = string.Join(" ", message, AppResources.Action_CheckoutFail_ReopenFile);
                    }
                }
            }

            Messenger.Send(new ShowErrorMessageWindowMessage(message));
        }

        #endregion Private Methods
    }
}
