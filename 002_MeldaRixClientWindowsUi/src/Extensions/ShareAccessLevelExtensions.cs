/*
 * Maps the API's nullable ShareAccessLevel onto the same-named ShareAccessLevels member;
 * ShareAccessLevelsExtensions does the reverse.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ShareAccessLevelExtensions
    {
        /// <summary>
        /// Null and any unlisted value both fall to the discard arm and become
        /// ShareAccessLevels.None.
        /// </summary>
        public static ShareAccessLevels GetShareAccessLevels(this ShareAccessLevel? accessLevel) => 
            accessLevel switch
            {
                ShareAccessLevel.Anonymous                        => ShareAccessLevels.Anonymous,
                ShareAccessLevel.RequireUserInfo                  => ShareAccessLevels.RequireUserInfo,
                ShareAccessLevel.RequireLoginEmployeesAndClients  => ShareAccessLevels.RequireLoginEmployeesAndClients,
                ShareAccessLevel.RequireLoginEmployeesOnly        => ShareAccessLevels.RequireLoginEmployeesOnly,
                _ => ShareAccessLevels.None
            };
    }
}
