// Stand-in for the product's SQLite database base (MeldaRix.Client.SQLite.DatabaseModel), which is not in this repo.
using System;
using System.IO.Abstractions;
using System.Threading.Tasks;
using SQLite;

namespace MeldaRix.Client.SQLite.DatabaseModel
{
    /// <summary>
    /// A database kept in one SQLite file, with the tables of the given row types.
    /// </summary>
    public abstract class BaseDatabase
    {
        private readonly IFileSystem fileSystem;
        private readonly Type[] tableTypes;

        protected BaseDatabase(IFileSystem fileSystem, params Type[] tableTypes)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.tableTypes = tableTypes ?? new Type[0];
        }

        /// <summary>
        /// The file name of the database, e.g. "global.db".
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The full path of the database file; null until initialized.
        /// </summary>
        public string FilePath { get; private set; }

        public bool IsInitialized => FilePath != null;

        /// <summary>
        /// Sets the file the database lives in and makes sure its folder exists.
        /// </summary>
        public virtual void Initialize(string databasePath)
        {
            if (string.IsNullOrEmpty(databasePath))
            {
                throw new ArgumentException("A database path is required.", nameof(databasePath));
            }

            var folder = fileSystem.Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(folder) && !fileSystem.Directory.Exists(folder))
            {
                fileSystem.Directory.CreateDirectory(folder);
            }

            FilePath = databasePath;
        }

        /// <summary>
        /// Forgets the file; later calls need a new Initialize.
        /// </summary>
        public virtual void Uninitialize()
        {
            FilePath = null;
        }

        /// <summary>
        /// Creates the file (if missing) and the tables of the row types.
        /// </summary>
        public virtual async Task Create()
        {
            var connection = GetAsyncConnection();
            foreach (var tableType in tableTypes)
            {
                await connection.CreateTableAsync(tableType).ConfigureAwait(false);
            }
        }

        public abstract Task Flush();

        public abstract Task Delete();

        /// <summary>
        /// A connection to the database file (pooled by path).
        /// </summary>
        public SQLiteAsyncConnection GetAsyncConnection()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException($"Database {Name} is not initialized.");
            }

            return new SQLiteAsyncConnection(FilePath);
        }

        /// <summary>
        /// Closes the connections to the file and deletes it.
        /// </summary>
        protected async Task DeleteDatabaseFile()
        {
            var path = FilePath;
            if (path == null)
            {
                return;
            }

            await new SQLiteAsyncConnection(path).CloseAsync().ConfigureAwait(false);
            if (fileSystem.File.Exists(path))
            {
                fileSystem.File.Delete(path);
            }
        }
    }
}
