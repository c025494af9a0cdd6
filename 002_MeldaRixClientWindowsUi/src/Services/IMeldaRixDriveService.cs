/*
 * Looks up internal file-system items asynchronously for a set of mount-point path strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IMeldaRixDriveService
    {
        Task<IEnumerable<IFileSystemItemBase>> GetInternalItemsAsync(IEnumerable<string> mountPointPaths);
    }
}
