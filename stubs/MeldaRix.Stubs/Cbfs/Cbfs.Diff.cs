// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Diff), which is not in this repo.
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Diff
{
    /// <summary>The last known server state of the drive's items, used to find changes.</summary>
    public interface ILastKnownRemoteItemService
    {
        Task LoadCacheFromDisk();

        void ClearCache();

        void EnqueueAddOrUpdate<T>(MeldaRix.Client.Windows.Models.Types.InternalPath path, T item) where T : class;
    }
}
