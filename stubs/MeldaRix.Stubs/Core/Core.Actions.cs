// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Actions), which is not in this repo.
#nullable enable
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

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
        public ActionResult(T result, Exception? exception)
            : base(exception)
        {
            Result = result;
        }

        public T Result { get; }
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

    /// <summary>Folder actions.</summary>
    public interface IFolderActions
    {
    }

    /// <summary>Item actions.</summary>
    public interface IItemActions
    {
    }

    /// <summary>Workflow actions.</summary>
    public interface IWorkflowActions
    {
    }

    /// <summary>Access control actions.</summary>
    public interface IAccessControlActions
    {
    }

    /// <summary>The actions the client runs against the account.</summary>
    public interface IActionService
    {
        IFolderActions FolderActions { get; }

        IItemActions ItemActions { get; }

        IWorkflowActions WorkflowActions { get; }

        IAccessControlActions AccessControlActions { get; }
    }
}
