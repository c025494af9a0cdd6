/*
 * Decides whether a sync-root migration by copy or move may go ahead, and reports the outcome as a
 * PreMigrationInfo. AnalyzeAsync validates the method, then PrepareForMigration runs a fixed chain
 * of checks and steps: connection, pending queue actions and closing the sync app. For a fresh
 * analysis it also moves the root and builds ancestors, and then it initializes the item info
 * provider. The file count and size found there are kept in two fields that AnalyzeAsync reads
 * only after a NoError result. A Copy then also needs free space in the content cache for the data
 * plus a buffer from GetBufferSpaceBytes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class PreMigrationAnalyzer : IPreMigrationAnalyzer
    {
        /// <summary>
        /// These bound the extra free space asked for on top of the data in a copy;
        /// GetBufferSpaceBytes clamps its 10 percent estimate between these two values.
        /// </summary>
        private static readonly long MaxDiskSpaceBuffer = Bytes.FromGB(5);
        private static readonly long MinDiskSpaceBuffer = Bytes.FromGB(1);
        private static readonly string LogTag = "[PreMigrationAnalyzer]";

        /// <summary>
        /// Passed to the sync app exit helper as the number of seconds to wait for a graceful exit
        /// before the process is killed.
        /// </summary>
        private const int SyncExitWaitSeconds = 5;
        private const float DiskSpaceBufferFraction = 0.1f;

        private readonly IConnectionService connectionService;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly ISyncItemInfoProvider syncItemInfoProvider;
        private readonly IAncestorBuilder ancestorBuilder;
        private readonly ISyncRootFolderFetcher syncRootFolderFetcher;
        private readonly IFileSystemHelper fileSystemHelper;
        private readonly IContentCachePathProvider contentCachePathProvider;
        private readonly ISyncAppExitHelper syncAppExitHelper;
        private readonly ISyncRootManager syncRootManager;
        private readonly ILogger logger;
        /// <summary>
        /// PrepareForMigration sets these from the item info provider just before it returns
        /// NoError, and AnalyzeAsync reads them only in that case, so a failed analysis reports its
        /// counts as zero.
        /// </summary>
        private long filesToMigrateCount;
        private long filesToMigrateSizeBytes;

        public PreMigrationAnalyzer(
            IConnectionService connectionService,
            IRemoteActionQueue remoteActionQueue,
            ISyncItemInfoProvider syncItemInfoProvider,
            IAncestorBuilder ancestorBuilder,
            ISyncRootFolderFetcher syncRootFolderFetcher,
            IFileSystemHelper fileSystemHelper,
            IContentCachePathProvider contentCachePathProvider,
            ISyncAppExitHelper syncAppExitHelper,
            ISyncRootManager syncRootManager,
            ILogger logger)
        {
            this.connectionService = connectionService;
            this.remoteActionQueue = remoteActionQueue;
            this.syncItemInfoProvider = syncItemInfoProvider;
            this.ancestorBuilder = ancestorBuilder;
            this.syncRootFolderFetcher = syncRootFolderFetcher;
            this.fileSystemHelper = fileSystemHelper;
            this.contentCachePathProvider = contentCachePathProvider;
            this.syncAppExitHelper = syncAppExitHelper;
            this.syncRootManager = syncRootManager;
            this.logger = logger;
        }

        public async Task<PreMigrationInfo> AnalyzeAsync(MigrationMethod migrationMethod, CancellationToken cancellationToken, bool freshAnalysis = true)
        {
            // Runs outside the try, so a method other than Copy or Move reaches the caller as an
            // ArgumentException instead of becoming a GenericError result.
            ValidateMigrationMethod(migrationMethod);

            logger.Info($"{LogTag} Analyze starting..");

            PreMigrationAnalysisResult preparationResult;

            try
            {
                preparationResult = await PrepareForMigration(migrationMethod, cancellationToken, freshAnalysis);
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a Canceled result rather than being rethrown, and any other
                // exception becomes GenericError, so failures during preparation come back as a
                // result value.
                logger.Info($"{LogTag} token canceled while preparing for migration");
                preparationResult = PreMigrationAnalysisResult.Canceled;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} error while preparing for migration");
                preparationResult = PreMigrationAnalysisResult.GenericError;
            }

            var analysisResult = new PreMigrationInfo
            {
                MigrationMethod = migrationMethod,
                FreshAnalysis = freshAnalysis,
                PreMigrationAnalysisResult = preparationResult,
            };

            // Counts are copied and disk space is checked only after a successful preparation; a
            // low-space finding replaces NoError, but the counts stay filled in.
            if (preparationResult == PreMigrationAnalysisResult.NoError)
            {
                analysisResult.ItemsToMigrateCount = filesToMigrateCount;
                analysisResult.ItemsToMigrateSizeBytes = filesToMigrateSizeBytes;

                if (!IsDiskSpaceEnough(migrationMethod, filesToMigrateSizeBytes, out long moreDiskBytesNeeded))
                {
                    analysisResult.PreMigrationAnalysisResult = PreMigrationAnalysisResult.LowDiskSpaceError;
                    analysisResult.MoreDiskBytesNeeded = moreDiskBytesNeeded;
                }
            }

            return analysisResult;
        }

        private void ValidateMigrationMethod(MigrationMethod migrationMethod)
        {
            if (migrationMethod != MigrationMethod.Copy && migrationMethod != MigrationMethod.Move)
            {
                throw new ArgumentException($"Invalid value of {nameof(migrationMethod)} passed: {migrationMethod}");
            }
        }

        /// <summary>
        /// Check if disk space is enough to copy/move sync root
        /// </summary>
        /// <param name="migrationMethod"></param>
        /// <param name="bytesToMigrate"></param>
        /// <param name="moreBytesNeeded">bytes needed on top of space needed for actual migration</param>
        /// <returns></returns>
        private bool IsDiskSpaceEnough(MigrationMethod migrationMethod, long bytesToMigrate, out long moreBytesNeeded)
        {
            // Set first because an out parameter must be assigned on every path; callers see zero
            // whenever space suffices or the method is Move.
            moreBytesNeeded = 0;

            // if migration method is move, cbfs is not going to use up space in the cache path since
            // it's just going to be a file move operation.
            if (migrationMethod != MigrationMethod.Copy)
            {
                return true;
            }

            var cachePath = contentCachePathProvider.CachePath;

            // The second out value is discarded; only the free bytes reported for the cache path
            // are compared.
            if (fileSystemHelper.TryGetDiskSpace(cachePath, out ulong freeBytesAvailable, out _))
            {
                // Calculate space needed for migration
                var bufferSpaceNeeded = GetBufferSpaceBytes(bytesToMigrate);
                var spaceNeeded = bytesToMigrate + bufferSpaceNeeded;

                // Example: 8 GB to copy gives a 0.8 GB buffer, raised to the 1 GB minimum, so 9 GB
                // is needed; with 5 GB free the result is false and moreBytesNeeded is 4 GB. The
                // unsigned free count is cast to long for the comparison.
                var diskSpaceEnough = (long)freeBytesAvailable >= spaceNeeded;

                if (!diskSpaceEnough)
                {
                    moreBytesNeeded = spaceNeeded - (long)freeBytesAvailable;
                }

                return diskSpaceEnough;
            }

            logger.Error($"{LogTag} could not get disk space for path: {cachePath}");

            // Don't allow migration if we can't calculate the free disk space
            return false;
        }

        /// <summary>
        /// Offline and pending-action states return before the sync app is asked to close, so in
        /// those cases the sync app is left running. Each failed step returns its own error value,
        /// and exceptions from the called services propagate to AnalyzeAsync.
        /// </summary>
        private async Task<PreMigrationAnalysisResult> PrepareForMigration(MigrationMethod migrationMethod, CancellationToken cancellationToken, bool freshAnalysis)
        {
            if (!connectionService.IsConnected())
            {
                return PreMigrationAnalysisResult.NoInternet;
            }

            // Analyze complete CBFS queue so that remote action of any type doesn't run after migration, so everything
            // is as consistent as possible
            if (remoteActionQueue.State.HasFlag(QueueState.HasRunnableActions))
            {
                return PreMigrationAnalysisResult.PendingActions;
            }

            // A false result means the sync process was still found after the close attempt; a
            // cancellation raised here propagates, and AnalyzeAsync reports it as Canceled.
            var syncStopped = await StopWindowsSyncIfRunning(cancellationToken);

            if (!syncStopped)
            {
                return PreMigrationAnalysisResult.FailedToStopSync;
            }

            // No need to analyze if analysis is being repeated for sake of UI only
            if (freshAnalysis)
            {
                // Only a Move relocates the sync root, and it does so before the roots are
                // fetched, so the fetch and the ancestor build run after the relocation.
                if (migrationMethod == MigrationMethod.Move && !syncRootManager.TryMoveSyncRoot())
                {
                    logger.Error($"{LogTag} Failed to move Sync Root");
                    return PreMigrationAnalysisResult.FailedToMoveSyncRoot;
                }

                var syncRoots = await syncRootFolderFetcher.GetSyncRoots(cancellationToken);

                logger.Info($"{LogTag} got {syncRoots.Count()} sync root folders");

                // build ancestors in SF so that everything is current and avoid them getting deleted when
                // migration starts.
                var syncRootFoldersWithFileSystemAncestors = await ancestorBuilder.BuildInMeldaRix(syncRoots, cancellationToken);

                // If ancestors cannot be built for any root, the whole analysis fails; for
                // example, 3 roots in and 2 returned gives GenericError.
                if (syncRootFoldersWithFileSystemAncestors.Count() != syncRoots.Count())
                {
                    logger.Error($"{LogTag} building in cfwin failed. number of succeeded folders: {syncRootFoldersWithFileSystemAncestors.Count()}");
                    return PreMigrationAnalysisResult.GenericError;
                }
            }

            // Initialize runs on the thread pool, off the calling thread; the freshAnalysis flag
            // is passed on, and the token reaches Initialize but not Task.Run itself.
            var success = await Task.Run( () => syncItemInfoProvider.Initialize(cancellationToken, freshAnalysis));

            if (!success)
            {
                logger.Error($"{LogTag} Failed to initialize sync items info");
                return PreMigrationAnalysisResult.GenericError;
            }

            // Read from the provider only after Initialize reports success.
            this.filesToMigrateCount = this.syncItemInfoProvider.FilesToMigrateCount;
            this.filesToMigrateSizeBytes = this.syncItemInfoProvider.FilesToMigrateSizeBytes;
            return PreMigrationAnalysisResult.NoError;
        }

        private long GetBufferSpaceBytes(long bytesToMigrate)
        {
            // The product is computed in float and truncated to whole bytes. Examples: 20 GB gives
            // 2 GB, which is kept; 100 GB gives 10 GB, capped to 5 GB; 3 GB gives 0.3 GB, raised
            // to 1 GB; zero bytes still asks for 1 GB.
            var buffer = (long)(bytesToMigrate * DiskSpaceBufferFraction);

            if (buffer > MaxDiskSpaceBuffer)
            {
                return MaxDiskSpaceBuffer;
            }

            if (buffer >= MinDiskSpaceBuffer)
            {
                return buffer;
            }

            return MinDiskSpaceBuffer;
        }

        private async Task<bool> StopWindowsSyncIfRunning(CancellationToken cancellationToken)
        {
            try
            {
                // Any failure other than cancellation is logged and reported as false, so the
                // analysis returns FailedToStopSync; cancellation is let through to AnalyzeAsync.
                return await syncAppExitHelper.Close(SyncExitWaitSeconds, cancellationToken);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                logger.Error(ex, $"{LogTag} failed to stop MeldaRix Sync");
            }

            return false;
        }
    }
}
