/*
 * Reads user records from the SQLite database file named global.db and turns each stored row into
 * an in-memory user object. GlobalDatabase hands the GlobalDbUser row type to its base
 * constructor, opens an async connection for each read, loads every row of the UserV2 table, and
 * converts each row through GlobalDbUser.ToLocalUser. It closes the connection afterward even when
 * the query throws. ToLocalUser picks an account-user or plain-user shape from the employee flag
 * and copies the stored settings across. It returns null when the stored hash is missing or fails
 * verification, and such rows come back as null entries in the list rather than being dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.SQLite.DatabaseModel;
using MeldaRix.Client.SQLite.Extensions;
using MeldaRix.Client.SQLite.Helpers;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Database;
using SQLite;
using System.IO.Abstractions;
using IHashHelper = MeldaRix.Client.SQLite.Helpers.IHashHelper;
using PinLockType = MeldaRix.Api.Client.Models.PinLockType;

namespace MeldaRix.Client.Windows.Ui.Users
{
    /// <summary>
    /// Database wrapper for the shared users table; the row type passed to the base constructor is
    /// GlobalDbUser.
    /// </summary>
    internal class GlobalDatabase : BaseDatabase, IGlobalDatabase, IDatabase
    {
        public GlobalDatabase(IFileSystem fileSystem, ILogger logger, IHashHelper hashHelper) :
            base(fileSystem, typeof(GlobalDbUser))
        {
            this.logger = logger;
            this.hashHelper = hashHelper;
        }

        public override string Name => "global.db";

        private readonly ILogger logger;
        private readonly IHashHelper hashHelper;

        /// <summary>
        /// Removes the whole database file rather than individual rows.
        /// </summary>
        public override async Task Delete()
        {
            await DeleteDatabaseFile();
        }

        /// <summary>
        /// Nothing is buffered in this class, so flushing completes at once with no work.
        /// </summary>
        public override Task Flush()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns one entry per stored row; an entry is null wherever ToLocalUser rejects its row
        /// for a missing or unverified hash, so callers must expect nulls in the list.
        /// </summary>
        public async Task<List<ILocalUser>> GetAllAsync()
        {
            // A new connection is taken on each call and closed in the finally block, so no
            // connection is held between reads, even when ToListAsync throws.
            var dbConnection = GetAsyncConnection();
            try
            {
                var dbUsers = await dbConnection.Table<GlobalDbUser>().ToListAsync();
                
                // The logger and hash helper are passed down so each row can verify its own hash
                // during conversion.
                return dbUsers.Select(i => i.ToLocalUser(logger, hashHelper)).ToList();
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }
    }
}

namespace MeldaRix.Client.Windows.Ui.Users
{
    /// <summary>
    /// Row model mapped to the UserV2 table; UserId is the primary key, so the table holds at most
    /// one row per user id.
    /// </summary>
    [global::SQLite.Table("UserV2")]
    public class GlobalDbUser
    {
        [global::SQLite.PrimaryKey]
        public string UserId { get; set; }
        public string AccountId { get; set; }
        public string Username { get; set; }
        public bool IsEmployee { get; set; }
        public long PoisonPillInterval { get; set; }
        public string Subdomain { get; set; }
        public string AppControlPlane { get; set; }
        public string ApiControlPlane { get; set; }
        public PinLockType AdminPinLockType { get; set; }
        public PinLockType PinLockType { get; set; }
        public bool? EnableOpenExternal { get; set; }
        public bool? EnableOfflineCache { get; set; }
        /// <summary>
        /// The property name is kept exactly as spelled because SQLite-net maps property names to
        /// column names; renaming it would point at a different column.
        /// </summary>
        public bool? AdminEnableOffilineCache { get; set; }
        public bool? RestrictModifiedDevices { get; set; }
        public string Alias { get; set; }
        public bool IsLocked { get; set; }
        public DateTimeOffset LastTimestamp { get; set; }
        public DateTimeOffset LastLogin { get; set; }
        public bool IsStandalone { get; set; }
        public string OAuthTokenPath { get; set; }
        public string Pin { get; set; }
        public bool WANSyncEnabled { get; set; }
        public bool WANDownloadEnabled { get; set; }
        public DateTimeOffset? WANDataNotice { get; set; }
        public bool ExcludeFromSync { get; set; }
        public bool DisabledByUser { get; set; }
        public bool DisabledBySystem { get; set; }
        public bool PromptForPasscode { get; set; }
        public bool AdminCanCacheCredentials { get; set; }
        public bool? CanCacheCredentials { get; set; }
        public bool? Send_SendMeACopy { get; set; }
        public bool? Send_NotifyMeOnDownload { get; set; }
        public bool? Send_RequireLogin { get; set; }
        public bool? Send_ViewOnly { get; set; }
        public int? Send_Expiration { get; set; }
        public int? Request_Expiration { get; set; }
        public int? Send_MaxDownloads { get; set; }
        public bool? Send_LinkToLatest { get; set; }
        public bool? Send_EncryptEmail { get; set; }
        public bool? CanUseFileBox { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Checked in ToLocalUser against the string forms of AdminCanCacheCredentials and
        /// PoisonPillInterval; a row whose hash does not match those two values is rejected.
        /// </summary>
        public string Hash { get; set; }
        public string UserDBGuid { get; set; }

        private static string LogTag = "DBUser";

        /// <summary>
        /// Builds a user from this row, or returns null when Hash is empty or fails verification.
        /// </summary>
        public ILocalUser ToLocalUser(ILogger logger, IHashHelper hashHelper)
        {
            // Rows without a hash are rejected before any object is built.
            if (Hash.IsNullOrEmpty())
            {
                logger.Info($"{LogTag}: Hash not present in DB");
                return null;
            }

            ILocalUser user;
            // Employees become LocalAccountUser with the Employee role, plus CanUseFileBox only
            // when that flag is true, with null counting as false. For example, CanUseFileBox null
            // gives [Employee] and true gives [Employee, CanUseFileBox]. Non-employees get
            // LocalUser with only the Client role.
            if (IsEmployee)
            {
                var accountUser = new LocalAccountUser { CanUseFileBox = CanUseFileBox };
                var roles = new List<SafeEnum<UserRole>> { SafeEnum<UserRole>.Create(UserRole.Employee) };
                if (CanUseFileBox ?? false)
                {
                    roles.Add(SafeEnum<UserRole>.Create(UserRole.CanUseFileBox));
                }
                accountUser.Roles = roles;
                user = accountUser;
            }
            else
            {
                user = new LocalUser { Roles = new List<SafeEnum<UserRole>> { SafeEnum<UserRole>.Create(UserRole.Client) } };
            }

            // The settings objects are created empty so the next line has a MobileSecuritySettings
            // to write EnableOpenExternal into.
            user.Account = new Account()
            {
                Id = AccountId,
                MobileSecuritySettings = new MobileSecuritySettings(),
                Preferences = new AccountPreferences(),
            };
            user.Account.MobileSecuritySettings.EnableOpenExternal = EnableOpenExternal;
            user.AdminCanCacheCredentials = AdminCanCacheCredentials;
            user.AdminEnableOffilineCache = AdminEnableOffilineCache;
            user.AdminPinLockType = AdminPinLockType;
            user.CanCacheCredentials = CanCacheCredentials;
            // The account-level setting keeps the nullable value, while the user-level flag turns
            // null into false.
            user.EnableOpenExternal = EnableOpenExternal.GetValueOrDefault(false);
            user.Alias = Alias;
            user.ApiControlPlane = ApiControlPlane;
            user.AppControlPlane = AppControlPlane;
            user.DisabledBySystem = DisabledBySystem;
            user.DisabledByUser = DisabledByUser;
            user.EnableOfflineCache = EnableOfflineCache;
            user.ExcludeFromSync = ExcludeFromSync;
            user.Subdomain = Subdomain;
            user.IsLocked = IsLocked;
            user.IsStandalone = IsStandalone;
            user.OAuthTokenPath = OAuthTokenPath;
            user.LastLogin = LastLogin;
            user.LastTimestamp = LastTimestamp;
            user.Pin = Pin;
            user.PinLockType = PinLockType;
            user.PoisonPillInterval = PoisonPillInterval;

            // The hash covers only AdminCanCacheCredentials ("True" or "False") and
            // PoisonPillInterval as text, e.g. "True" and "3600". Editing either stored value
            // without updating Hash rejects the row, and the partly filled user is discarded.
            if (!hashHelper.VerifyHash(Hash, AdminCanCacheCredentials.ToString(), PoisonPillInterval.ToString()))
            {
                // User is not verified
                logger.Info($"{LogTag}: Hash verification failed");
                return null;
            }

            user.PromptForPasscode = PromptForPasscode;
            user.RestrictModifiedDevices = RestrictModifiedDevices;

            user.Id = UserId;
            user.Username = Username;

            // The stored WAN columns map onto the user's cellular properties.
            user.CellularDataNotice = WANDataNotice;
            user.CelluarDataTransferEnabled = WANDownloadEnabled;
            user.CellularSyncEnabled = WANSyncEnabled;

            user.Send_SendMeACopy = Send_SendMeACopy;
            user.Send_NotifyMeOnDownload = Send_NotifyMeOnDownload;
            user.Send_RequireRecipientLogin = Send_RequireLogin;
            user.Send_ViewOnly = Send_ViewOnly;
            user.Send_Expiration = Send_Expiration;
            user.Request_Expiration = Request_Expiration;
            user.Send_MaxDownloads = Send_MaxDownloads;
            user.Send_LinkToLatest = Send_LinkToLatest;
            user.Send_EncryptEmail = Send_EncryptEmail;
            user.UserDBGuid = UserDBGuid;

            // Url is optional. If it is null or does not parse, url stays unset and the user is
            // still returned.
            if (Uri.TryCreate(Url, UriKind.RelativeOrAbsolute, out Uri uri))
            {
                user.url = uri;
            }
            return user;
        }
    }
}
