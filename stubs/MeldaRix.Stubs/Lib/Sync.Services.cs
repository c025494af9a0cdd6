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

        Task UpdateUserAsync(ILocalUser user);
    }

    /// <summary>
    /// Keeps the local users in memory; the last one updated is the last logged in.
    /// </summary>
    public class LocalUserService : ILocalUserService
    {
        private readonly List<ILocalUser> users = new List<ILocalUser>();

        public Task<ILocalUser> GetLastLoggedInUserAsync()
        {
            lock (users)
            {
                return Task.FromResult(users.OrderByDescending(u => u.LastLogin ?? DateTime.MinValue).FirstOrDefault());
            }
        }

        public Task UpdateUserAsync(ILocalUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            lock (users)
            {
                users.RemoveAll(u => string.Equals(u.Id, user.Id, StringComparison.OrdinalIgnoreCase));
                users.Add(user);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Stores the user's saved credentials.
    /// </summary>
    public interface ICredentialStorageProvider
    {
    }
}
