// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.SyncMigration): moving the old sync tool's folders into the drive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration
{
    /// <summary>
    /// Where the old sync tool keeps its state: its key in the user's registry hive ("SyncRoot",
    /// "Version", "Migrated"); its sync root defaults to "MeldaRix Sync" in the user's profile.
    /// </summary>
    internal static class LegacySync
    {
        public const string KeyPath = @"SOFTWARE\MeldaRix\Sync";

        public static string GetSyncRoot()
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValue("SyncRoot") as string
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MeldaRix Sync");
            }
        }

        public static void SetValue(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }

        public static object? GetValue(string name)
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath) ?? Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name);
            }
        }
    }

    /// <summary>The old sync tool's root folder; moving it puts it beside itself as "(migrating)" so the old tool no longer finds it.</summary>
    public class SyncRootManager : ISyncRootManager
    {
        public SyncRootManager()
        {
        }

        public string GetSyncRoot() => LegacySync.GetSyncRoot();

        public bool TryMoveSyncRoot()
        {
            string root = GetSyncRoot().TrimEnd('\\', '/');
            if (!Directory.Exists(root))
            {
                return false;
            }

            string target = root + " (migrating)";
            try
            {
                if (Directory.Exists(target))
                {
                    return false;
                }

                Directory.Move(root, target);
                LegacySync.SetValue("SyncRoot", target, RegistryValueKind.String);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Removes the old sync tool through the service (UninstallSync command over the service pipe).</summary>
    public class SyncUninstaller : ISyncUninstaller
    {
        private readonly IFilesServiceCommunicator communicator;

        public SyncUninstaller(IFilesServiceCommunicator communicator)
        {
            this.communicator = communicator;
        }

        public async Task<UninstallResult> Uninstall(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CommandResponse response;
            try
            {
                response = await communicator.SendCommand(new UninstallSyncRequest()).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException)
            {
                return UninstallResult.Failed;
            }

            if (response == null || response.Result != CommandResult.Success)
            {
                return UninstallResult.Failed;
            }

            // The service lists "product=exit code" for each product it removed; none means none was installed.
            return string.IsNullOrEmpty(response.Message) ? UninstallResult.NotInstalled : UninstallResult.Succeeded;
        }
    }

    /// <summary>The folders directly under the old sync root, each with the id of the top-level server folder of the same name.</summary>
    public class SyncRootFolderFetcher : ISyncRootFolderFetcher
    {
        private readonly ISyncRootManager syncRootManager;
        private readonly IMeldaRixClient client;

        public SyncRootFolderFetcher(ISyncRootManager syncRootManager, IMeldaRixClient client)
        {
            this.syncRootManager = syncRootManager;
            this.client = client;
        }

        public async Task<IEnumerable<SyncRootFolder>> GetSyncRoots(CancellationToken cancellationToken)
        {
            string root = syncRootManager.GetSyncRoot();
            if (!Directory.Exists(root))
            {
                return new SyncRootFolder[0];
            }

            Folder top = await DriveStore.GetTopAsync(client).ConfigureAwait(false);
            var children = DriveStore.ChildrenOf(top).OfType<Folder>().ToList();
            var folders = new List<SyncRootFolder>();
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name = Path.GetFileName(directory);
                Folder? match = children.FirstOrDefault(c => string.Equals(DriveStore.NameOf(c), name, StringComparison.OrdinalIgnoreCase));
                folders.Add(new SyncRootFolder(directory, match?.Id ?? string.Empty));
            }

            return folders;
        }
    }

    /// <summary>Makes sure each sync root folder has its folder under the server's top folder, creating the missing ones in the API store.</summary>
    public class AncestorBuilder : IAncestorBuilder
    {
        private readonly IMeldaRixClient client;

        public AncestorBuilder(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<IEnumerable<SyncRootFolder>> BuildInMeldaRix(IEnumerable<SyncRootFolder> syncRoots, CancellationToken cancellationToken)
        {
            Folder top = await DriveStore.GetTopAsync(client).ConfigureAwait(false);
            MeldaRixStore? store = (client as InternalMeldaRixClient)?.Store;
            var built = new List<SyncRootFolder>();
            foreach (SyncRootFolder root in syncRoots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Item? existing = !string.IsNullOrEmpty(root.ItemId) ? await DriveStore.FindByIdAsync(client, root.ItemId).ConfigureAwait(false) : null;
                string name = Path.GetFileName(root.LocalPath.TrimEnd('\\', '/'));
                existing = existing ?? DriveStore.ChildrenOf(top).OfType<Folder>().FirstOrDefault(c => string.Equals(DriveStore.NameOf(c), name, StringComparison.OrdinalIgnoreCase));
                if (existing == null && store != null && top.Info?.CanAddFolder == true)
                {
                    existing = store.Add(new Folder { Name = name, FileName = name, CreationDate = DateTime.UtcNow, Children = new List<Item>() }, top);
                }

                if (existing is Folder)
                {
                    built.Add(new SyncRootFolder(root.LocalPath, existing.Id));
                }
            }

            return built;
        }
    }

    /// <summary>Counts the files under the old sync root and their size.</summary>
    public class SyncItemInfoProvider : ISyncItemInfoProvider
    {
        private readonly ISyncRootManager syncRootManager;

        public SyncItemInfoProvider(ISyncRootManager syncRootManager)
        {
            this.syncRootManager = syncRootManager;
        }

        public long FilesToMigrateCount { get; private set; }

        public long FilesToMigrateSizeBytes { get; private set; }

        public bool Initialize(CancellationToken cancellationToken, bool freshAnalysis)
        {
            if (!freshAnalysis && FilesToMigrateCount > 0)
            {
                return true;
            }

            string root = syncRootManager.GetSyncRoot();
            if (!Directory.Exists(root))
            {
                return false;
            }

            long count = 0;
            long bytes = 0;
            try
            {
                foreach (FileInfo file in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    count++;
                    bytes += file.Length;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }

            FilesToMigrateCount = count;
            FilesToMigrateSizeBytes = bytes;
            return true;
        }
    }

    /// <summary>While started, follows changes under the old sync root; the changed paths are kept.</summary>
    public class SyncMigrationItemService : ISyncMigrationItemService
    {
        private readonly ISyncRootManager syncRootManager;
        private readonly ConcurrentDictionary<string, DateTime> changedPaths = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher? watcher;

        public SyncMigrationItemService(ISyncRootManager syncRootManager)
        {
            this.syncRootManager = syncRootManager;
        }

        public IReadOnlyCollection<string> ChangedPaths => changedPaths.Keys.ToList();

        public void Initialize()
        {
            Uninitialize();
            string root = syncRootManager.GetSyncRoot();
            if (!Directory.Exists(root))
            {
                return;
            }

            watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true };
            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += (sender, e) =>
            {
                changedPaths[e.OldFullPath] = DateTime.UtcNow;
                changedPaths[e.FullPath] = DateTime.UtcNow;
            };
            watcher.EnableRaisingEvents = true;
        }

        public void Uninitialize()
        {
            watcher?.Dispose();
            watcher = null;
        }

        private void OnChanged(object sender, FileSystemEventArgs e) => changedPaths[e.FullPath] = DateTime.UtcNow;
    }

    /// <summary>Reads the old sync tool's installed version and migration mark from its registry key.</summary>
    public class EligibilityValidatorService : IEligibilityValidatorService
    {
        public EligibilityValidatorService()
        {
        }

        public EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version? maximumVersion)
        {
            if (!Version.TryParse(LegacySync.GetValue("Version") as string, out Version installed))
            {
                return EligibilityResult.NotInstalled;
            }

            if (Convert.ToInt32(LegacySync.GetValue("Migrated") ?? 0) != 0)
            {
                return EligibilityResult.AlreadyMigrated;
            }

            if (installed < minimumVersion)
            {
                return EligibilityResult.VersionTooOld;
            }

            return maximumVersion != null && installed > maximumVersion ? EligibilityResult.VersionTooNew : EligibilityResult.Eligible;
        }
    }
}
