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
            await connection.ExecuteScalarAsync<int>("PRAGMA user_version").ConfigureAwait(false);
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

    /// <summary>
    /// The local record of a signed-in user, as kept in the user store: the API user plus the
    /// choices remembered for that user.
    /// </summary>
    public class LocalUser : MeldaRix.Api.Client.Models.User, MeldaRix.Client.Sync.AppModel.ILocalUser
    {
        public string Alias { get; set; }
        public string Subdomain { get; set; }
        public string AppControlPlane { get; set; }
        public string ApiControlPlane { get; set; }
        public string UserDBGuid { get; set; }
        public string OAuthTokenPath { get; set; }
        public string Pin { get; set; }
        public long? PoisonPillInterval { get; set; }
        public bool AdminCanCacheCredentials { get; set; }
        public bool? AdminEnableOffilineCache { get; set; }
        public bool? CanCacheCredentials { get; set; }
        public bool EnableOpenExternal { get; set; }
        public bool? EnableOfflineCache { get; set; }
        public bool? RestrictModifiedDevices { get; set; }
        public bool DisabledBySystem { get; set; }
        public bool DisabledByUser { get; set; }
        public bool ExcludeFromSync { get; set; }
        public bool IsLocked { get; set; }
        public bool IsStandalone { get; set; }
        public bool PromptForPasscode { get; set; }
        public DateTimeOffset? LastLogin { get; set; }
        public DateTimeOffset LastTimestamp { get; set; }
        public DateTimeOffset? CellularDataNotice { get; set; }
        public bool CelluarDataTransferEnabled { get; set; }
        public bool CellularSyncEnabled { get; set; }
        public bool? Send_SendMeACopy { get; set; }
        public bool? Send_NotifyMeOnDownload { get; set; }
        public bool? Send_RequireRecipientLogin { get; set; }
        public bool? Send_ViewOnly { get; set; }
        public int? Send_Expiration { get; set; }
        public int? Request_Expiration { get; set; }
        public int? Send_MaxDownloads { get; set; }
        public bool? Send_LinkToLatest { get; set; }
        public bool? Send_EncryptEmail { get; set; }
        public bool? Send_RememberEmailInformation { get; set; }
        public string Send_Message { get; set; }
        public string Send_Subject { get; set; }
        public bool? Request_RememberEmailInformation { get; set; }
        public string Request_Message { get; set; }
        public string Request_Subject { get; set; }
        public MeldaRix.Api.Client.Models.ShareAccessLevel? Send_ShareAccessLevel { get; set; }
        public MeldaRix.Api.Client.Models.ShareAccessRight? Send_ShareAccessRight { get; set; }
        public MeldaRix.Api.Client.Models.PinLockType AdminPinLockType { get; set; }
        public MeldaRix.Api.Client.Models.PinLockType PinLockType { get; set; }
        public MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken OAuthToken { get; set; }
    }

    /// <summary>
    /// The local record of a signed-in employee (an account user).
    /// </summary>
    public class LocalAccountUser : LocalUser
    {
        public bool? CanUseFileBox { get; set; }
    }
}
