// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Content): the content cache folder.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Enums;

namespace MeldaRix.Client.Windows.Cbfs.Content
{
    /// <summary>
    /// The local copies of file contents, kept as files in the content cache folder. A copy that no
    /// program holds open can be disposed of.
    /// </summary>
    public class FileContentService : IFileContentService
    {
        private readonly IContentCachePathProvider cachePathProvider;

        public FileContentService(IContentCachePathProvider cachePathProvider)
        {
            this.cachePathProvider = cachePathProvider;
        }

        /// <summary>The cache folder's current total.</summary>
        public long TotalBytesUsed
        {
            get
            {
                string path = cachePathProvider.CachePath;
                return Directory.Exists(path)
                    ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                    : 0;
            }
        }

        public Task Load()
        {
            return Task.Run(() => Directory.CreateDirectory(cachePathProvider.CachePath));
        }

        public Task<long> ClearDisposable()
        {
            return Task.Run(() =>
            {
                long freed = 0;
                if (Directory.Exists(cachePathProvider.CachePath))
                {
                    foreach (FileInfo file in new DirectoryInfo(cachePathProvider.CachePath).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            long length = file.Length;
                            file.Delete();
                            freed += length;
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            // Open or protected: not disposable now.
                        }
                    }
                }

                return freed;
            });
        }

        public void Clear(FileSystemUnloadMode mode)
        {
            if (mode == FileSystemUnloadMode.ClearDiskCache && Directory.Exists(cachePathProvider.CachePath))
            {
                Directory.Delete(cachePathProvider.CachePath, true);
            }
        }
    }
}
