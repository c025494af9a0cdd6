// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Database and .Database.Vacuum), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Database
{
    public enum PinLockType
    {
        None,
        Pin,
        Enum,
    }

    /// <summary>A database file of the app.</summary>
    public interface IDatabase
    {
        string Name { get; }

        bool IsInitialized { get; }

        void Initialize(string path);

        void Uninitialize();

        Task Create();

        Task Flush();

        Task Delete();

        global::SQLite.SQLiteAsyncConnection GetAsyncConnection();
    }

    /// <summary>Where the database files live.</summary>
    public interface IDbPathProvider
    {
        string DbFolderPath { get; }
    }

    /// <summary>Opens and closes the databases of the signed-in user.</summary>
    public interface ISFWindowsDatabaseManager
    {
        List<IDatabase> UserDatabases { get; }

        Task UninitializeCurrentUserDatabases();

        Task FlushDatabases();

        Task DeleteDatabases();

        string GetCurrentUserDatabasePath();
    }

    /// <summary>Hashes and checks the values kept in the global database.</summary>
    public interface IHashHelper
    {
        string ComputeHash(params string[] values);

        bool VerifyHash(string hash, params string[] values);
    }

    /// <summary>SHA-256 over the joined values.</summary>
    public class HashHelper : IHashHelper
    {
        public string ComputeHash(params string[] values)
        {
            using var sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\u001f", values)));
            return Convert.ToBase64String(bytes);
        }

        public bool VerifyHash(string hash, params string[] values) => string.Equals(hash, ComputeHash(values), StringComparison.Ordinal);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Database.Vacuum
{
    /// <summary>Compacts the database files.</summary>
    public interface IDbVacuumService
    {
        Progress<float> ProgressInFraction { get; }

        bool IsManualVacuumSupported();

        Task<IEnumerable<string>> GetDbNamesToVacuumAsync(CancellationToken cancellationToken);

        Task<long> VacuumDatabases(IEnumerable<string> dbFileNames, CancellationToken cancellationToken);
    }
}
