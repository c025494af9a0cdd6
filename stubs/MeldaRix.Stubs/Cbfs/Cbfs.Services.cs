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

        Task<(bool Success, T Item)> TryGetItem<T>(MountPointPath path) where T : class, IFileSystemItemBase;

        Task<IEnumerable<IFileSystemItemBase>> GetItems(IEnumerable<MountPointPath> paths);
    }

    /// <summary>Files open on the drive.</summary>
    public interface IRunningFiles
    {
        bool IsFileOpenLocally(string localId);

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

        void OpenUpgradePage();
    }

    /// <summary>Looks up the drive's items by path.</summary>
    public interface IItemService
    {
        Task<IFileSystemItemBase?> GetAsync(InternalPath path);

        Task<T?> GetAsync<T>(InternalPath path) where T : class, IFileSystemItemBase;

        Task<(bool Success, IEnumerable<IFileSystemItemBase> Children)> TryGetChildren(InternalPath folderPath);

        IEnumerable<MountPointPath> GetLocalPaths(string itemId);

        (bool Found, IFileSystemItemBase Info) GetLocalFolderWithoutNameOrPath(MeldaRix.Client.Windows.Models.Types.MeldaRixId id);
    }

    /// <summary>Item and folder actions shared with the other clients.</summary>
    public interface IActionService
    {
        MeldaRix.Client.Core.Actions.IFolderActions FolderActions { get; }
    }

    /// <summary>Reads items from the server.</summary>
    public interface IRemoteItemService
    {
        Folder GetTop();

        Task<Item> GetItemWithSemanticPath(Uri semanticPath);

        Task<Item> GetForViewDetails(Item item, MeldaRix.Client.Services.Capabilities.IItemCapabilities capabilities, CancellationToken ct);
    }

    public enum DatabaseInsertResult
    {
        Inserted,
        Skipped,
    }

    /// <summary>Keeps reported exceptions until they are sent.</summary>
    public interface IExceptionDatabase
    {
        bool IsInitialized { get; }

        Task<int> GetCount();

        DatabaseInsertResult Insert(Exception exception);

        Task DeleteExceptions(int count);
    }

    /// <summary>Keeps reported exceptions in memory.</summary>
    public class ExceptionDatabase : IExceptionDatabase
    {
        private readonly object gate = new object();
        private readonly List<Exception> exceptions = new List<Exception>();
        private readonly HashSet<string> seen = new HashSet<string>();

        public bool IsInitialized => true;

        public Task<int> GetCount()
        {
            lock (gate)
            {
                return Task.FromResult(exceptions.Count);
            }
        }

        public DatabaseInsertResult Insert(Exception exception)
        {
            string key = exception.GetType().FullName + "|" + exception.Message + "|" + exception.StackTrace;
            lock (gate)
            {
                if (!seen.Add(key))
                {
                    return DatabaseInsertResult.Skipped;
                }

                exceptions.Add(exception);
                return DatabaseInsertResult.Inserted;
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

    /// <summary>Starts and stops the services of a signed-in user.</summary>
    public interface IAppStateService
    {
        void StartServices();

        void ClearServices();

        Task StopServices();

        void CloseAllOpenWindows();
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

    /// <summary>Keeps the app's state flags in memory and raises a change event.</summary>
    public class AppStateMaintainer : IAppStateMaintainer
    {
        private readonly object gate = new object();
        private AppState state;
        private bool started;

        public event EventHandler<AppStatesEventArgs>? AppStateChanged;

        public void Start()
        {
            started = true;
        }

        public AppState GetAppState()
        {
            lock (gate)
            {
                return state;
            }
        }

        public void Set(AppState flags, bool on)
        {
            AppState previous;
            AppState current;
            lock (gate)
            {
                previous = state;
                state = on ? state | flags : state & ~flags;
                current = state;
            }

            if (started && previous != current)
            {
                AppStateChanged?.Invoke(this, new AppStatesEventArgs(previous, current));
            }
        }
    }

    /// <summary>Wipes the local data when the server asks for it.</summary>
    public interface IRemoteWipeService
    {
        event EventHandler<RemoteWipeService.RemoteWipeStartedEventArgs> RemoteWipeStarted;

        event EventHandler RemoteWipeFinished;

        Task CheckAndPerformRemoteWipeIfNeeded();

        Task<bool> PerformRemoteWipe();
    }

    /// <summary>Deletes the local data folders on a wipe request.</summary>
    public class RemoteWipeService : IRemoteWipeService
    {
        private readonly IEnumerable<string> dataFolders;
        private int wipeRequested;

        public RemoteWipeService(IEnumerable<string> dataFolders)
        {
            this.dataFolders = dataFolders.ToList();
        }

        public event EventHandler<RemoteWipeStartedEventArgs>? RemoteWipeStarted;

        public event EventHandler? RemoteWipeFinished;

        /// <summary>Marks that the server asked for a wipe; the next check performs it.</summary>
        public void RequestWipe() => Interlocked.Exchange(ref wipeRequested, 1);

        public async Task CheckAndPerformRemoteWipeIfNeeded()
        {
            if (Volatile.Read(ref wipeRequested) == 1)
            {
                await PerformRemoteWipe().ConfigureAwait(false);
            }
        }

        public Task<bool> PerformRemoteWipe()
        {
            if (Interlocked.Exchange(ref wipeRequested, 0) != 1)
            {
                return Task.FromResult(false);
            }

            RemoteWipeStarted?.Invoke(this, new RemoteWipeStartedEventArgs());
            foreach (string folder in dataFolders)
            {
                if (System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.Delete(folder, true);
                }
            }

            RemoteWipeFinished?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }

        public class RemoteWipeStartedEventArgs : EventArgs
        {
        }
    }

    /// <summary>Versions of files in the storage service.</summary>
    public interface IOakwoodResourceService
    {
        Task<List<OakwoodItem>> GetFileVersions(OakwoodItem item, int skip, int take);

        Task DeleteItemVersions(List<OakwoodItem> versions);
    }

    /// <summary>Searches the user's items.</summary>
    public interface IItemSearcher
    {
    }

    /// <summary>Reacts to the connection going on- and offline.</summary>
    public interface IConnectionChangeHandler
    {
        event EventHandler<bool> ConnectionStateChanged;
    }

    /// <summary>Asks the service for an app update.</summary>
    public interface IAppUpdateRequestService
    {
    }
}
