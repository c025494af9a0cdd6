// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Content.Cache): how much disk the content cache may use.
using System;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Helpers;

namespace MeldaRix.Client.Windows.Cbfs.Content.Cache
{
    /// <summary>
    /// The content cache's disk limit, kept in the settings store. Until one is set, the limit is a
    /// tenth of the size of the disk that holds the cache folder.
    /// </summary>
    public class ContentCacheCapacity : IContentCacheCapacity
    {
        public const string MaxDiskBytesSettingKey = "ContentCacheMaxDiskBytes";
        private const int DefaultDiskShareDivisor = 10;

        private readonly ISettingsProvider settingsProvider;
        private readonly IContentCachePathProvider cachePathProvider;
        private readonly IFileSystemHelper fileSystemHelper;

        public ContentCacheCapacity(ISettingsProvider settingsProvider, IContentCachePathProvider cachePathProvider, IFileSystemHelper fileSystemHelper)
        {
            this.settingsProvider = settingsProvider;
            this.cachePathProvider = cachePathProvider;
            this.fileSystemHelper = fileSystemHelper;
        }

        public long MaxDiskBytes
        {
            get
            {
                if (settingsProvider.TryGetValue(MaxDiskBytesSettingKey, out object stored) && stored != null
                    && long.TryParse(stored.ToString(), out long bytes) && bytes > 0)
                {
                    return bytes;
                }

                return fileSystemHelper.TryGetDiskSpace(cachePathProvider.CachePath, out _, out ulong totalBytes)
                    ? (long)(totalBytes / DefaultDiskShareDivisor)
                    : 0;
            }

            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The cache limit must be a positive number of bytes.");
                }

                settingsProvider[MaxDiskBytesSettingKey] = value;
                settingsProvider.Save();
            }
        }
    }
}
