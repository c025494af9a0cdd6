// Stand-in for the product's API wrapper (MeldaRix.Client.ApiWrapper), which is not in this repo.
using System;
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
        MeldaRix.Api.Client.Entities.IShareAccessEntity ShareAccess { get; }

        Task<MeldaRix.Api.Client.Models.Account> GetAccount();
    }
}
