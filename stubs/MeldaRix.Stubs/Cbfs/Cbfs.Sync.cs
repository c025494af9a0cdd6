// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Sync), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Sync
{
    /// <summary>A folder or file kept offline (Sync) or left in the cloud (Cloud), by local path.</summary>
    public class SyncRoot
    {
        public SyncRoot(InternalPath path, LocalId? id, SyncReason syncReason)
        {
            Path = path;
            Id = id;
            SyncReason = syncReason;
        }

        public InternalPath Path { get; }

        public LocalId? Id { get; }

        public SyncReason SyncReason { get; }
    }

    /// <summary>The set of sync roots; later roots refine earlier ones.</summary>
    public class SyncRootSet
    {
        public SyncRootSet(IEnumerable<SyncRoot> roots)
        {
            Array = roots.ToImmutableArray();
        }

        public ImmutableArray<SyncRoot> Array { get; }

        /// <summary>The roots after the item at the path is given the reason: its old root goes,
        /// and roots below it go too, as the new reason covers them.</summary>
        public IEnumerable<SyncRoot> Recalculate(InternalPath path, LocalId? id, SyncReason syncReason)
        {
            var roots = Array
                .Where(r => r.Path != path && !r.Path.IsDescendantOfExclusive(path))
                .ToList();
            roots.Add(new SyncRoot(path, id, syncReason));
            return roots;
        }
    }

    /// <summary>Keeps the sync roots and syncs or unsyncs items.</summary>
    public interface ISyncService
    {
        ImmutableArray<SyncRoot> SyncRoots { get; }

        bool TryApplySyncRoots(SyncRootSet syncRoots);

        void SyncItem(IFileSystemItem item);

        void UnsyncItem(IFileSystemItem item);
    }

    /// <summary>
    /// Keeps the sync roots in memory; syncing an item sets its root's reason. The drive starts
    /// online-only: one Cloud root at its root path.
    /// </summary>
    public class SyncService : ISyncService
    {
        private readonly object gate = new object();
        private SyncRootSet roots = new SyncRootSet(new[] { new SyncRoot(InternalPath.Root, DriveLocalIds.For(InternalPath.Root), SyncReason.Cloud) });

        public event EventHandler? SyncRootsChanged;

        public ImmutableArray<SyncRoot> SyncRoots
        {
            get
            {
                lock (gate)
                {
                    return roots.Array;
                }
            }
        }

        public bool TryApplySyncRoots(SyncRootSet syncRoots)
        {
            if (syncRoots == null)
            {
                return false;
            }

            lock (gate)
            {
                roots = syncRoots;
            }

            SyncRootsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void SyncItem(IFileSystemItem item) => SetReason(item, SyncReason.Sync);

        public void UnsyncItem(IFileSystemItem item) => SetReason(item, SyncReason.Cloud);

        private void SetReason(IFileSystemItem item, SyncReason reason)
        {
            if (item?.LocalPath == null)
            {
                return;
            }

            lock (gate)
            {
                roots = new SyncRootSet(roots.Recalculate(item.LocalPath, item.LocalId, reason));
            }

            SyncRootsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Folders that policy keeps offline.</summary>
    public interface IForcedOfflineSyncDecider
    {
        Task ApplyPolicyToFolders();

        Task<bool> IsGpoManagedFolderAsync(string folderId);

        bool IsGpoSyncRule(PathSyncRule rule);
    }
}
