/*
 * Two async methods with identical signatures, one for Explorer and one for the dashboard, each
 * taking a command string and mount point paths and yielding a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuActionHandler
    {
        Task<string> ExecuteCommandFromExplorer(string command, List<MountPointPath> localPaths);

        Task<string> ExecuteCommandFromDashboard(string command, List<MountPointPath> localPaths);
    }
}
