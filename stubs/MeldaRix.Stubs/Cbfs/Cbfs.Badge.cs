// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Badge), which is not in this repo.
namespace MeldaRix.Client.Windows.Cbfs.Badge
{
    /// <summary>The overlay badges that Explorer shows on the drive's items.</summary>
    public enum Badges
    {
        None,
        Synced,
        Syncing,
        Error,
        CheckedOut,
    }

    public interface IBadgeService
    {
        Badges GetBadge(MeldaRix.Client.Windows.Models.Types.MountPointPath localPath);
    }
}
