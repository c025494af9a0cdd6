// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Sync), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Sync
{
    public enum SyncReason
    {
        Cloud,
        Sync,
        Unsynchronized,
    }

    /// <summary>A folder kept offline, and why.</summary>
    public class SyncRoot
    {
        public SyncRoot(string localPath, string localId, SyncReason reason)
        {
            LocalPath = localPath;
            LocalId = localId;
            Reason = reason;
        }

        public string LocalPath { get; }

        public string LocalId { get; }

        public SyncReason Reason { get; }
    }

    /// <summary>The set of folders kept offline.</summary>
    public class SyncRootSet
    {
        public SyncRootSet(IEnumerable<SyncRoot> roots)
        {
            Array = roots.ToArray();
        }

        public SyncRoot[] Array { get; }

        /// <summary>The set after the folder at the path is given the reason.</summary>
        public IEnumerable<SyncRoot> Recalculate(string localPath, string localId, SyncReason reason)
        {
            var roots = Array.Where(r => !string.Equals(r.LocalPath, localPath, StringComparison.OrdinalIgnoreCase)).ToList();
            if (reason != SyncReason.Cloud)
            {
                roots.Add(new SyncRoot(localPath, localId, reason));
            }

            return roots;
        }
    }

    public interface ISyncService
    {
        SyncRootSet SyncRoots { get; }

        bool TryApplySyncRoots(SyncRootSet syncRoots);
    }

    /// <summary>Keeps the offline folders in memory.</summary>
    public class SyncService : ISyncService
    {
        public SyncRootSet SyncRoots { get; private set; } = new SyncRootSet(Enumerable.Empty<SyncRoot>());

        public bool TryApplySyncRoots(SyncRootSet syncRoots)
        {
            SyncRoots = syncRoots;
            return true;
        }
    }

    /// <summary>Folders that policy keeps offline.</summary>
    public interface IForcedOfflineSyncDecider
    {
        Task ApplyPolicyToFolders();

        Task<bool> IsGpoManagedFolderAsync(string folderId);

        bool IsGpoSyncRule(SyncRoot rule);
    }
}
