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

    /// <summary>A database file of the app.</summary>
    public interface IDatabase
    {
        string Name { get; }

        string FilePath { get; }

        bool IsInitialized { get; }

        void Initialize(string path);

        void Uninitialize();

        Task Create();

        Task Flush();

        Task Delete();

        global::SQLite.SQLiteAsyncConnection GetAsyncConnection();
    }

    /// <summary>
    /// A database of the drive kept in one SQLite file under the user's database folder, with the
    /// tables of the given row types. Flush has nothing to write back: every change is written at once.
    /// </summary>
    public class FileDatabase : MeldaRix.Client.SQLite.DatabaseModel.BaseDatabase, IDatabase
    {
        private readonly string name;

        public FileDatabase(System.IO.Abstractions.IFileSystem fileSystem, string name, params Type[] tableTypes)
            : base(fileSystem, tableTypes)
        {
            this.name = name;
        }

        public override string Name => name;

        public override Task Flush() => Task.CompletedTask;

        public override Task Delete() => DeleteDatabaseFile();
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
