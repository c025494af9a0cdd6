// Stand-in for the product's SQLite helpers (MeldaRix.Client.SQLite.Extensions), which are not in this repo.
using SQLite;

namespace MeldaRix.Client.SQLite.Extensions
{
    public static class SQLiteAsyncConnectionExtensions
    {
        /// <summary>
        /// Closes the connection and takes it out of the pool, waiting until it is closed.
        /// </summary>
        public static void CloseConnection(this SQLiteAsyncConnection connection)
        {
            connection?.CloseAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
