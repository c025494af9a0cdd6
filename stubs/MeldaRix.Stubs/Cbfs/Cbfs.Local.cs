// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local), which is not in this repo.
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Local
{
    /// <summary>The drive's local view of its items.</summary>
    public interface ILocalItemService
    {
        Task ClearCache();

        void Update(ScopedUpdates.ScopedUpdate update);

        Task LoadCacheFromDisk(MeldaRix.Client.Windows.Models.App.FileSystemFolder remoteTop);

        MeldaRix.Client.Windows.Models.App.IFileSystemItem? Get(MeldaRix.Client.Windows.Models.Types.InternalPath path);

        T? Get<T>(MeldaRix.Client.Windows.Models.Types.InternalPath path) where T : class, MeldaRix.Client.Windows.Models.App.IFileSystemItem;

        bool TryGetPathSyncRule(MeldaRix.Client.Windows.Models.Types.InternalPath path, out MeldaRix.Client.Windows.Models.Types.PathSyncRule pathSyncRule);
    }

    /// <summary>Finds the local path of a server item.</summary>
    public interface ILocalPathFinder
    {
        Task<MeldaRix.Client.Windows.Models.Types.InternalPath> Resolve(Uri itemUri);

        Task<MeldaRix.Client.Windows.Models.Types.InternalPath> Resolve(MeldaRix.Api.Client.Models.Item item);

        Task<MeldaRix.Client.Windows.Models.Types.InternalPath> Resolve(MeldaRix.Client.Windows.Models.App.IFileSystemItemBase item);
    }
}
