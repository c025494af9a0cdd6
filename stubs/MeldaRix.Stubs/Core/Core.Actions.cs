// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Actions), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services.Capabilities;

namespace MeldaRix.Client.Core.Actions
{
    /// <summary>Outcome of an action: success unless an exception was caught.</summary>
    public class ActionResult
    {
        public ActionResult(Exception? exception)
        {
            Exception = exception;
        }

        public Exception? Exception { get; }

        public bool Success => Exception == null;

        public static ActionResult<T> Create<T>(T result, Exception? exception)
        {
            return new ActionResult<T>(result, exception);
        }
    }

    /// <summary>Outcome of an action together with its result.</summary>
    public class ActionResult<T> : ActionResult
    {
        public ActionResult(T result, Exception? exception, bool isAsyncOperation = false)
            : base(exception)
        {
            Result = result;
            IsAsyncOperation = isAsyncOperation;
        }

        public T Result { get; }

        /// <summary>The server accepted the work and finishes it later; the result holds no items yet.</summary>
        public bool IsAsyncOperation { get; }
    }

    /// <summary>
    /// Runs an asynchronous action and captures any exception in the <see cref="ActionResult"/>
    /// instead of throwing it. Awaiting the instance runs the action.
    /// </summary>
    public class SafeAction
    {
        private readonly Func<Task> action;

        public SafeAction(Func<Task> action)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public async Task<ActionResult> ExecuteAsync()
        {
            try
            {
                await action().ConfigureAwait(false);
                return new ActionResult(null);
            }
            catch (Exception ex)
            {
                return new ActionResult(ex);
            }
        }

        public TaskAwaiter<ActionResult> GetAwaiter()
        {
            return ExecuteAsync().GetAwaiter();
        }
    }

    /// <summary>What a share is made for.</summary>
    public enum ShareMode
    {
        Any,
        Send,
        Request
    }

    /// <summary>Whether items can be, or have been, sent for signature.</summary>
    public enum RightSignatureStatus
    {
        NotAllowed,
        Allowed,
        DocumentsSentForSignature
    }

    /// <summary>Answer to a send-for-signature request: its status and the page that continues it.</summary>
    public class RightSignatureResponse
    {
        public RightSignatureResponse(RightSignatureStatus status, Uri? url)
        {
            Status = status;
            Url = url;
        }

        public RightSignatureStatus Status { get; }

        public Uri? Url { get; }
    }

    /// <summary>Folder actions.</summary>
    public interface IFolderActions
    {
        /// <summary>Whether the items can be shared in the given mode; null when it cannot be told (no capabilities).</summary>
        bool? CanShare(IItemCapabilities capabilities, Folder? parent, IEnumerable<Item> items, ShareMode shareMode);

        bool CanRequestFiles(IItemCapabilities capabilities, Folder folder, ShareMode shareMode, AccountPreferences? preferences);

        /// <summary>Adds the item to the favorites, or removes it; the result is the item as it is now.</summary>
        Task<ActionResult<Item>> ToggleFavoriteAsync(Item item);

        Task<ActionResult> DeleteChildItemsAsync(Folder? parent, IEnumerable<Item> items, bool singleVersion, IItemCapabilities capabilities);
    }

    /// <summary>Item actions.</summary>
    public interface IItemActions
    {
        /// <summary>Copies the items into the destination; the result holds the copies.</summary>
        Task<ActionResult<IEnumerable<Item>>> CopyItemsAsync(IEnumerable<Item> items, Folder destination, bool overwrite);

        Task<ActionResult> EditNotesAsync(Item item, string notes);

        /// <summary>The address of the item in the web application.</summary>
        string GetWebAppLink(Item item);
    }

    /// <summary>Workflow actions.</summary>
    public interface IWorkflowActions
    {
        /// <summary>Starts a workflow on the file; the result is the workflow and the page that shows it.</summary>
        Task<ActionResult<Tuple<Workflow, Uri>>> CreateWorkflowAsync(WorkflowType workflowType, File file, IEnumerable<WorkflowParticipant> participants, DateTime due, string message, bool restartOnNewVersion);

        bool CanCreateWorkflow(IItemCapabilities capabilities, Item item, Item? parent);
    }

    /// <summary>Access control actions.</summary>
    public interface IAccessControlActions
    {
        bool CanAddToFolder(Folder folder);
    }

    /// <summary>Sending documents for signature.</summary>
    public interface IRightSignatureActions
    {
        RightSignatureStatus CanSendForSignature(IItemCapabilities capabilities);

        Task<ActionResult<RightSignatureResponse>> SendForSignatureAsync(IEnumerable<Item> items);
    }

    /// <summary>The actions the client runs against the account.</summary>
    public interface IActionService
    {
        IFolderActions FolderActions { get; }

        IItemActions ItemActions { get; }

        IWorkflowActions WorkflowActions { get; }

        IAccessControlActions AccessControlActions { get; }

        IRightSignatureActions RightSignatureActions { get; }
    }
}
