// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Content and .Content.Cache), which is not in this repo.
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Enums;

namespace MeldaRix.Client.Windows.Cbfs.Content
{
    /// <summary>The local copies of file contents.</summary>
    public interface IFileContentService
    {
        long TotalBytesUsed { get; }

        Task Load();

        Task<long> ClearDisposable();

        void Clear(FileSystemUnloadMode mode);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Content.Cache
{
    /// <summary>How much disk the content cache may use.</summary>
    public interface IContentCacheCapacity
    {
        long MaxDiskBytes { get; set; }
    }

    /// <summary>Stores the contents that must not be evicted.</summary>
    public interface INonDisposableContentDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class NonDisposableContentDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, INonDisposableContentDatabase
    {
        public NonDisposableContentDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "nondisposablecontent.db")
        {
        }
    }
}
