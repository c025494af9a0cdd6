// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Sync): folders that policy keeps offline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Sync
{
    /// <summary>
    /// Keeps offline the folders that policy names (multi-string value "ForcedOfflineSyncFolders" of
    /// the app's policy key: folder ids of the account) by making them sync roots.
    /// </summary>
    public class ForcedOfflineSyncDecider : IForcedOfflineSyncDecider
    {
        public const string PolicyKeyPath = @"SOFTWARE\Policies\MeldaRix\MeldaRix for Windows";
        public const string PolicyValueName = "ForcedOfflineSyncFolders";
        private readonly IMeldaRixClient client;
        private readonly ISyncService syncService;
        private readonly object gate = new object();
        private HashSet<InternalPath> policyPaths = new HashSet<InternalPath>();

        public ForcedOfflineSyncDecider(IMeldaRixClient client, ISyncService syncService)
        {
            this.client = client;
            this.syncService = syncService;
        }

        public async Task ApplyPolicyToFolders()
        {
            var paths = new HashSet<InternalPath>();
            var roots = new SyncRootSet(syncService.SyncRoots);
            foreach (string folderId in PolicyFolderIds())
            {
                if (await DriveStore.FindByIdAsync(client, folderId).ConfigureAwait(false) is Folder folder)
                {
                    InternalPath path = DriveStore.PathOf(folder);
                    paths.Add(path);
                    roots = new SyncRootSet(roots.Recalculate(path, DriveLocalIds.For(path), SyncReason.Sync));
                }
            }

            lock (gate)
            {
                policyPaths = paths;
            }

            if (paths.Count > 0)
            {
                syncService.TryApplySyncRoots(roots);
            }
        }

        public Task<bool> IsGpoManagedFolderAsync(string folderId)
        {
            return Task.FromResult(!string.IsNullOrEmpty(folderId) && PolicyFolderIds().Contains(folderId, StringComparer.OrdinalIgnoreCase));
        }

        public bool IsGpoSyncRule(PathSyncRule rule)
        {
            if (rule == null || rule.Reason != SyncReason.Sync)
            {
                return false;
            }

            lock (gate)
            {
                return policyPaths.Contains(rule.Path);
            }
        }

        private static string[] PolicyFolderIds()
        {
            using (RegistryKey? policy = Registry.LocalMachine.OpenSubKey(PolicyKeyPath) ?? Registry.CurrentUser.OpenSubKey(PolicyKeyPath))
            {
                return policy?.GetValue(PolicyValueName) as string[] ?? new string[0];
            }
        }
    }
}
