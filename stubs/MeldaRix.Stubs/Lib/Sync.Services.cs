// Stand-in for the product's sync services (MeldaRix.Client.Sync.Services), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Sync.Services
{
    public interface ILocalUserService
    {
        Task<ILocalUser> GetLastLoggedInUserAsync();

        Task<ILocalUser> UpdateUserAsync(ILocalUser user);
    }

    /// <summary>
    /// Stores the user's saved credentials.
    /// </summary>
    public interface ICredentialStorageProvider
    {
    }
}
