/*
 * Turns mount-point paths into file system items. Each path that passes the mount-point path
 * validity check is tried against every mount point from the mount point service, and the first
 * internal path found decides which item the item service loads. Paths that are invalid or match
 * no mount point are dropped without error, so the result can be shorter than the input. Items
 * keep the input order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class MeldaRixDriveService : IMeldaRixDriveService
	{
		private readonly IItemService itemService;
		private readonly IMountPointService mountPointService;

		public MeldaRixDriveService(
				IItemService itemService,
				IMountPointService mountPointService)
		{
			this.itemService = itemService;
			this.mountPointService = mountPointService;
		}

		public async Task<IEnumerable<IFileSystemItemBase>> GetInternalItemsAsync(IEnumerable<string> mountPointPaths)
		{
			// The capacity is only an upper bound, since skipped paths add nothing.
			List<IFileSystemItemBase> items = new List<IFileSystemItemBase>(mountPointPaths.Count());

			foreach (string mountedPointPath in mountPointPaths)
			{
				if (MountPointPath.IsValidMountPointPath(mountedPointPath))
				{
					MountPointPath mountPointPath = new MountPointPath(mountedPointPath);

					if (TryGetInternalPath(mountPointPath, out InternalPath internalPath))
					{
						// Items are fetched one after another, not in parallel, so the total wait
						// is the sum of every lookup.
						var item = await itemService.GetAsync<IFileSystemItemBase>(internalPath);
						items.Add(item);
					}
				}
			}

			return items;
		}

		/// <summary>
		/// The first mount point whose own TryGetInternalPath succeeds wins, so if mount points
		/// overlap, their order from GetMountPoints decides the result.
		/// </summary>
		private bool TryGetInternalPath(MountPointPath mountPointPath, out InternalPath internalPath)
		{
			IEnumerable<MountPoint> mountPoints = mountPointService.GetMountPoints();

			foreach (MountPoint mountPoint in mountPoints)
			{
				if (mountPoint.TryGetInternalPath(
						mountPointPath,
						out internalPath))
				{
					return true;
				}
			}

			internalPath = default;
			return false;
		}
	}
}
