/*
 * Builds the message for a remote action that failed for good: the constructor copies the item
 * type, name and action description from the FailedAction and chooses a localized message by
 * action type and, where relevant, by folder or file.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class UnrecoverableErrorViewModel : ErrorViewModel
    {
        public UnrecoverableErrorViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            ILogger logger,
            FailedAction failedAction,
            IIdentityService identityService)
            : base(
                  appService,
                  messenger,
                  dispatcherService,
                  pathResolver,
                  logger,
                  identityService)
        {
            // ItemType must be set before GetErrorMessage runs, because delete, move and rename
            // choose folder or file text from it.
            ItemType = failedAction.ItemType;
            ItemName = failedAction.ItemName;
            ErrorMessage = GetErrorMessage(failedAction.ActionType);
            ActionDescription = failedAction.ActionDescription;
        }

        /// <summary>
        /// Delete, move and rename depend on whether the item is a folder or a file, while create
        /// folder, upload and download each have one text. Any other action type returns null,
        /// leaving ErrorMessage null.
        /// </summary>
        private string GetErrorMessage(FailedActionType failedActionType)
        {
            switch (failedActionType)
            {
                case FailedActionType.CreateFolder:
                    return AppResources.Message_FolderUploadFailed;
                case FailedActionType.Delete:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderDeleteFailed;
                    }
                    return AppResources.Message_FileDeleteFailed;
                case FailedActionType.Move:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderMoveFailed;
                    }
                    return AppResources.Message_FileMoveFailed;
                case FailedActionType.Rename:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderRenameFailed;
                    }
                    return AppResources.Message_FileRenameFailed;
                case FailedActionType.Upload:
                    return AppResources.Message_FileUploadFailed;
                case FailedActionType.Download:
                    return AppResources.Message_FileDownloadFailed;
            }

            return null;
        }
    }
}
