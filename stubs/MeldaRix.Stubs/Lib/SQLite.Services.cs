// Stand-in for the product's database services (MeldaRix.Client.SQLite.Services), which are not in this repo.
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.SQLite.Services
{
    /// <summary>
    /// Opens and flushes the signed-in user's databases.
    /// </summary>
    public interface IDatabaseManager
    {
        Task InitializeUserDatabases(ILocalUser user);

        Task FlushDatabases();
    }
}
