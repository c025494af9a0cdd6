/*
 * Maps a nullable ShareAccessLevels back to the API's ShareAccessLevel, the inverse of
 * GetShareAccessLevels, using null where the API type has no match.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ShareAccessLevelsExtensions
    {
        public static ShareAccessLevel? GetShareAccessLevel(this ShareAccessLevels? accessLevel)
        {
            if (!accessLevel.HasValue)
            {
                return null;
            }

            switch (accessLevel.Value)
            {
                case ShareAccessLevels.Anonymous:
                    return ShareAccessLevel.Anonymous;
                case ShareAccessLevels.RequireUserInfo:
                    return ShareAccessLevel.RequireUserInfo;
                case ShareAccessLevels.RequireLoginEmployeesAndClients:
                    return ShareAccessLevel.RequireLoginEmployeesAndClients;
                case ShareAccessLevels.RequireLoginEmployeesOnly:
                    return ShareAccessLevel.RequireLoginEmployeesOnly;
            }

            // Reached by None or any unlisted member, so the None that GetShareAccessLevels
            // produces turns back into null rather than a level.
            return null;
        }
    }
}
