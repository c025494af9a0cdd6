/*
 * Maps remote files or file-system items to mount-point paths. ResolveAndRefresh turns a file URI
 * into a path string and also performs a refresh.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IPathResolver
    {
        Task<string> ResolveAndRefresh(System.Uri fileUri);

        Task<MountPointPath> Resolve(File file);

        Task<MountPointPath> Resolve(IFileSystemItemBase item);
    }
}
