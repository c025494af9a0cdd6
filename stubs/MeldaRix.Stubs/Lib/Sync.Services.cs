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

    /// <summary>
    /// Protects data for the current Windows user and makes random bytes.
    /// </summary>
    public interface ICryptoService
    {
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy);

        object Protect(byte[] userData, byte[] optionalEntropy);

        void GetRandomBytes(byte[] data);
    }
}
