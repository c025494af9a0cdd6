// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Diff), which is not in this repo.
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Diff
{
    /// <summary>The last known server state of the drive's items, used to find changes.</summary>
    public interface ILastKnownRemoteItemService
    {
        Task LoadCacheFromDisk();

        Task ClearCache();

        void EnqueueAddOrUpdate<T>(MeldaRix.Client.Windows.Models.Types.InternalPath path, T item) where T : class;

        /// <summary>Adds the item at the path, or, when one is known, replaces it by <paramref name="update"/> of it.</summary>
        void EnqueueAddOrUpdate<T>(MeldaRix.Client.Windows.Models.Types.InternalPath path, T item, System.Func<T, T> update) where T : class;
    }

    /// <summary>The last known server state of a file.</summary>
    public class LastKnownRemoteFile
    {
        public string Id { get; set; } = string.Empty;

        public string? Name { get; set; }

        public string? Hash { get; set; }

        public long? FileSizeBytes { get; set; }

        public System.DateTime? LastModified { get; set; }

        /// <summary>The id of the user holding the file's lock, if any.</summary>
        public string? LockOwnerId { get; set; }
    }
}
