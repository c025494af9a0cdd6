/*
 * Turns a conflicted remote action into the title and message text shown to the user. Both public
 * methods test the action's kind in the same order: folder creation, rename (split by file or
 * folder), then file upload. An upload is looked up in the conflict detection service by its id to
 * get its current conflict type, which picks the resource string, and any other action kind throws
 * ArgumentException. Messages are format strings filled with the action's new item name.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    using System;

    using MeldaRix.Client.Windows.Cbfs.Conflict;
    using MeldaRix.Client.Windows.Cbfs.RemoteAction;
    using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
    using MeldaRix.Client.Windows.Ui.Resources;


    public class ConflictMessageDecider : IConflictMessageDecider
    {
        private readonly IConflictDetectionService conflictDetectionService;

        public ConflictMessageDecider(IConflictDetectionService conflictDetectionService)
        {
            this.conflictDetectionService = conflictDetectionService;
        }

        public string GetMessage(IRemoteAction conflictedAction)
        {
            var messageFormat = GetMessageFormat(conflictedAction);

            // GetMessageFormat returns null for an unsupported action kind; an empty resource
            // string would also land here and throw.
            if (string.IsNullOrEmpty(messageFormat))
            {
                throw new ArgumentException("Invalid type of conflicted action passed: " + conflictedAction.GetType().Name);
            }

            // The resource is used as a format with one argument, the new item name, so it may
            // reference only {0}.
            return string.Format(messageFormat, conflictedAction.GetNewItemName());
        }


        public string GetTitle(IRemoteAction conflictedAction)
        {
            // Order matters: an action matching more than one test takes the first branch, so a
            // folder-creation action is never treated as a rename.
            if (conflictedAction is ICreateFolderAction)
            {
                return AppResources.Message_CreateFolderConflict_Title;
            }

            if (conflictedAction is RenameItem)
            {
                return conflictedAction.GetItemType() == ItemType.File
                                    ? AppResources.Message_RenameConflict_File_Title
                                    : AppResources.Message_RenameConflict_Folder_Title;
            }

            if (conflictedAction is UploadFile uploadFile)
            {
                var fileConflictType = GetFileConflictType(uploadFile);
                return GetTitleForUpload(fileConflictType);
            }

            // Unlike GetMessage, which relies on a null format, the title lookup throws directly
            // for unsupported kinds.
            throw new ArgumentException("Invalid type of conflicted action passed: " + conflictedAction.GetType().Name);

        }

        private string GetMessageFormat(IRemoteAction conflictedAction)
        {
            if (conflictedAction is ICreateFolderAction)
            {
                return AppResources.Notification_CreateFolderConflict_Message;
            }

            if (conflictedAction is RenameItem)
            {
                return conflictedAction.GetItemType() == ItemType.File
                            ? AppResources.Message_RenameConflict_File_Description
                            : AppResources.Message_RenameConflict_Folder_Description;
            }

            if (conflictedAction is UploadFile uploadFile)
            {
                var fileConflictType = GetFileConflictType(uploadFile);
                return GetMessageFormatForUpload(fileConflictType);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the service holds no current conflicted file for the upload's id,
        /// which sends both the title and message to the generic update texts.
        /// </summary>
        private Models.Enums.FileConflictType? GetFileConflictType(UploadFile uploadFile)
        {
            if (this.conflictDetectionService.TryGetCurrentConflictedFile(uploadFile.Id, out var conflictedFile))
            {
                return conflictedFile.ConflictType;
            }

            return null;
        }

        private string GetMessageFormatForUpload(Models.Enums.FileConflictType? fileConflictType)
        {
            // Content, null and any value not listed all fall through to the update description;
            // only CheckedOut, MovedOrDeleted and Renamed get their own text.
            if (fileConflictType.HasValue)
            {
                switch (fileConflictType)
                {
                    case Models.Enums.FileConflictType.Content:
                        break;
                    case Models.Enums.FileConflictType.CheckedOut:
                        return AppResources.Message_FileConflict_CheckedOutDescription;
                    case Models.Enums.FileConflictType.MovedOrDeleted:
                        return AppResources.Message_FileConflict_MoveOrDeleteDescription;
                    case Models.Enums.FileConflictType.Renamed:
                        return AppResources.Message_FileConflict_RenamedDescription;
                }
            }

            return AppResources.Message_FileConflict_UpdateDescription;
        }

        /// <summary>
        /// Mirrors GetMessageFormatForUpload case for case so a notification's title and message
        /// always describe the same conflict type.
        /// </summary>
        private string GetTitleForUpload(Models.Enums.FileConflictType? fileConflictType)
        {
            if (fileConflictType.HasValue)
            {
                switch (fileConflictType)
                {
                    case Models.Enums.FileConflictType.Content:
                        break;
                    case Models.Enums.FileConflictType.CheckedOut:
                        return AppResources.Message_FileConflict_CheckedOutTitle;
                    case Models.Enums.FileConflictType.MovedOrDeleted:
                        return AppResources.Message_FileConflict_MoveOrDeleteTitle;
                    case Models.Enums.FileConflictType.Renamed:
                        return AppResources.Message_FileConflict_RenamedTitle;
                }
            }

            return AppResources.Message_FileConflict_UpdateTitle;
        }
    }
}
