/*
 * Sends items to recipients either as a server-side share link or as an encrypted email whose
 * message body is uploaded as a file alongside the shared items. Both flows store a completion
 * callback in CurrentCompleteAction and run it from UploadCompleteAsync with a success flag, then
 * raise SendFinished and Reset. The encrypted-email flow first creates the encrypted email on the
 * server and queues the message file for upload into it. HandleQueueItemComplete tracks each
 * transfer-queue completion and starts the completion step once none remain. Failures are routed
 * through SafeActionExecuteAsync and HandleActionResult, which turn exceptions into ErrorMessage
 * broadcasts and set ActionFailed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Net.Http;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Sync;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class SendByShareEmailCommand
    {
        /// <summary>
        /// HResult values that HandleActionResult matches on an HttpRequestException to show a
        /// certificate-specific user message instead of the generic error.
        /// </summary>
        private const int CertificateExpiredHResult = -2147012859;
        private const int CertificateBadHostHResult = -2147012858;
        private const int CertificateSelfSignedHResult = -2147012851;

        public SendByShareEmailCommand(IAppService appService, IMessenger messenger, ITransferQueue transferQueue)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.transferQueue = transferQueue;
        }

        /// <summary>
        /// Raised once per UploadCompleteAsync, after the completion callback has run and before
        /// Reset clears the flags it reports.
        /// </summary>
        public event EventHandler<SendCompletedEventArgs> SendFinished;

        public IMeldaRixClient MeldaRixClient => appService.MeldaRixClient;
        public IReportingService ReportingService => appService.ReportingService;

        public Folder Destination { get; protected set; }
        public bool HasZoneViolation { get; protected set; }
        /// <summary>
        /// Set by CreateEncryptedEmailAsync; SendEncryptedEmailAsync treats a null value after
        /// creation as failure and aborts.
        /// </summary>
        public EncryptedEmail EncryptedEmail { get; set; }
        public bool IsRunning { get; set; }
        /// <summary>
        /// The item to use as the encrypted email message: first the placeholder from
        /// AddExternalPath, then replaced by the LocalFile built when its upload completes.
        /// </summary>
        private Item EncryptEmailItem { get; set; }

        private bool HasUnsupportedViewOnlyFileTypes { get; set; }

        /// <summary>
        /// Guards CurrentCompleteAction assignment and the TrackedUploads bookkeeping done by
        /// queue-completion messages.
        /// </summary>
        protected readonly object LockObject = new object();
        /// <summary>
        /// Transfers still awaiting a completion message, keyed by transfer queue item Id; upload
        /// is finished when this becomes empty.
        /// </summary>
        protected readonly Dictionary<string, TransferQueueItemTask> TrackedUploads = new Dictionary<string, TransferQueueItemTask>();
        /// <summary>
        /// Local files to upload, keyed by path; Dictionary.Add throws if the same path is added
        /// twice.
        /// </summary>
        protected internal readonly Dictionary<MountPointPath, Item> ItemsToUpload = new Dictionary<MountPointPath, Item>();
        protected Func<bool, Task> CurrentCompleteAction
        {
            get => this.currentCompleteAction;
            // Assignments made while IsRunning is true are silently dropped, so the callback
            // cannot be swapped mid-upload; Reset and UploadCompleteAsync clear IsRunning before
            // touching it.
            set
            {
                if (IsRunning)
                {
                    return;
                }
                this.currentCompleteAction = value;
            }
        }

        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly ITransferQueue transferQueue;
        /// <summary>
        /// Temporary file holding the email body, created per encrypted-email send and deleted by
        /// RemoveEncryptedEmailMessageFile or on creation failure.
        /// </summary>
        private FileInfo eeFileInfo;
        /// <summary>
        /// Set by failed uploads or by HandleErrorMessage; inverted into the success argument of
        /// the completion callback.
        /// </summary>
        protected bool ActionFailed;

        private Func<bool, Task> currentCompleteAction;

        /// <summary>
        /// IsRunning is cleared before CurrentCompleteAction is set to null, otherwise the setter
        /// would ignore the null and keep the old callback.
        /// </summary>
        public void Reset()
        {
            HasZoneViolation = false;
            IsRunning = false;
            ActionFailed = false;
            HasUnsupportedViewOnlyFileTypes = false;
            CurrentCompleteAction = null;
            EncryptedEmail = null;
            EncryptEmailItem = null;
            Destination = null;
            this.eeFileInfo = null;
            ItemsToUpload.Clear();
            TrackedUploads.Clear();
        }

        /// <summary>
        /// Allows the item when the list is empty or when the first item's provider matches it, so
        /// mixed providers are rejected; derived classes may relax this.
        /// </summary>
        protected virtual bool CanAddExternalItem(Item item, IList<Item> items) => items.Count <= 0 || items.First().GetProvider() == item.GetProvider();

        /// <summary>
        /// Flow: write message file, queue it for upload, create the encrypted email on the server,
        /// redirect the upload destination into it, and send once uploads finish.
        /// </summary>
        public async Task SendEncryptedEmailAsync(SendEmailInformation sendEmailInformation, IList<Item> itemsToShare, Folder destination)
        {
            // Destination is set before AddExternalPath because the new placeholder File takes it
            // as its Parent.
            Destination = destination;

            eeFileInfo = await EncryptedEmailHelpers.CreateMessageFile(sendEmailInformation.EmailMessage);
            AddExternalPath(new MountPointPath(this.eeFileInfo.FullName), itemsToShare);

            // Creation needs modify-request capability; without it EncryptedEmail stays null and
            // the branch below aborts.
            if (CanCreateEncryptedEmail())
            {
                await CreateEncryptedEmailAsync(sendEmailInformation);
            }

            if (EncryptedEmail == null)
            {
                // The message file is deleted here, and the method returns without uploading or
                // calling UploadCompleteAsync, so SendFinished is not raised on this path.
                this.eeFileInfo.Delete();

                this.messenger.Send(new ErrorMessage(new Exception(), "Unable to create Encrypted Email", null));

                return;
            }

            // Uploads are now targeted at the encrypted email itself, and
            // CreateFileFromUploadedItem uses this folder as the parent for the uploaded message's
            // URL.
            Destination = new Folder { url = EncryptedEmail.url, Id = EncryptedEmail.Id };

            lock (this.LockObject)
            {
                CurrentCompleteAction = async success =>
                {
                    if (success)
                    {
                        // Attachments are rebuilt as minimal Items whose url comes from the
                        // client's alias for each Id.
                        var itemsWithEEMessageAttached = itemsToShare.Select(i => new Item() { Id = i.Id, url = MeldaRixClient?.Items?.GetAlias(i.Id), FileName = i.FileName }).ToList();
                        if (CanSendEncryptedEmail(EncryptEmailItem))
                        {
                            var encryptedEmailItem = new Item() { Id = EncryptEmailItem.Id, url = MeldaRixClient?.Items?.GetAlias(EncryptEmailItem.Id), FileName = EncryptEmailItem.FileName };
                            await SendEncryptedEmailAsync(itemsWithEEMessageAttached, encryptedEmailItem);
                        }
                    }

                    // Runs whether or not the send succeeded, so the temporary message file never
                    // outlives the operation.
                    RemoveEncryptedEmailMessageFile();
                };
            }

            // If the message file was not added (missing or rejected by CanAddExternalItem),
            // UploadAsync finds nothing to upload and completes at once; EncryptEmailItem is then
            // null so nothing is sent.
            await UploadAsync();
        }

        /// <summary>
        /// No upload happens here: the callback is stored and UploadCompleteAsync is called
        /// directly, so success is true unless ActionFailed was already set.
        /// </summary>
        public async Task SendShareAsync(IList<Item> itemsToShare, SendEmailInformation sendEmailInformation, Folder parentFolder)
        {
            if (itemsToShare == null)
            {
                return;
            }

            lock (this.LockObject)
            {
                CurrentCompleteAction = async success =>
                {
                    if (success)
                    {
                        try
                        {
                            // HandleErrorMessage is registered only for the duration of the send
                            // so it can flag view-only sharing errors broadcast by
                            // HandleActionResult during this call.
                            this.messenger.Register<ErrorMessage>(this, this.HandleErrorMessage);
                            await this.SendShareInnerAsync(itemsToShare, sendEmailInformation, parentFolder);
                        }
                        finally
                        {
                            this.messenger.Unregister<ErrorMessage>(this);
                        }
                    }
                };
            }

            await UploadCompleteAsync();
        }

        /// <summary>
        /// Builds share parameters from the options and sends them; ShareOptions and Contacts must
        /// be non-null.
        /// </summary>
        [Interceptor]
        private async Task SendShareInnerAsync(IList<Item> itemsToShare, SendEmailInformation sendEmailInformation, Folder parentFolder)
        {
            this.appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.ViaMeldaRix.Breadcrumb);

            // Stream IDs are used only if link-to-latest is requested and every item has one; a
            // single item without a StreamID makes all items use their Id.
            var canLinkToLatestStreamId = sendEmailInformation.ShareOptions.EffectiveLinkToLatest && itemsToShare.All(x => x.StreamID != null);

            // Unset expiration and download limits become -1, unset boolean options become false,
            // and contacts with an empty email are dropped.
            var sendParams = new ShareSendParams
            {
                CcSender = sendEmailInformation.ShareOptions.SendMeACopy ?? false,
                Emails = sendEmailInformation.Contacts.Where(x => !string.IsNullOrEmpty(x.Contact.Email)).Select(x => x.Contact.Email).ToList(),
                Subject = sendEmailInformation.EmailSubject,
                Body = sendEmailInformation.EmailMessage,
                ExpirationDays = sendEmailInformation.ShareOptions.ExpirationDays ?? -1,
                NotifyOnDownload = sendEmailInformation.ShareOptions.NotifyMeOnDownload ?? false,
                RequireLogin = sendEmailInformation.ShareOptions.RequireRecipientLogin ?? false,
                Items = itemsToShare.Select(x => canLinkToLatestStreamId ? x.StreamID : x.Id).ToList(),
                ShareAccessRight = sendEmailInformation.ShareOptions.ShareAccessRight,
                IsViewOnly = sendEmailInformation.ShareOptions.ShareAccessRight?.IsViewOnly ?? false,
                RequireUserInfo = false,
                SendAnon = false,
                MaxDownloads = sendEmailInformation.ShareOptions.MaxDownloads ?? -1,
                UsesStreamIDs = canLinkToLatestStreamId
            };

            await this.SafeActionExecuteAsync(async () =>
            {
                var query = await this.GetSendShareQuery(sendParams, itemsToShare, parentFolder);
                await query.ExecuteAsync();

                this.messenger.Send(new SendItemsCompleteMessage(itemsToShare.Snapshot(), true));
            }, SendItemsBreadcrumb.ViaMeldaRix);
        }

        /// <summary>
        /// Creates the share-send query and, when a parent URI is found, points it at that base URI
        /// instead of the default.
        /// </summary>
        [Interceptor]
        protected async Task<IQuery<global::MeldaRix.Api.Client.Models.Share>> GetSendShareQuery(ShareSendParams shareSendParams, IList<Item> items, Folder parFolder)
        {
            var query = appService.MeldaRixClient.Shares.CreateSend(shareSendParams);

            var uri = await GetParentUriAsync(items, parFolder);
            if (uri != null)
            {
                query.WithBaseUri(uri);
            }

            return query;
        }

        /// <summary>
        /// Uses the first item's parent if it is a Folder, otherwise parFolder. For a folder with
        /// remote children it fetches Redirection when not already loaded and prefers its Uri;
        /// otherwise it returns the folder's own url.
        /// </summary>
        [Interceptor]
        protected async Task<Uri> GetParentUriAsync(IList<Item> items, Folder parFolder)
        {
            var v = items.FirstOrDefault()?.Parent as Folder;
            v = v ?? parFolder;
            var hasRemoteChildren = v.HasRemoteChildren.GetValueOrDefault();
            if (hasRemoteChildren)
            {
                if (v.Redirection == null)
                    v = (Folder)await this.appService.MeldaRixClient.Items.Get(v.GetObjectUri(true)).Expand("Redirection").ExecuteAsync();

                return v.Redirection?.Uri ?? v.url;
            }

            return v.url;
        }

        /// <summary>
        /// Returns immediately if an upload is already running. With nothing to upload it goes
        /// straight to completion; otherwise it enqueues each path into Destination.url and lets
        /// HandleQueueItemComplete decide when the whole batch is done.
        /// </summary>
        protected async Task UploadAsync()
        {
            if (IsRunning)
                return;

            lock (LockObject)
            {
                IsRunning = true;
            }
            ActionFailed = false;

            if (ItemsToUpload.Count == 0)
            {
                await UploadCompleteAsync();
                return;
            }

            // Unregistering first keeps repeated calls from attaching the completion handler more
            // than once.
            messenger.Unregister<QueueItemCompleteMessage>(this);
            messenger.Register<QueueItemCompleteMessage>(this, HandleQueueItemComplete);

            var tasks = new List<TransferQueueItemTask>();
            foreach (var mountPath in ItemsToUpload.Keys)
            {
                var t = transferQueue.EnqueueExternalUpload(mountPath, Destination.url);
                tasks.Add(t);
            }

            // Tracked uploads are replaced with the new batch, keyed by queue item Id so
            // completion messages can be matched to them.
            TrackedUploads.Clear();
            TrackedUploads.AddRange(tasks.Select(i => new KeyValuePair<string, TransferQueueItemTask>(i.TransferQueueItem.Id, i)));

            // These awaits only wait on each queued task; the completion callback is driven by the
            // queue-complete messages, not by these awaits.
            foreach (var task in tasks)
            {
                await task;
            }
        }

        protected void ResetFlags()
        {
            IsRunning = false;
        }

        /// <summary>
        /// ResetFlags runs first so IsRunning is false while the callback runs; OnSendFinished
        /// follows so it reports ActionFailed and view-only flags set by the callback, and Reset
        /// clears them last.
        /// </summary>
        protected async Task UploadCompleteAsync()
        {
            ResetFlags();

            if (CurrentCompleteAction != null) { await CurrentCompleteAction(!ActionFailed); }
            this.OnSendFinished();
            Reset();
        }

        protected void OnSendFinished()
        {
            SendFinished?.Invoke(this, new SendCompletedEventArgs() { SendFailed = ActionFailed, IsViewOnlyUnsupportedException = HasUnsupportedViewOnlyFileTypes });
        }

        /// <summary>
        /// Non-upload messages are ignored. Each child whose Id is tracked is removed; on Complete
        /// its uploaded file becomes EncryptEmailItem, otherwise ActionFailed is set. Untracked
        /// children are skipped.
        /// </summary>
        private void HandleQueueItemComplete(QueueItemCompleteMessage msg)
        {
            lock (LockObject)
            {
                if (!msg.Type.IsUpload())
                    return;

                var tracked = TrackedUploads;
                if (tracked != null && msg.Children != null)
                {
                    foreach (var qimsg in msg.Children)
                    {
                        if (tracked.ContainsKey(qimsg.TransferQueueItem.Id))
                        {
                            TrackedUploads.Remove(qimsg.TransferQueueItem.Id);

                            if (msg.Status == TransferStatus.Complete)
                            {
                                var file = ((ExternalUploadQueueItem)qimsg.TransferQueueItem).UploadedFile;
                                var localFile = this.CreateFileFromUploadedItem(Destination, file);
                                EncryptEmailItem = localFile;
                            }
                            else
                            {
                                ActionFailed = true;
                            }
                        }
                    }
                }
            }

            // When the last tracked upload is removed, the handler is unregistered and completion
            // is started without being awaited, since message handlers are synchronous.
            if (TrackedUploads.Count == 0)
            {
                messenger.Unregister<QueueItemCompleteMessage>(this);
                UploadCompleteAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The URL is formed by taking the string of the parent's object URI and replacing the
        /// parent Id with the upload Id, e.g. parent Id P1 in …/P1 becomes …/F9 for upload Id F9.
        /// </summary>
        private LocalFile CreateFileFromUploadedItem(Item parent, File upload)
        {
            return new LocalFile()
            {
                Id = upload.Id,
                Name = upload.Name.ToString(),
                FileName = upload.FileName.ToString(),
                url = new Uri(parent.GetObjectUri(false).ToString().Replace(parent.Id, upload.Id))
            };
        }

        /// <summary>
        /// Removes the message file from ItemsToUpload and disk if present; eeFileInfo is cleared
        /// in finally so a failed delete is not retried.
        /// </summary>
        private void RemoveEncryptedEmailMessageFile()
        {
            if (eeFileInfo != null)
            {
                try
                {
                    this.ItemsToUpload.Remove(new MountPointPath(this.eeFileInfo.FullName));

                    if (this.eeFileInfo.Exists)
                    {
                        this.eeFileInfo.Delete();
                    }
                }
                finally
                {
                    this.eeFileInfo = null;
                }
            }
        }

        /// <summary>
        /// Sending requires a created encrypted email with a url, a message item, and
        /// modify-request capability on the current connection.
        /// </summary>
        private bool CanSendEncryptedEmail(Item encryptEmailItem) => EncryptedEmail != null &&
                                                                     EncryptedEmail.url != null &&
                                                                     encryptEmailItem != null &&
                                                                     appService.ConnectionService.ConnectionCapabilities.HasFlag(ConnectionCapability.ExecuteModifyRequests);

        public bool CanCreateEncryptedEmail() => appService.ConnectionService.ConnectionCapabilities.HasFlag(ConnectionCapability.ExecuteModifyRequests);

        /// <summary>
        /// Sends the encrypted email with the message item and attachments, broadcasting
        /// SendEncryptedEmailCompleteMessage on success; failures go through
        /// SafeActionExecuteAsync.
        /// </summary>
        [Interceptor]
        private async Task SendEncryptedEmailAsync(IList<Item> toShare, Item encryptEmailItem)
        {
            this.appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.EncryptedEmail.Breadcrumb);

            var sendParams = new EncryptedEmailSendParams()
            {
                Message = encryptEmailItem,
                Attachments = toShare
            };

            await this.SafeActionExecuteAsync(async () =>
            {
                await GetSendEncryptedEmailQuery(EncryptedEmail.url, sendParams)?.ExecuteAsync();
                this.messenger.Send(new SendEncryptedEmailCompleteMessage());
            }, SendItemsBreadcrumb.EncryptedEmail);
        }

        /// <summary>
        /// Builds creation parameters and stores the server result in EncryptedEmail;
        /// CreateEncryptedEmailCompleteMessage is sent even when the result is null.
        /// </summary>
        [Interceptor]
        protected virtual async Task CreateEncryptedEmailAsync(SendEmailInformation sendEmailInformation)
        {
            bool createEncryptedEmailCommandFailed = false;

            this.appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.EncryptedEmail.Breadcrumb);

            // RequireUserInfo is the inverse of RequireLogin and stays null when RequireLogin is
            // null, e.g. RequireLogin true gives RequireUserInfo false.
            var createParams = new EncryptedEmailCreateParams()
            {
                NotifyOnUse = sendEmailInformation.ShareOptions.NotifyMeOnDownload,
                ToRecipients =
                    sendEmailInformation.Contacts
                        .Where(c => !string.IsNullOrWhiteSpace(c.Contact.Email))
                        .Select(c => new Principal
                        {
                            Email = c.Contact.Email
                        })
                        .ToList(),
                Subject = sendEmailInformation.EmailSubject,
                ExpirationDays = sendEmailInformation.ShareOptions.ExpirationDays,
                SendSeparateActivation = false,
                RequireLogin = sendEmailInformation.ShareOptions.RequireRecipientLogin,
                RequireUserInfo = sendEmailInformation.ShareOptions.RequireRecipientLogin == null ? null : !sendEmailInformation.ShareOptions.RequireRecipientLogin
            };

            await this.SafeActionExecuteAsync(async () =>
            {
                createEncryptedEmailCommandFailed = true;
                EncryptedEmail = await GetCreateEncryptedEmailQuery(createParams)?.ExecuteAsync();
                createEncryptedEmailCommandFailed = EncryptedEmail == null;
                this.messenger.Send(new CreateEncryptedEmailCompleteMessage(EncryptedEmail));
            }, SendItemsBreadcrumb.EncryptedEmail);
        }

        /// <summary>
        /// Both query factories return null when the client is unavailable.
        /// </summary>
        [Interceptor]
        protected IQuery<EncryptedEmail> GetCreateEncryptedEmailQuery(EncryptedEmailCreateParams createParams) => appService.MeldaRixClient?.EncryptedEmails.Create(createParams);

        [Interceptor]
        protected IQuery GetSendEncryptedEmailQuery(Uri url, EncryptedEmailSendParams sendParams) => appService.MeldaRixClient?.EncryptedEmails.Send(url, sendParams);

        /// <summary>
        /// Does nothing if the file does not exist. Otherwise builds a placeholder File with a
        /// random alias URL and either queues it or sets HasZoneViolation when CanAddExternalItem
        /// rejects it.
        /// </summary>
        private void AddExternalPath(MountPointPath path, IList<Item> items, string filenameToUse = null)
        {
            var fileInfo = new FileInfo(path.ToString());

            if (fileInfo.Exists)
            {
                var newItem = new File()
                {
                    Parent = Destination,
                    FileName = filenameToUse ?? fileInfo.Name,
                    Name = filenameToUse ?? fileInfo.Name,
                    FileSizeBytes = fileInfo.Length,
                    url = MeldaRixClient.Items.GetAlias(Guid.NewGuid().ToString())
                };

                if (CanAddExternalItem(newItem, items))
                {
                    HasZoneViolation = false;
                    EncryptEmailItem = newItem;
                    this.ItemsToUpload.Add(path, newItem);
                }
                else
                {
                    HasZoneViolation = true;
                }
            }
        }

        /// <summary>
        /// Returns true when the action completes; any exception is handed to HandleActionResult
        /// and reported as false instead of propagating.
        /// </summary>
        public async Task<bool> SafeActionExecuteAsync(Func<Task> actionToExecute, BreadcrumbBase breadcrumbBase)
        {
            try
            {
                await actionToExecute();
                return true;
            }
            catch (Exception ex)
            {
                this.HandleActionResult(ex, breadcrumbBase);
                return false;
            }
        }

        /// <summary>
        /// Non-ignorable exceptions go to reporting, ignorable ones only to the log. Cancellation
        /// stops there with no ErrorMessage. Certificate HResults on an HttpRequestException become
        /// user-displayable messages; anything else is wrapped by the breadcrumb, or kept as is
        /// when there is none.
        /// </summary>
        protected void HandleActionResult(Exception actionException, BreadcrumbBase breadcrumbBase, bool suppressException = false)
        {
            if (actionException == null || suppressException)
            {
                return;
            }

            if (!actionException.IsIgnorableException())
            {
                this.appService.ReportingService.HandledException(actionException);
            }
            else
            {
                this.appService.LoggingService.Error(actionException);
            }

            if (actionException is TaskCanceledException)
            {
                return;
            }

            Exception innerException = null;

            if (actionException is HttpRequestException httpRequestException)
            {
                switch (httpRequestException.HResult)
                {

                    case CertificateExpiredHResult:
                        {
                            innerException = new UserDisplayableException(ViewModelResources.Current.CertificateExpired);
                            break;
                        }

                    case CertificateBadHostHResult:
                        {
                            innerException = new UserDisplayableException(ViewModelResources.Current.CertificateBadHost);
                            break;
                        }

                    case CertificateSelfSignedHResult:
                        {
                            innerException = new UserDisplayableException(ViewModelResources.Current.CertificateSelfSigned);
                            break;
                        }
                }
            }

            if (innerException == null)
            {
                innerException = breadcrumbBase == null ? actionException : breadcrumbBase.ToException(actionException);
            }

            // An empty breadcrumb string stands in when none is given.
            var breadcrumb = breadcrumbBase == null ? "" : breadcrumbBase.Breadcrumb;

            this.messenger.Send(new ErrorMessage(innerException, breadcrumb));
        }

        /// <summary>
        /// Only view-only sharing rejections from the server are acted on, marking the send as
        /// failed and flagging the unsupported file types for SendFinished.
        /// </summary>
        private void HandleErrorMessage(ErrorMessage errorMessage)
        {
            if (errorMessage?.Exception?.InnerException is ODataException exception && exception.IsViewOnlySharingException())
            {
                HasUnsupportedViewOnlyFileTypes = true;
                ActionFailed = true;
            }
        }
    }
}
