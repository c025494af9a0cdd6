// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Helpers): paths under the drive's Favorites folder.
using System;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    /// <summary>The drive's Favorites folder shows the favourite items of the API store; this finds their own paths.</summary>
    public class PathHelper : IPathHelper
    {
        private readonly IMeldaRixClient client;

        public PathHelper(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<(bool Success, InternalPath Path)> TryGetNonFavoritePath(LocalId localId)
        {
            if (!DriveLocalIds.TryGetPath(localId, out InternalPath path))
            {
                return (false, default);
            }

            if (!await IsPathRootedInFavorites(path).ConfigureAwait(false))
            {
                return (true, path);
            }

            Item? item = await DriveStore.FindByPathAsync(client, path).ConfigureAwait(false);
            return item == null ? (false, default) : (true, DriveStore.PathOf(item));
        }

        public async Task<bool> IsPathRootedInFavorites(InternalPath path)
        {
            var segments = path.Segments;
            if (segments.Count == 0 || segments[0] != new FileName(DriveStore.FavoritesFolderName))
            {
                return false;
            }

            // A real top-level folder of that name is not the Favorites view.
            Folder top = await DriveStore.GetTopAsync(client).ConfigureAwait(false);
            return !DriveStore.ChildrenOf(top).Any(c => new FileName(DriveStore.NameOf(c)) == segments[0]);
        }
    }
}
