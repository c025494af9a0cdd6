// Stand-in for the product's API wrapper (MeldaRix.Client.ApiWrapper), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.ApiWrapper
{
    /// <summary>
    /// The API client of the Windows client (accounts, items, shares, share access).
    /// </summary>
    public interface ISfWindowsMeldaRixClient
        : MeldaRix.Api.Client.IInternalMeldaRixClient
    {
        /// <summary>
        /// The account's share-access search index (who can be found when sharing).
        /// </summary>
        IShareAccessEntity ShareAccess { get; }

        Task<MeldaRix.Api.Client.Models.Account> GetAccount();
    }

    /// <summary>
    /// The account's index of people a share was given to, used by people search.
    /// </summary>
    public interface IShareAccessEntity
    {
        /// <summary>
        /// Adds the principals of the given access controls to the search index.
        /// </summary>
        Task UpdateSearchUsers(IEnumerable<MeldaRix.Api.Client.Models.AccessControl> accessControls);
    }

    /// <summary>
    /// Keeps the share-access search index of one API client in memory, by principal id.
    /// </summary>
    public class ShareAccessEntity : IShareAccessEntity
    {
        private readonly Dictionary<string, MeldaRix.Api.Client.Models.Principal> searchUsers =
            new Dictionary<string, MeldaRix.Api.Client.Models.Principal>(StringComparer.OrdinalIgnoreCase);

        public Task UpdateSearchUsers(IEnumerable<MeldaRix.Api.Client.Models.AccessControl> accessControls)
        {
            var principals = (accessControls ?? Enumerable.Empty<MeldaRix.Api.Client.Models.AccessControl>())
                .Select(a => a?.Principal)
                .Where(p => p != null && !string.IsNullOrEmpty(p.Id ?? p.Email));
            lock (searchUsers)
            {
                foreach (var principal in principals)
                {
                    searchUsers[principal.Id ?? principal.Email] = principal;
                }
            }

            return Task.CompletedTask;
        }
    }
}
