/*
 * Resolves a per-user cache folder of the form root\PartCache\UserDBGuid\subFolder, creating each
 * level on demand. The PartCache root is computed once, the user part follows the local user's
 * UserDBGuid, and CachePath is rebuilt when that guid changes.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    using System;
    using System.IO.Abstractions;
    using Client;
    using Client.Services;
    using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;

    public class ContentCachePathProvider : IContentCachePathProvider
    {
        private readonly MeldaRix.Client.Windows.Cbfs.Configuration.ICacheRootPathProvider cacheRootPathProvider;
        private readonly IFileSystem fileSystem;
        private readonly IIdentityService identityService;
        private readonly string subFolder;
        /// <summary>
        /// Lazy, so the root is resolved and created on first use rather than in the constructor.
        /// </summary>
        private readonly Lazy<string> cacheRootPath;
        private string currentUserDBGuid;
        private string cachePath;

        public ContentCachePathProvider(
            IFileSystem fileSystem,
            MeldaRix.Client.Windows.Cbfs.Configuration.ICacheRootPathProvider cacheRootPathProvider,
            IIdentityService identityService,
            string subFolder)
        {
            this.cacheRootPathProvider = cacheRootPathProvider;
            this.fileSystem = fileSystem;
            this.identityService = identityService;
            this.subFolder = subFolder;
            this.cacheRootPath = new Lazy<string>(this.GetCacheRootPath);
        }

        /// <summary>
        /// With no local user the last known guid is kept; if there never was one, combining with
        /// an empty string yields the PartCache root itself.
        /// </summary>
        private string UserCachePath
        {
            get
            {
                if (this.identityService.LocalUser != null)
                {
                    if (this.currentUserDBGuid != this.identityService.LocalUser.UserDBGuid)
                    {
                        this.currentUserDBGuid = this.identityService.LocalUser.UserDBGuid;
                    }
                }

                string userCachePath = this.fileSystem.Path.Combine(this.cacheRootPath.Value, this.currentUserDBGuid ?? string.Empty);
                this.fileSystem.Directory.CreateDirectory(userCachePath);
                return userCachePath;
            }
        }

        public string CachePath
        {
            get
            {
                // currentUserDBGuid still holds the old value here, and reading UserCachePath
                // below updates it; with no local user but a remembered guid this test is true on
                // every read, yet the path comes out unchanged.
                if (string.IsNullOrWhiteSpace(this.cachePath) ||
                    this.currentUserDBGuid != this.identityService.LocalUser?.UserDBGuid)
                {
                    this.cachePath = this.fileSystem.Path.Combine(this.UserCachePath, this.subFolder);
                    this.fileSystem.Directory.CreateDirectory(this.cachePath);
                }

                return this.cachePath;
            }
        }

        private string GetCacheRootPath()
        {
            string rootPath = this.cacheRootPathProvider.ContentCacheRootPath;
            // Creating root\PartCache also creates a missing root; when only PartCache is missing,
            // the CreateDirectory in UserCachePath creates it.
            if (!this.fileSystem.Directory.Exists(rootPath))
            {
                this.fileSystem.Directory.CreateDirectory(this.fileSystem.Path.Combine(rootPath, "PartCache"));
            }

            return this.fileSystem.Path.Combine(rootPath, "PartCache");
        }
    }
}
