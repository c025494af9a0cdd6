// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Badge): the Explorer badge of a drive path.
using System.IO;
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Badge
{
    /// <summary>
    /// The badge of a path of the drive, from the engine's state, first match wins: a conflicted
    /// change at or under the path gives Error; a change still queued for the server gives Syncing;
    /// a file checked out gives CheckedOut; an item kept offline (its nearest sync rule is Sync)
    /// gives Synced once it is in the drive folder on disk and Syncing until then. Anything else, and
    /// a path outside the drive, has no badge.
    /// </summary>
    public class BadgeService : IBadgeService
    {
        private readonly IMountPointService mountPointService;
        private readonly ILocalItemService localItemService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IRemoteActionQueue remoteActionQueue;

        public BadgeService(IMountPointService mountPointService, ILocalItemService localItemService, IConflictDetectionService conflictDetectionService, IRemoteActionQueue remoteActionQueue)
        {
            this.mountPointService = mountPointService;
            this.localItemService = localItemService;
            this.conflictDetectionService = conflictDetectionService;
            this.remoteActionQueue = remoteActionQueue;
        }

        public Badges GetBadge(MountPointPath localPath)
        {
            if (localPath == null || !mountPointService.TryGetInternalPath(localPath, out InternalPath path))
            {
                return Badges.None;
            }

            if (conflictDetectionService.TryGetConflictedAction(DriveLocalIds.For(path), out _)
                || conflictDetectionService.ConflictedActions.Any(a => Concerns(a, path)))
            {
                return Badges.Error;
            }

            if (remoteActionQueue is RemoteActionQueue queue && queue.GetActions().Any(a => Concerns(a, path)))
            {
                return Badges.Syncing;
            }

            IFileSystemItem? item = localItemService.Get(path);
            if (item == null)
            {
                return Badges.None;
            }

            if (item is MeldaRix.Api.Client.Models.File file && MeldaRix.Api.Client.Models.ItemModelExtensions.IsCheckedOut(file))
            {
                return Badges.CheckedOut;
            }

            if (localItemService.TryGetPathSyncRule(path, out PathSyncRule rule) && rule.Reason == SyncReason.Sync)
            {
                return System.IO.File.Exists(localPath.Value) || Directory.Exists(localPath.Value) ? Badges.Synced : Badges.Syncing;
            }

            return Badges.None;
        }

        /// <summary>Whether the action is about the path or an item under it.</summary>
        private bool Concerns(IRemoteAction action, InternalPath path)
        {
            if (action is RemoteActionBase withPath && DriveStore.TryGetInternalPath(mountPointService, withPath.Path, out InternalPath actionPath))
            {
                return actionPath == path || actionPath.IsDescendantOfExclusive(path);
            }

            return DriveLocalIds.TryGetPath(action.Id, out InternalPath idPath) && (idPath == path || idPath.IsDescendantOfExclusive(path));
        }
    }
}
