/*
 * Carries out context-menu commands on items addressed by mount-point paths. GetAllowedActions
 * returns a ContextMenuAction flag set for the given paths, and each other method runs one of
 * those commands. Batch commands accept many paths, while folder commands take one folder path.
 * Most method names match the command strings in IpcCommand, so a command received by name maps to
 * the method of the same name.
 */
#region

using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;

#endregion

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuActionService
    {
        Task<ContextMenuAction> GetAllowedActions(IEnumerable<MountPointPath> filePaths);

        Task RefreshContent(IEnumerable<MountPointPath> localPaths);

        Task OpenInMeldaRix(MountPointPath localPath);

        Task Share(IEnumerable<MountPointPath> localPaths, bool fromDashboard);

        Task InitiateWorkflow(MountPointPath localPath);

        Task AddPeopleToFolder(MountPointPath folderPath);

        Task ManageFolderPermissions(MountPointPath folderPath);

        Task ViewDetails(MountPointPath localPath);

        Task AddFavorite(MountPointPath localPath);

        Task RemoveFavorite(MountPointPath localPath);

        Task CheckOut(MountPointPath localPath);

        Task CheckIn(MountPointPath localPath);

        /// <summary>
        /// This command is synchronous and returns nothing, unlike the task-returning commands
        /// around it.
        /// </summary>
        void ConnectorSignIn(MountPointPath folderPath);

        Task Download(IEnumerable<MountPointPath> localPaths);

        Task Upload(MountPointPath folderPath);

        Task DiscardCheckOut(MountPointPath localPath);

        Task Sync(IEnumerable<MountPointPath> localPaths);

        Task Unsync(IEnumerable<MountPointPath> localPaths);

        Task OpenOriginalLocation(MountPointPath localPath);

        Task Resolve(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// This method is synchronous and turns a URI into a path string instead of running a
        /// command.
        /// </summary>
        string ResolvePath(System.Uri uri);

        Task SendForSignature(MountPointPath fileLocalPath);

        Task Request(MountPointPath folderPath);
    }
}
