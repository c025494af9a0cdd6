// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Services
{
    /// <summary>Actions of the drive that the app itself starts (load, refresh, look up).</summary>
    public interface IInternalActionService
    {
        Task LoadConnectorRootFolder(string connectorFolderId, Uri hostUri);

        Task RefreshFolderById(RefreshContext refreshContext, string folderId);

        Task RefreshFolderByPath(RefreshContext refreshContext, MountPointPath folderPath);

        Task RefreshFolderByPath(RefreshContext refreshContext, InternalPath folderPath);

        Task<(bool Success, T Item)> TryGetItem<T>(MountPointPath path) where T : class, IFileSystemItemBase;

        Task<IEnumerable<IFileSystemItemBase>> GetItems(IEnumerable<MountPointPath> paths);
    }

    /// <summary>Files open on the drive.</summary>
    public interface IRunningFiles
    {
        bool IsFileOpenLocally(LocalId localId);

        event EventHandler<MountPointPath> FileOpen;

        event EventHandler<MountPointPath> FileClosed;

        IReadOnlyCollection<MountPointPath> GetCurrentOpenFiles();
    }

    /// <summary>Whether this client version has reached its end of life.</summary>
    public interface IEndOfLifeClientService
    {
        event EventHandler StatusChanged;

        bool IsClientEndOfLife { get; }

        void SetClientAsEndOfLife(string message);

        /// <summary>Asks the back end whether this version is retired, and marks it when it is.</summary>
        Task<(bool isEOL, string message)> CheckEndOfLife();

        void OpenUpgradePage();
    }

    /// <summary>Looks up the drive's items by path.</summary>
    public interface IItemService
    {
        Task<IFileSystemItemBase?> GetAsync(InternalPath path);

        Task<IFileSystemItemBase?> GetAsync(MountPointPath path);

        Task<T?> GetAsync<T>(InternalPath path) where T : class, IFileSystemItemBase;

        Task<(bool Success, IEnumerable<IFileSystemItemBase> Children)> TryGetChildren(InternalPath folderPath);

        /// <summary>Every path of the drive where the server item shows (it can show under Favorites too).</summary>
        IReadOnlyCollection<InternalPath> GetLocalPaths(string itemId);

        /// <summary>The folder the drive holds for the server id, read from its local record.</summary>
        FileSystemFolder GetLocalFolderWithoutNameOrPath(MeldaRix.Client.Windows.Models.Types.MeldaRixId id);
    }

    /// <summary>Reads items from the server.</summary>
    public interface IRemoteItemService
    {
        Folder GetTop();

        Task<Item> GetItemWithSemanticPath(Uri semanticPath);

        Task<Item> GetForViewDetails(Item item, MeldaRix.Client.Services.Capabilities.IItemCapabilities capabilities, CancellationToken ct);

        Task<User> GetFolderOwner(Folder folder);
    }

    public enum DatabaseInsertResult
    {
        Inserted,
        Skipped,
    }

    /// <summary>Keeps reported exceptions until they are sent.</summary>
    public interface IExceptionDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
        Task<int> GetCount();

        Task<DatabaseInsertResult> Insert(Exception exception);

        Task DeleteExceptions(int count);
    }

    /// <summary>Keeps reported exceptions in memory while its database is open; an exception
    /// already kept (same type, message and stack) is skipped.</summary>
    public class ExceptionDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IExceptionDatabase
    {
        private readonly object gate = new object();
        private readonly List<Exception> exceptions = new List<Exception>();
        private readonly HashSet<string> seen = new HashSet<string>();

        public ExceptionDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "exceptions.db")
        {
        }

        public Task<int> GetCount()
        {
            lock (gate)
            {
                return Task.FromResult(exceptions.Count);
            }
        }

        public Task<DatabaseInsertResult> Insert(Exception exception)
        {
            string key = exception.GetType().FullName + "|" + exception.Message + "|" + exception.StackTrace;
            lock (gate)
            {
                if (!seen.Add(key))
                {
                    return Task.FromResult(DatabaseInsertResult.Skipped);
                }

                exceptions.Add(exception);
                return Task.FromResult(DatabaseInsertResult.Inserted);
            }
        }

        public Task DeleteExceptions(int count)
        {
            lock (gate)
            {
                exceptions.RemoveRange(0, Math.Min(count, exceptions.Count));
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>The dummy items the drive shows while it loads.</summary>
    public interface IDummyItemsService
    {
        FileSystemFile GetDummyConnectorFile();

        FileSystemFile GetRefreshInProgressFile();

        bool IsDummyConnectorItemPath(InternalPath path);
    }

    public class AppStatesEventArgs : EventArgs
    {
        public AppStatesEventArgs(AppState previousAppState, AppState currentAppState)
        {
            PreviousAppState = previousAppState;
            CurrentAppState = currentAppState;
        }

        public AppState PreviousAppState { get; }

        public AppState CurrentAppState { get; }
    }

    /// <summary>Keeps the app's state flags.</summary>
    public interface IAppStateMaintainer
    {
        event EventHandler<AppStatesEventArgs> AppStateChanged;

        void Start();

        AppState GetAppState();
    }

    /// <summary>
    /// Keeps the app's state flags from what the engine knows: the session (created, deleted), the drive (mounted,
    /// unmounted), the connection service's network state and the remote action queue's count; once started, it
    /// follows them and raises a change event.
    /// </summary>
    public class AppStateMaintainer : IAppStateMaintainer
    {
        private readonly object gate = new object();
        private readonly MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ILoginService loginService;
        private readonly IFilesystemProvider drive;
        private readonly MeldaRix.Client.Core.Services.Connection.IConnectionService connectionService;
        private readonly MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue actionQueue;
        private AppState state;
        private bool started;

        public AppStateMaintainer(
            MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ILoginService loginService,
            IFilesystemProvider drive,
            MeldaRix.Client.Core.Services.Connection.IConnectionService connectionService,
            MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue actionQueue)
        {
            this.loginService = loginService;
            this.drive = drive;
            this.connectionService = connectionService;
            this.actionQueue = actionQueue;
        }

        public event EventHandler<AppStatesEventArgs>? AppStateChanged;

        public void Start()
        {
            lock (gate)
            {
                if (started)
                {
                    return;
                }

                started = true;
            }

            loginService.CreateSessionFinished += (sender, e) =>
            {
                if (e.IsSessionCreated)
                {
                    Set(AppState.UserAuthenticated, true);
                }
            };
            loginService.DeleteSessionFinished += (sender, e) => Set(AppState.UserAuthenticated, false);
            drive.MountChanged += (sender, mounted) => Set(AppState.DriveMounted, mounted);
            connectionService.ConnectionChanged += (sender, e) => Set(AppState.NetworkAvailable, e.IsConnected);
            actionQueue.ActionCountChanged += (sender, count) => Set(AppState.HasPendingActions, count > 0);
            Set(AppState.DriveMounted, drive.IsMounted());
            Set(AppState.NetworkAvailable, connectionService.IsConnected());
            Set(AppState.HasPendingActions, actionQueue.State.HasFlag(MeldaRix.Client.Windows.Cbfs.RemoteAction.QueueState.HasRunnableActions));
        }

        public AppState GetAppState()
        {
            lock (gate)
            {
                return state;
            }
        }

        private void Set(AppState flags, bool on)
        {
            AppState previous;
            AppState current;
            lock (gate)
            {
                previous = state;
                state = on ? state | flags : state & ~flags;
                current = state;
            }

            if (previous != current)
            {
                AppStateChanged?.Invoke(this, new AppStatesEventArgs(previous, current));
            }
        }
    }

    /// <summary>Versions of files in the storage service.</summary>
    public interface IOakwoodResourceService
    {
        Task<List<MeldaRix.Client.Windows.Models.App.OakwoodItem>> GetFileVersions(IFileSystemOakwoodItem item, int skip, int take);

        Task DeleteItemVersions(List<MeldaRix.Client.Windows.Models.App.OakwoodItem> versions);
    }

    /// <summary>Searches the user's items.</summary>
    public interface IItemSearcher
    {
        /// <summary>The first item of the drive whose id starts with the prefix.</summary>
        Task<(bool Success, IFileSystemItem Item)> TryGetItemStartingWithId(string idPrefix);
    }

    /// <summary>Reacts to the connection going on- and offline.</summary>
    public interface IConnectionChangeHandler
    {
        event EventHandler<bool> ConnectionStateChanged;

        bool IsOnline { get; }
    }

    /// <summary>Asks the service for an app update.</summary>
    public interface IAppUpdateRequestService
    {
        /// <summary>Whether updates are installed by the service (auto-update on) rather than by the user.</summary>
        bool ShouldRequestServiceForUpdate { get; }

        /// <summary>Asks the service to download and install the update; progress is reported in percent.</summary>
        Task RequestUpdate(Version? canaryVersion, Action<int> progress);
    }

    /// <summary>The user's local storage folders (temporary files and the like).</summary>
    public interface ILocalStorageService
    {
        System.IO.DirectoryInfo GetTemporaryFolderForUser(User user);
    }

    /// <summary>Keeps each user's temporary folder under a root folder, creating it on first use.</summary>
    public class LocalStorageService : ILocalStorageService
    {
        private readonly string rootFolder;

        public LocalStorageService(string rootFolder)
        {
            this.rootFolder = rootFolder;
        }

        public System.IO.DirectoryInfo GetTemporaryFolderForUser(User user)
        {
            string userFolder = string.IsNullOrEmpty(user?.Id) ? "Default" : user!.Id;
            return System.IO.Directory.CreateDirectory(System.IO.Path.Combine(rootFolder, userFolder, "Temp"));
        }
    }
}
