// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota): whether the user's account is over its hard quota.
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota
{
    /// <summary>
    /// The hard quota is exceeded when the account enforces its storage limit and the storage used
    /// has reached the limit (the account's disk space as the user's record carries it). An account
    /// with no limit, or one that does not enforce it, is never over.
    /// </summary>
    public class UserOverQuotaDecider : IUserOverQuotaDecider
    {
        public bool HardQuotaExceeded(User user)
        {
            DiskSpace? space = user?.Account?.DiskSpace;
            if (space == null || space.EnforceStorageUsage != true || !(space.Max is long max) || max <= 0)
            {
                return false;
            }

            long used = space.Used ?? (space.Free is long free ? max - free : 0);
            return used >= max;
        }
    }
}
