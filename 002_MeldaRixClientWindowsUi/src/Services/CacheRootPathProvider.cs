/*
 * Picks the root directories for the content cache and the metadata cache from a GPO setting and
 * the local storage path. Each value is worked out on first read and then fixed for the life of
 * the object, so later GPO or settings changes are not seen.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Services;
using System;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class CacheRootPathProvider : ICacheRootPathProvider
    {
        private readonly ILogger logger;
        private readonly IGpoService gpoService;
        private readonly ISettingsProvider settingsProvider;

        private readonly Lazy<string> contentCacheRootPathLazy;
        private readonly Lazy<string> metadataCacheRootPathLazy;

        public CacheRootPathProvider(IGpoService gpoService, ISettingsProvider settingsProvider, ILogger logger)
        {
            this.gpoService = gpoService;
            this.settingsProvider = settingsProvider;
            this.logger = logger;

            contentCacheRootPathLazy = new Lazy<string>(GetContentCacheRootPath);
            metadataCacheRootPathLazy = new Lazy<string>(GetMetadataCacheRootPath);
        }

        public string ContentCacheRootPath => contentCacheRootPathLazy.Value;
        public string MetadataCacheRootPath => metadataCacheRootPathLazy.Value;

        private string GetContentCacheRootPath()
        {
            var gpoCacheLocation = gpoService.CacheLocation;

            // Only an absolute GPO path is accepted: "D:\Cache" is used as given, while a relative
            // one such as "Cache" is logged and replaced by the local storage root, as is a
            // missing GPO value.
            if (gpoCacheLocation != null &&
                !System.IO.Path.IsPathRooted(gpoCacheLocation))
            {
                logger.Error("GPO cache path is invalid, will use local storage root");
                gpoCacheLocation = null;
            }

            return gpoCacheLocation ?? settingsProvider.LocalStorageRootDirectoryPath;
        }

        private string GetMetadataCacheRootPath()
        {
            // Databases go under the content cache root only when the GPO asks for it; in that
            // case they follow any fallback applied to the content path.
            if (!gpoService.UseCacheLocationForDatabases)
            {
                return settingsProvider.LocalStorageRootDirectoryPath;
            }

            return ContentCacheRootPath;
        }
    }
}
