// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Actions), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services.Capabilities;

namespace MeldaRix.Client.Core.Actions
{
    /// <summary>The two tabs of the workflows screen.</summary>
    public enum DashboardView
    {
        Initiated,
        Shared
    }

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

    /// <summary>
    /// Runs the actions against the signed-in client's account. Each call reads the current
    /// client from the application service, so it follows sign-in and sign-out. Failures are
    /// returned in the <see cref="ActionResult"/>, not thrown.
    /// </summary>
    public class ActionService : IActionService, IFolderActions, IItemActions, IWorkflowActions, IAccessControlActions, IRightSignatureActions
    {
        private readonly MeldaRix.Client.Services.IAppService appService;

        public ActionService(MeldaRix.Client.Services.IAppService appService)
        {
            this.appService = appService ?? throw new ArgumentNullException(nameof(appService));
        }

        public IFolderActions FolderActions => this;

        public IItemActions ItemActions => this;

        public IWorkflowActions WorkflowActions => this;

        public IAccessControlActions AccessControlActions => this;

        public IRightSignatureActions RightSignatureActions => this;

        bool? IFolderActions.CanShare(IItemCapabilities capabilities, Folder? parent, IEnumerable<Item> items, ShareMode shareMode)
        {
            if (capabilities == null || items == null)
            {
                return null;
            }

            var list = items.ToList();
            if (list.Count == 0 || list.Any(i => i == null || i.Info?.CanView == false))
            {
                return false;
            }

            switch (shareMode)
            {
                case ShareMode.Send:
                    return capabilities.SupportsSharingSend() && list.All(i => i.Info?.CanSend != false);
                case ShareMode.Request:
                    return parent != null && parent.Info?.CanUpload == true;
                default:
                    return (capabilities.SupportsSharingSend() || capabilities.SupportsGetSendLink()) && list.All(i => i.Info?.CanSend != false);
            }
        }

        bool IFolderActions.CanRequestFiles(IItemCapabilities capabilities, Folder folder, ShareMode shareMode, AccountPreferences? preferences)
        {
            return capabilities != null && folder != null && folder.Info?.CanUpload == true && shareMode != ShareMode.Send;
        }

        Task<ActionResult<Item>> IFolderActions.ToggleFavoriteAsync(Item item)
        {
            return RunAsync(() =>
            {
                var stored = Store.FindItem(item.url) ?? throw NotFound(item);
                stored.Favorite = stored.Favorite == null
                    ? new Favorite { Item = stored, url = Store.UriFor("Favorites", stored.Id) }
                    : null;
                return stored;
            });
        }

        Task<ActionResult> IFolderActions.DeleteChildItemsAsync(Folder? parent, IEnumerable<Item> items, bool singleVersion, IItemCapabilities capabilities)
        {
            return RunAsync(() =>
            {
                var store = Store;
                var folder = parent == null ? null : store.FindItem(parent.url) as Folder;
                if (folder != null && folder.Info?.CanDeleteChildItems == false)
                {
                    throw new MeldaRix.Api.Client.Exceptions.ODataException(System.Net.HttpStatusCode.Forbidden, ExceptionReason.Forbidden, "Items of this folder cannot be deleted.");
                }

                foreach (var item in items.ToList())
                {
                    var stored = store.FindItem(item.Id) ?? throw NotFound(item);
                    store.Remove(stored);
                }
            });
        }

        Task<ActionResult<IEnumerable<Item>>> IItemActions.CopyItemsAsync(IEnumerable<Item> items, Folder destination, bool overwrite)
        {
            return RunAsync<IEnumerable<Item>>(() =>
            {
                var store = Store;
                var target = store.FindItem(destination.url) as Folder ?? throw NotFound(destination);
                if (target.Info?.CanUpload == false)
                {
                    throw new MeldaRix.Api.Client.Exceptions.ODataException(System.Net.HttpStatusCode.Forbidden, ExceptionReason.Forbidden, "Items cannot be added to this folder.");
                }

                return items.Select(i => store.Copy(store.FindItem(i.url) ?? throw NotFound(i), target, overwrite)).ToList();
            });
        }

        Task<ActionResult> IItemActions.EditNotesAsync(Item item, string notes)
        {
            return RunAsync(() =>
            {
                var stored = Store.FindItem(item.url) ?? throw NotFound(item);
                stored.Description = notes;
                item.Description = notes;
            });
        }

