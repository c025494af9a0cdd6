/*
 * Turns file conflict events into system tray notifications. RegisterListeners subscribes to the
 * conflict detection service. Each raised conflict is matched on its type to a resource message
 * and title, formatted with the file name and the creator's short name, and sent through the
 * messenger as a ShowSystemTrayMessage.
 */
using AutoMapper;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UserNotificationListener
    {
        private readonly IMessenger messenger;
        private readonly IConflictDetectionService conflictDetectionService;

        public UserNotificationListener(IMessenger messenger, IConflictDetectionService conflictDetectionService)
        {
            this.messenger = messenger;
            this.conflictDetectionService = conflictDetectionService;
        }

        /// <summary>
        /// Register listeners. Only to be called by MainWindowViewModel
        /// </summary>
        public void RegisterListeners()
        {
            // Each call adds another handler, so calling this twice would send every notification
            // twice.
            conflictDetectionService.FileConflictDetected += NotifyUserForConflicts;
        }

        #region private methods

        private void NotifyUserForConflicts(object sender, ConflictDetectionEventArgs eventArgs)
        {
            // Conflict types without a case here match nothing in the switch and produce no
            // notification.
            switch (eventArgs.ConflictType)
            {
                case FileConflictType.Content:
                    // The format string gets the file name taken from the path, not the full path,
                    // as its first argument and the creator's short name as its second.
                    messenger.Send(new ShowSystemTrayMessage(
                        string.Format(AppResources.Notification_RemoteUpdate_Message, eventArgs.FilePath.GetFileName(), eventArgs.CreatorShortName),
                        AppResources.Notification_RemoteUpdate_Title));
                    break;

                case FileConflictType.Renamed:
                    messenger.Send(new ShowSystemTrayMessage(
                        string.Format(AppResources.Notification_RemoteRename_Message, eventArgs.FilePath.GetFileName(), eventArgs.CreatorShortName),
                        AppResources.Notification_RemoteRename_Title));
                    break;

                case FileConflictType.MovedOrDeleted:
                    messenger.Send(new ShowSystemTrayMessage(
                        string.Format(AppResources.Notification_RemoteDelete_Message, eventArgs.FilePath.GetFileName(), eventArgs.CreatorShortName),
                        AppResources.Notification_RemoteDelete_Title));
                    break;

                // The two connector cases share the generic change message text and differ only in
                // their titles, rename failed and move failed.
                case FileConflictType.ConnectorRename:
                    messenger.Send(new ShowSystemTrayMessage(
                        string.Format(AppResources.Notification_RemoteGenericChange_Message, eventArgs.FilePath.GetFileName(), eventArgs.CreatorShortName),
                        AppResources.Notification_RenameFailedTitle));
                    break;

                case FileConflictType.ConnectorMove:
                    messenger.Send(new ShowSystemTrayMessage(
                        string.Format(AppResources.Notification_RemoteGenericChange_Message, eventArgs.FilePath.GetFileName(), eventArgs.CreatorShortName),
                        AppResources.Notification_MoveFailedTitle));
                    break;
            }
        }

        #endregion

    }
}
