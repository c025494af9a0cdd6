// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.RemoteAction), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using MeldaRix.Client.Windows.Cbfs.Mount;

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction
{
    public enum ItemType
    {
        None,
        File,
        Folder,
    }

    [Flags]
    public enum QueueState
    {
        Empty = 0,
        HasRunnableActions = 1,
        HasConflictedActions = 2,
        HasWaitingActions = 4,
    }

    public enum FailedActionType
    {
        Upload,
        Download,
        CreateFolder,
        Rename,
        Move,
        Delete,
    }

    /// <summary>The state of a queued remote action.</summary>
    public class RemoteActionStatus
    {
        public string? ErrorMessage { get; set; }
    }

    /// <summary>A change made on the drive that waits to be sent to the server.</summary>
    public interface IRemoteAction
    {
        /// <summary>The drive's local id of the item the action is about.</summary>
        MeldaRix.Client.Windows.Models.Types.LocalId Id { get; }

        RemoteActionStatus Status { get; }

        ItemType GetItemType();

        string GetItemName();

        string GetNewItemName();
    }

    /// <summary>A remote action over one local path.</summary>
    public abstract class RemoteActionBase : IRemoteAction
    {
        /// <summary>
        /// An action about the item with the given local id; when none is given, the drive's local id of its
        /// path (a full local path under a mount point of the app's drive, or a drive path), or a new number
        /// for a path outside the drive.
        /// </summary>
        protected RemoteActionBase(string path, ItemType itemType, MeldaRix.Client.Windows.Models.Types.LocalId? id = null)
        {
            Id = id ?? (ServiceLocator.IsLocationProviderSet && DriveStore.TryGetInternalPath(ServiceLocator.Current.GetInstance<IMountPointService>(), path, out var internalPath) ? DriveLocalIds.For(internalPath) : DriveLocalIds.New());
            Path = path;
            ItemType = itemType;
        }

        public MeldaRix.Client.Windows.Models.Types.LocalId Id { get; protected set; }

        public string Path { get; }

        public ItemType ItemType { get; }

        public RemoteActionStatus Status { get; } = new RemoteActionStatus();

        public ItemType GetItemType() => ItemType;

        public virtual string GetItemName() => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));

        public virtual string GetNewItemName() => GetItemName();

        public override string ToString() => $"{GetType().Name} {Id} {Path}";
    }

    /// <summary>The queue of remote actions.</summary>
    public interface IRemoteActionQueue
    {
        event EventHandler<QueueState> StateChanged;

        event EventHandler<int> ActionCountChanged;

        QueueState State { get; }
    }

    /// <summary>A plain in-memory queue of remote actions.</summary>
    public class RemoteActionQueue : IRemoteActionQueue
    {
        private readonly object gate = new object();
        private readonly List<IRemoteAction> actions = new List<IRemoteAction>();
        private QueueState state;

        public event EventHandler<QueueState>? StateChanged;

        public event EventHandler<int>? ActionCountChanged;

        public QueueState State
        {
            get { lock (gate) { return state; } }
        }

        public void Enqueue(IRemoteAction action)
        {
            int count;
            lock (gate)
            {
                actions.Add(action);
                count = actions.Count;
            }

            Changed(count);
        }

        public bool Complete(IRemoteAction action)
        {
            int count;
            lock (gate)
            {
                if (!actions.Remove(action))
                {
                    return false;
                }

                count = actions.Count;
            }

            Changed(count);
            return true;
        }

        public IReadOnlyList<IRemoteAction> GetActions()
        {
            lock (gate)
            {
                return actions.ToList();
            }
        }

        private void Changed(int count)
        {
            QueueState newState = count > 0 ? QueueState.HasRunnableActions : QueueState.Empty;
            bool stateChanged;
            lock (gate)
            {
                stateChanged = newState != state;
                state = newState;
            }

            ActionCountChanged?.Invoke(this, count);
            if (stateChanged)
            {
                StateChanged?.Invoke(this, newState);
            }
        }
    }

    /// <summary>A remote action that failed for good.</summary>
    public class FailedAction
    {
        public FailedAction(FailedActionType actionType, ItemType itemType, string itemName, string actionDescription)
        {
            ActionType = actionType;
            ItemType = itemType;
            ItemName = itemName;
            ActionDescription = actionDescription;
        }

        public FailedActionType ActionType { get; }

        public ItemType ItemType { get; }

        public string ItemName { get; }

        public string ActionDescription { get; }
    }

    public interface IFailedActionService
    {
        event EventHandler FailedActionsChanged;

        List<FailedAction> GetFailedActions();

        void Clear();
    }

    /// <summary>Keeps the failed actions in memory.</summary>
    public class FailedActionService : IFailedActionService
    {
        private readonly object gate = new object();
        private readonly List<FailedAction> failedActions = new List<FailedAction>();

        public event EventHandler? FailedActionsChanged;

        public void Add(FailedAction failedAction)
        {
            lock (gate)
            {
                failedActions.Add(failedAction);
            }

            FailedActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<FailedAction> GetFailedActions()
        {
            lock (gate)
            {
                return failedActions.ToList();
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                failedActions.Clear();
            }

            FailedActionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Stores the pending remote actions.</summary>
    public interface IPendingActionDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class PendingActionDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IPendingActionDatabase
    {
        public PendingActionDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "pendingactions.db")
        {
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions
{
    /// <summary>Uploads a local file.</summary>
    public class UploadFile : RemoteActionBase
    {
        public UploadFile(string path)
            : base(path, ItemType.File)
        {
        }
    }

    /// <summary>Renames an item.</summary>
    public class RenameItem : RemoteActionBase
    {
        public RenameItem(string path, string newName, ItemType itemType)
            : base(path, itemType)
        {
            NewName = newName;
        }

        public string NewName { get; set; }

        public override string GetNewItemName() => NewName;
    }

    /// <summary>Creates a folder.</summary>
    public interface ICreateFolderAction : IRemoteAction
    {
    }

    public class CreateFolder : RemoteActionBase, ICreateFolderAction
    {
        public CreateFolder(string path)
            : base(path, ItemType.Folder)
        {
        }
    }
}