        string IItemActions.GetWebAppLink(Item item)
        {
            var baseUri = Client.BaseUri;
            return $"{baseUri.Scheme}://{baseUri.Authority}/home/shared/{Uri.EscapeDataString(item.Id ?? MeldaRix.Api.Client.MeldaRixStore.IdFromUri(item.url) ?? string.Empty)}";
        }

        Task<ActionResult<Tuple<Workflow, Uri>>> IWorkflowActions.CreateWorkflowAsync(WorkflowType workflowType, File file, IEnumerable<WorkflowParticipant> participants, DateTime due, string message, bool restartOnNewVersion)
        {
            return RunAsync(() =>
            {
                var store = Store;
                var stored = store.FindItem(file.url) as File ?? throw NotFound(file);
                var workflow = store.AddWorkflow(new Workflow
                {
                    Name = stored.Name,
                    WorkflowType = new SafeEnum<WorkflowType>(workflowType),
                    Participants = participants?.ToList() ?? new List<WorkflowParticipant>(),
                    Status = WorkflowStatus.InProgress,
                    DueDate = due,
                    Message = message,
                    RestartOnNewVersion = restartOnNewVersion,
                    LastStatusUpdate = DateTime.UtcNow
                });
                var baseUri = Client.BaseUri;
                var link = new Uri($"{baseUri.Scheme}://{baseUri.Authority}/home/workflows/{workflow.Id}");
                workflow.Link = link.ToString();
                return Tuple.Create(workflow, link);
            });
        }

        bool IWorkflowActions.CanCreateWorkflow(IItemCapabilities capabilities, Item item, Item? parent)
        {
            return capabilities != null && item is File && item.Info?.CanView != false
                && Store.Account.Preferences?.EnableDocumentApprovalWorkflow == true;
        }

        bool IAccessControlActions.CanAddToFolder(Folder folder)
        {
            return folder != null && folder.Info?.CanManagePermissions == true;
        }

        /// <summary>Sending for signature needs the account's e-signature add-on.</summary>
        RightSignatureStatus IRightSignatureActions.CanSendForSignature(IItemCapabilities capabilities)
        {
            return Store.HasESignature ? RightSignatureStatus.Allowed : RightSignatureStatus.NotAllowed;
        }

        /// <summary>Records one signature document for the files; the result is the document's page.</summary>
        Task<ActionResult<RightSignatureResponse>> IRightSignatureActions.SendForSignatureAsync(IEnumerable<Item> items)
        {
            return RunAsync(() =>
            {
                var store = Store;
                if (!store.HasESignature)
                {
                    return new RightSignatureResponse(RightSignatureStatus.NotAllowed, null);
                }

                var document = new ESignatureDocument { Id = Guid.NewGuid().ToString("N") };
                foreach (var item in items)
                {
                    ((store.FindItem(item.url) as File) ?? throw NotFound(item)).ESignatureDocument = document;
                }

                var baseUri = Client.BaseUri;
                return new RightSignatureResponse(RightSignatureStatus.DocumentsSentForSignature, new Uri($"{baseUri.Scheme}://{baseUri.Authority}/home/esignature/{document.Id}"));
            });
        }

        private MeldaRix.Api.Client.IMeldaRixClient Client
            => appService.MeldaRixClient ?? throw new InvalidOperationException("No account is signed in.");

        private MeldaRix.Api.Client.MeldaRixStore Store
            => (Client as MeldaRix.Api.Client.InternalMeldaRixClient)?.Store ?? throw new InvalidOperationException("The client keeps no account store.");

        private static Exception NotFound(Item item)
        {
            return new MeldaRix.Api.Client.Exceptions.ODataException(System.Net.HttpStatusCode.NotFound, ExceptionReason.NotFound, $"The item {item?.Name ?? item?.Id} does not exist.");
        }

        private static Task<ActionResult> RunAsync(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                    return new ActionResult(null);
                }
                catch (Exception ex)
                {
                    return new ActionResult(ex);
                }
            });
        }

        private static Task<ActionResult<T>> RunAsync<T>(Func<T> action)
        {
            return Task.Run(() =>
            {
                try
                {
                    return new ActionResult<T>(action(), null);
                }
                catch (Exception ex)
                {
                    return new ActionResult<T>(default!, ex);
                }
            });
        }
    }
}
