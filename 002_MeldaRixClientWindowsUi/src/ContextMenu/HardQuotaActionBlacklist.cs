/*
 * Decides which context-menu actions to block when the user is over the hard quota. Upload and
 * Request are blocked together, but only when the first selected item lies under a top-level
 * folder that reports itself as personal. Otherwise it returns Unspecified. Only the first item is
 * checked, so a mixed selection is judged by whichever item comes first.
 */
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class HardQuotaActionBlacklist : IContextMenuActionBlacklist
    {
        /// <summary>
        /// Both flags are always returned together; the blacklist never blocks one without the
        /// other.
        /// </summary>
        private static readonly ContextMenuAction BlacklistedActions = ContextMenuAction.Upload | ContextMenuAction.Request;

        private readonly IHardQuotaService hardQuotaService;
        private readonly ILocalItemService localItemService;

        public HardQuotaActionBlacklist(
            IHardQuotaService hardQuotaService,
            ILocalItemService localItemService)
        {
            this.hardQuotaService = hardQuotaService;
            this.localItemService = localItemService;
        }

        public ContextMenuAction GetBlacklistedActions(IReadOnlyList<IFileSystemItem> selectedItems)
        {
            // Not over quota, or an empty selection, means nothing is blocked. The empty check
            // also keeps the index below from running on an empty list.
            if (hardQuotaService.UserIsOverQuota == false || selectedItems.Count == 0)
            {
                return ContextMenuAction.Unspecified;
            }

            // Blacklist applies to only "My Files"; not to any context menu option for any other folder.
            var path = selectedItems[0].LocalPath;
            if (!PathContainsPersonalFolder(path))
            {
                return ContextMenuAction.Unspecified;
            }

            return BlacklistedActions;
        }

        private bool PathContainsPersonalFolder(Models.Types.InternalPath path)
        {
            // In the current LocalItemService, all paths are relative, so the first segment denotes the folder containing this item.
            var firstSegment = path.Segments.FirstOrDefault().ToString();
            // A path with no first segment yields false, so no actions are blocked.
            if (string.IsNullOrEmpty(firstSegment))
            {
                return false;
            }

            // Builds the path of the top-level folder by taking the first segment as a child of an
            // empty root path.
            var topLevelFolderPath = new Models.Types.InternalPath().GetChildPath(new Models.Types.FileName(firstSegment));
            var firstLevelFolder = localItemService.Get<FileSystemFolder>(topLevelFolderPath);
            // The personal-folder decision rests entirely on the folder found at that top-level
            // path.
            return firstLevelFolder.IsPersonalFolder();
        }
    }
}
