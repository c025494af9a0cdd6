// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.SyncMigration and its sub-namespaces), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration
{
    public enum UninstallResult
    {
        Succeeded,
        NotInstalled,
        Failed,
    }

    /// <summary>Progress of moving the old sync tool's items.</summary>
    public class SyncItemMigrationProgress
    {
        public SyncItemMigrationProgress(int filesDone, long bytesDone)
        {
            FilesDone = filesDone;
            BytesDone = bytesDone;
        }

        public int FilesDone { get; }

        public long BytesDone { get; }
    }

    /// <summary>The outcome of moving the sync items.</summary>
    public class SyncItemsMigrationResult
    {
        public SyncItemsMigrationResult(IEnumerable<string> failedFolders)
        {
            FailedFolders = failedFolders.ToList();
        }

        public IEnumerable<string> FailedFolders { get; }
    }

    /// <summary>A folder that the old sync tool kept in sync.</summary>
    public class SyncRootFolder
    {
        public SyncRootFolder(string localPath, string itemId)
        {
            LocalPath = localPath;
            ItemId = itemId;
        }

        public string LocalPath { get; }

        public string ItemId { get; }
    }

    public interface ISyncUninstaller
    {
        Task<UninstallResult> Uninstall(CancellationToken cancellationToken);
    }

    public interface ISyncRootManager
    {
        string GetSyncRoot();

        bool TryMoveSyncRoot();
    }

    public interface ISyncItemsMigrator
    {
        Progress<SyncItemMigrationProgress> Progress { get; }

        Task<SyncItemsMigrationResult> Migrate(bool moveSyncItems, CancellationToken cancellationToken);
    }

    /// <summary>Copies or moves the files of the sync root folders into the drive, reporting progress; the sync roots are fetched when the migration runs.</summary>
    public class SyncItemsMigrator : ISyncItemsMigrator
    {
        private readonly ISyncRootFolderFetcher syncRootFolderFetcher;
        private readonly string destinationRoot;

        public SyncItemsMigrator(ISyncRootFolderFetcher syncRootFolderFetcher, string destinationRoot)
        {
            this.syncRootFolderFetcher = syncRootFolderFetcher;
            this.destinationRoot = destinationRoot;
        }

        public Progress<SyncItemMigrationProgress> Progress { get; } = new Progress<SyncItemMigrationProgress>();

        public Task<SyncItemsMigrationResult> Migrate(bool moveSyncItems, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                var failed = new List<string>();
                int files = 0;
                long bytes = 0;
                foreach (SyncRootFolder root in await syncRootFolderFetcher.GetSyncRoots(cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        string target = Path.Combine(destinationRoot, Path.GetFileName(root.LocalPath.TrimEnd('\\', '/')));
                        foreach (string file in Directory.EnumerateFiles(root.LocalPath, "*", SearchOption.AllDirectories))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            string destination = Path.Combine(target, file.Substring(root.LocalPath.Length).TrimStart('\\', '/'));
                            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                            long length = new FileInfo(file).Length;
                            if (moveSyncItems)
                            {
                                File.Move(file, destination);
                            }
                            else
                            {
                                File.Copy(file, destination, true);
                            }

                            files++;
                            bytes += length;
                            ((IProgress<SyncItemMigrationProgress>)Progress).Report(new SyncItemMigrationProgress(files, bytes));
                        }
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        failed.Add(root.LocalPath);
                    }
                }

                return new SyncItemsMigrationResult(failed);
            }, cancellationToken);
        }
    }

    public interface ISyncRootFolderFetcher
    {
        Task<IEnumerable<SyncRootFolder>> GetSyncRoots(CancellationToken cancellationToken);
    }

    public interface IAncestorBuilder
    {
        Task<IEnumerable<SyncRootFolder>> BuildInMeldaRix(IEnumerable<SyncRootFolder> syncRoots, CancellationToken cancellationToken);
    }

    public interface ISyncItemInfoProvider
    {
        bool Initialize(CancellationToken cancellationToken, bool freshAnalysis);

        long FilesToMigrateCount { get; }

        long FilesToMigrateSizeBytes { get; }
    }

    /// <summary>Follows the items that are being migrated while started.</summary>
    public interface ISyncMigrationItemService
    {
        void Initialize();

        void Uninitialize();
    }

    /// <summary>Decides whether the installed sync client may be migrated.</summary>
    public interface IEligibilityValidatorService
    {
        MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum.EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version? maximumVersion);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration.Database
{
    public interface ISyncMigrationDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class SyncMigrationDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, ISyncMigrationDatabase
    {
        public SyncMigrationDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "syncmigration.db")
        {
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum
{
    public enum EligibilityResult
    {
        Eligible,
        NotInstalled,
        VersionTooOld,
        VersionTooNew,
        AlreadyMigrated,
    }

    public enum SyncMigrationState
    {
        NotSet,
        PreMigrationAnalysisDone,
        MigrationMethodChosen,
        ItemMigrationDone,
    }
}
