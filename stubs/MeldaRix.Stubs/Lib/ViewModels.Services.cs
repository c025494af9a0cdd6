// Stand-in for the product's view-model services (MeldaRix.Client.ViewModels.Services), which are not in this repo.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.ViewModels.Services
{
    /// <summary>
    /// Looks up the account's contacts (address book).
    /// </summary>
    public interface IContactService
    {
        Task<IEnumerable<ContactViewModel>> GetAllContactsAsync(string contactFilter, int skip = 0, int top = 50);

        /// <summary>
        /// The contacts of one address book whose name or e-mail contains the filter.
        /// </summary>
        Task<IEnumerable<ContactViewModel>> GetMeldaRixContactsAsync(AddressListType addressListType, string filter);
    }

    /// <summary>
    /// An item whose note (description) can be shown and edited.
    /// </summary>
    public interface INoteProvider
    {
        MeldaRix.Api.Client.Models.Item Item { get; }

        string Description { get; set; }

        MeldaRix.Client.Commands.RelayCommand EditDescriptionCommand { get; }

        Task LoadAsync();
    }

    /// <summary>
    /// The texts the shared view models show. The app replaces <see cref="Current"/> with its own
    /// localized resources at start-up; until then these English texts are used.
    /// </summary>
    public abstract class ViewModelResources
    {
        private static ViewModelResources current = new DefaultViewModelResources();

        public static ViewModelResources Current
        {
            get => current;
            set => current = value ?? new DefaultViewModelResources();
        }

        public virtual string Page_Queue_DownloadInProgress => "Downloading {0} of {1}";

        public virtual string Page_Queue_UploadInProgress => "Uploading {0} of {1}";

        public virtual string Page_Queue_WaitingInProgress => "Waiting to continue";

        public virtual string Page_Queue_Waiting => "Waiting";

        public virtual string ErrorTransferringItem => "There was an error transferring this item.";

        public virtual string Folder_FileBox => "File Box";

        public virtual string Toast_ItemDeletedSuccessfully => "The item was deleted.";

        public virtual string Toast_ItemsDeletedSuccessfully => "The items were deleted.";

        public virtual string Page_Settings_StorageUsed => "Storage used";

        public virtual string Page_Settings_OfflineFileSize => "Offline files size";

        public virtual string Bytes => "bytes";

        public virtual string Kilobytes => "KB";

        public virtual string Megabytes => "MB";

        public virtual string Gigabytes => "GB";

        public virtual string Terabytes => "TB";

        public virtual string Petabytes => "PB";

        public virtual string Exabytes => "EB";

        public virtual string Zettabytes => "ZB";

        public virtual string Yottabytes => "YB";

        public virtual string FileLockStatus_CheckedOutByCurrentUser => "Checked out by you";

        public virtual string FileLockStatus_CheckedOutByOther => "Checked out by another user";

        public virtual string FailedToExecuteAction => "Failed to execute action";

        public virtual string AppBlocked => "This app has been blocked by your administrator.";

        public virtual string AuthenticationError => "Authentication failed. Please sign in again.";

        public virtual string InvalidAuthenticationToken => "Your sign-in has expired. Please sign in again.";

        public virtual string ClientUser => "Client user";

        public virtual string FileLockStatus_Coauth => "Being edited by others";

        public virtual string QueueError_Retrying => "Retrying in {0} seconds";

        public virtual string QueueError_RetryingWhenOnline => "Retrying when online";

        public virtual string UploadError_FileCheckedOut => "The file is checked out by another user.";

        public virtual string UploadError_FileExists => "A file with this name already exists.";

        public virtual string UploadError_NotAllowed => "You don't have permission to upload here.";

        public virtual string UploadError_NotFound => "The destination folder was not found.";

        public virtual string PersonalCloud => "Personal Cloud";

        public virtual string Workflows_AwaitingYourApproval => "Awaiting your approval";

        public virtual string Workflows_AwaitingYourFeedback => "Awaiting your feedback";

        public virtual string Workflows_WaitingForApproval => "Waiting for approval";

        public virtual string Workflows_WaitingForFeedback => "Waiting for feedback";

        public virtual string Workflows_OneSubmittedFeedback => "Submitted feedback";

        public virtual string Workflows_InProgressFormat => "In progress: {0}";

        public virtual string Workflows_ApprovedCountSingular => "{0} approval";

        public virtual string Workflows_ApprovedCountPlural => "{0} approvals";

        public virtual string Workflows_OneApproved => "1 approved";

        public virtual string Workflows_RejectedBy => "Rejected by {0}";

        public virtual string Workflows_Rejected => "Rejected";

        public virtual string Workflows_Cancelled => "Cancelled";

        public virtual string Workflows_ParticipantSummary => "{0} participants";

        public virtual string Workflows_InProgress => "In progress";

        public virtual string Workflows_FeedbackSubmitted => "Feedback submitted";

        public virtual string Workflows_FeedbackEnded => "Feedback ended";

        public virtual string Workflows_FeedbackCountSingular => "{0} response";

        public virtual string Workflows_FeedbackCountPlural => "{0} responses";

        public virtual string Workflows_RequestedChanges => "Requested changes";

        public virtual string CertificateExpired => "The server's certificate has expired.";

        public virtual string CertificateBadHost => "The server's certificate does not match its address.";

        public virtual string CertificateSelfSigned => "The server's certificate is self-signed and not trusted.";

        private sealed class DefaultViewModelResources : ViewModelResources
        {
        }
    }
}
