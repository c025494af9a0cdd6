// Stand-in for the product's API wrapper (MeldaRix.Client.ApiWrapper), which is not in this repo.
namespace MeldaRix.Client.ApiWrapper
{
    /// <summary>
    /// The API client of the Windows client (accounts, items, shares, share access).
    /// </summary>
    public interface ISfWindowsMeldaRixClient
        : MeldaRix.Api.Client.IMeldaRixClient
    {
        System.Threading.Tasks.Task<MeldaRix.Api.Client.Models.Account> GetAccount();
    }
}
