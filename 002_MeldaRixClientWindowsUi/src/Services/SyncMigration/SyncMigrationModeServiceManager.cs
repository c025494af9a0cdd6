/*
 * Brings the services needed in sync migration mode up and down. StartServices starts the
 * migration service and loads file content. It then loads the local item cache rooted at the
 * remote top folder, followed by the last-known remote cache. StopServices clears both item
 * caches, clears file content while keeping its disk cache, and stops the migration service. Start
 * has no error handling, so a failing step skips the later ones; Stop logs cache-clearing errors
 * and carries on.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationModeServiceManager : ISyncMigrationModeServiceManager
    {
        private static readonly string LogTag = "[SyncMigrationModeServiceManager]";
        private readonly IFileContentService fileContentService;
        private readonly IModelConverter modelConverter;
        private readonly ILocalItemService localItemService;
        private readonly IRemoteItemService remoteItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly ILogger logger;

        public SyncMigrationModeServiceManager(
            IFileContentService fileContentService,
            IModelConverter modelConverter,
            ILocalItemService localItemService,
            IRemoteItemService remoteItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            ISyncMigrationService syncMigrationService,
            ILogger logger)
        {
            this.fileContentService = fileContentService;
            this.modelConverter = modelConverter;
            this.localItemService = localItemService;
            this.remoteItemService = remoteItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.syncMigrationService = syncMigrationService;
            this.logger = logger;
        }

        public async Task StartServices()
        {
            logger.Info($"{LogTag} Starting services...");

            // Will be required for switching back to Sync Migration Mode from Normal Mode service setup
            syncMigrationService.Start();

            // Awaited before the item caches, so they are read only after file content has loaded.
            await fileContentService.Load();

            // The remote top item is converted to a file system folder with the default
            // InternalPath value, and that folder is the root handed to the local cache load.
            var remoteTop =  modelConverter.ToFileSystemFolder(remoteItemService.GetTop(), default(InternalPath));

            await localItemService.LoadCacheFromDisk(remoteTop);
            logger.Info($"{LogTag} load: local items cached");

            // Loaded after the local cache, with each step awaited in turn.
            await lastKnownRemoteItemService.LoadCacheFromDisk();
            logger.Info($"{LogTag} load: remote items cached");
        }

        public async Task StopServices()
        {
            logger.Info($"{LogTag} Stopping services...");

            // Both clears log and swallow their own exceptions, so the file content clear and the
            // service stop still run if a cache fails to clear.
            await ClearLocalItemCache();

            await ClearRemoteItemCache();

            // Clearing file content cache as we have now switched to Sync Migration Mode
            fileContentService.Clear(FileSystemUnloadMode.PreserveDiskCache);
            // Stopped last, the reverse of StartServices, where it is started first.
            syncMigrationService.Stop();

            logger.Info($"{LogTag} Stopped services.");
        }

        private async Task ClearLocalItemCache()
        {
            try
            {
                logger.Info($"{LogTag} Clearing local item cache");

                await localItemService.ClearCache();

                logger.Info($"{LogTag} Local item cache cleared");
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, $"{LogTag} Error while trying to clear local item cache.");
            }
        }

        private async Task ClearRemoteItemCache()
        {
            try
            {
                logger.Info($"{LogTag} Clearing remote item cache");

                await lastKnownRemoteItemService.ClearCache();

                logger.Info($"{LogTag} Remote item cache cleared");
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, $"{LogTag} Error while trying to clear remote item cache.");
            }
        }
    }
}
