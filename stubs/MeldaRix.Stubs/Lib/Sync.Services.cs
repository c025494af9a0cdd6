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
        /// <summary>
        /// Saves the OAuth token under the given id, replacing the one saved before.
        /// </summary>
        void StoreOAuthToken(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken token, string id);
    }

    /// <summary>
    /// Keeps the saved OAuth tokens of this session in memory, by id.
    /// </summary>
    public class CredentialStorageProvider : ICredentialStorageProvider
    {
        private readonly Dictionary<string, MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken> tokens =
            new Dictionary<string, MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken>(StringComparer.OrdinalIgnoreCase);

        public void StoreOAuthToken(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken token, string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            lock (tokens)
            {
                tokens[id] = token;
            }
        }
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
