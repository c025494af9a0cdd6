// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Conflict), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Conflict
{
    public class ConflictedActionCollectionChangedEventArgs : EventArgs
    {
        public ConflictedActionCollectionChangedEventArgs(ImmutableArray<IRemoteAction> added, ImmutableArray<IRemoteAction> removed)
        {
            Added = added;
            Removed = removed;
        }

        public ImmutableArray<IRemoteAction> Added { get; }

        public ImmutableArray<IRemoteAction> Removed { get; }
    }

    /// <summary>A change on the server that met a local change.</summary>
    public class ConflictDetectionEventArgs : EventArgs
    {
        public string? CreatorShortName { get; set; }

        public MeldaRix.Client.Windows.Models.Enums.FileConflictType ConflictType { get; set; }

        public MeldaRix.Client.Windows.Models.Types.MountPointPath FilePath { get; set; }
    }

    /// <summary>A file whose upload met a server change.</summary>
    public class ConflictedFile
    {
        public ConflictedFile(LocalId id, Task itemTask)
        {
            Id = id;
            ItemTask = itemTask;
        }

        public LocalId Id { get; }

        public Task ItemTask { get; }

        public MeldaRix.Client.Windows.Models.Enums.FileConflictType ConflictType { get; set; }
    }

    public interface IConflictDetectionService
    {
        event EventHandler<ConflictedActionCollectionChangedEventArgs> ConflictedActionCollectionChanged;

        event EventHandler<ConflictDetectionEventArgs> FileConflictDetected;

        ImmutableArray<IRemoteAction> ConflictedActions { get; }

        bool TryGetConflictedAction(LocalId localId, out IRemoteAction remoteAction);

        bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile);
    }

    /// <summary>Keeps the conflicted actions in memory and raises the change events.</summary>
    public class ConflictDetectionService : IConflictDetectionService
    {
        private readonly ConcurrentDictionary<LocalId, IRemoteAction> conflicted = new ConcurrentDictionary<LocalId, IRemoteAction>();
        private readonly ConcurrentDictionary<LocalId, ConflictedFile> conflictedFiles = new ConcurrentDictionary<LocalId, ConflictedFile>();

        public event EventHandler<ConflictedActionCollectionChangedEventArgs>? ConflictedActionCollectionChanged;

        public event EventHandler<ConflictDetectionEventArgs>? FileConflictDetected;

        public ImmutableArray<IRemoteAction> ConflictedActions => conflicted.Values.ToImmutableArray();

        public void AddConflict(LocalId localId, IRemoteAction action, ConflictedFile? file = null)
        {
            conflicted[localId] = action;
            if (file != null)
            {
                conflictedFiles[file.Id] = file;
            }

            ConflictedActionCollectionChanged?.Invoke(this, new ConflictedActionCollectionChangedEventArgs(ImmutableArray.Create(action), ImmutableArray<IRemoteAction>.Empty));
        }

        public void RemoveConflict(LocalId localId)
        {
            if (conflicted.TryRemove(localId, out var action))
            {
                conflictedFiles.TryRemove(action.Id, out _);
                ConflictedActionCollectionChanged?.Invoke(this, new ConflictedActionCollectionChangedEventArgs(ImmutableArray<IRemoteAction>.Empty, ImmutableArray.Create(action)));
            }
        }

        public void ReportServerChange(ConflictDetectionEventArgs args) => FileConflictDetected?.Invoke(this, args);

        public bool TryGetConflictedAction(LocalId localId, out IRemoteAction remoteAction) => conflicted.TryGetValue(localId, out remoteAction);

        public bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile) => conflictedFiles.TryGetValue(id, out conflictedFile);
    }

    public interface IAutoConflictResolutionService
    {
        bool TryResolve(UploadFile uploadFile);

        bool TryResolveConflictWithSelf(UploadFile uploadFile);

        MeldaRix.Client.Windows.Models.Enums.FileConflictResolutionType ConfiguredResolutionType { get; set; }
    }

    public interface IConflictResolutionService
    {
        Task SaveACopy(UploadFile uploadFile);

        Task Overwrite(UploadFile uploadFile);

        Task Discard(IRemoteAction conflictedAction);

        Task<string> Rename(IRemoteAction conflictedAction);
    }

    /// <summary>Stores the conflicted files.</summary>
    public interface IConflictedFilesDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class ConflictedFilesDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IConflictedFilesDatabase
    {
        public ConflictedFilesDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "conflictedfiles.db")
        {
        }
    }
}
