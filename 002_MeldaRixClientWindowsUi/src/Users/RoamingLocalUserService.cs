/*
 * Keeps the local users in a concurrent dictionary keyed by user Id and mirrors it to a JSON file
 * in roaming storage. The constructor initializes the global database and then loads the file
 * under a roaming file lock. When no file exists yet, users are moved out of the global database,
 * which is then deleted, and the result is written as the first file. Each method that changes a
 * stored user rewrites the whole file. Merge only builds a combined user and never stores it. If
 * the lock cannot be taken during load, every later save is skipped so that users held elsewhere
 * are not overwritten.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using ILogger = MeldaRix.Api.Client.Logging.ILogger;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Users
{
    public class RoamingLocalUserService : ILocalUserService
    {
        const string LogTag = "[RoamingLocalUser]";

        private const string FileName = "users.json";

        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly IGlobalDatabase globalDatabase;
        private readonly string filePath;

        /// <summary>
        /// Keyed by ILocalUser.Id. A successful load of an existing file replaces this instance, so
        /// code should not keep a reference to the old dictionary.
        /// </summary>
        private ConcurrentDictionary<string, ILocalUser> users = new ConcurrentDictionary<string, ILocalUser>();
        /// <summary>
        /// Set only when Load cannot take the file lock and never cleared, so Save does nothing for
        /// the rest of this instance's life.
        /// </summary>
        private bool lockFailed;
        /// <summary>
        /// TypeNameHandling.All writes a type name for each object, so values stored as the
        /// ILocalUser interface can be rebuilt as concrete types. The binder limits which names are
        /// accepted. The Error handler marks every serialization error as handled, so Json.NET
        /// carries on past it instead of throwing.
        /// </summary>
        private static readonly JsonSerializerSettings SerializationSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new UsersFileBinder(),
            Error = (se, ev) => { ev.ErrorContext.Handled = true; }
        };
        /// <summary>
        /// The global database must be initialized before Load, because Load may read users from it
        /// and delete it. Loading runs synchronously inside the constructor.
        /// </summary>
        public RoamingLocalUserService(IFileSystem fileSystem, ISettingsProvider settingsProvider, ILogger logger, IGlobalDatabase globalDatabase)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
            this.globalDatabase = globalDatabase;

            this.filePath = fileSystem.Path.Combine(settingsProvider.RoamingStorageRootDirectoryPath, FileName);

            var globalDatabasePath = fileSystem.Path.Combine(settingsProvider.RoamingStorageRootDirectoryPath, globalDatabase.Name);
            globalDatabase.Initialize(globalDatabasePath);

            this.Load();
        }

        /// <summary>
        /// A user is removed and the file rewritten only if the Id is present. An unknown Id causes
        /// no write.
        /// </summary>
        public Task DeleteUser(string userId)
        {
            if (users.ContainsKey(userId))
            {
                ILocalUser removedUser;
                if (users.TryRemove(userId, out removedUser))
                {
                    this.Save();
                }
            }
            return Task.CompletedTask;
        }

        public Task<List<ILocalUser>> GetAllAsync()
        {
            // Returns a new list, so the caller can change it without touching the dictionary.
            return Task.FromResult(users.Select(i => i.Value).ToList());
        }

        public Task<ILocalUser> GetAsync(string id)
        {
            // An unknown Id yields a completed task whose result is null.
            users.TryGetValue(id, out var user);
            return Task.FromResult(user);
        }

        public Task<ILocalUser> GetLastLoggedInUserAsync()
        {
            // Picks the user with the latest LastLogin. With no users, the result is null.
            return Task.FromResult(users
                .OrderByDescending(u => u.Value.LastLogin)
                .Select(u => u.Value)
                .FirstOrDefault());
        }

        public Task<ILocalUser> InsertUserAsync(ILocalUser user)
        {
            // Inserting is the same upsert as updating: any existing entry with the same Id is
            // replaced.
            return this.UpdateUserAsync(user);
        }

        public Task MarkUserForPasscodeAsync(string userId)
        {
            // Runs synchronously. An unknown Id is ignored and nothing is saved.
            ToggleUserPromptForPasscodeAsync(userId, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the remote object itself, changed in place. The caller must pass the result to
        /// Insert or Update to keep it. Admin settings missing from the account's security settings
        /// fall back to false or the default enum value.
        /// </summary>
        public ILocalUser Merge(Api.Client.Models.User remoteUser, ILocalUser localUser)
        {
            ILocalUser user = remoteUser as ILocalUser;

            if (remoteUser.Account != null && remoteUser.Account.MobileSecuritySettings != null)
            {
                user.AdminPinLockType = remoteUser.Account.MobileSecuritySettings.PinLockType.Enum ?? default(Api.Client.Models.PinLockType);
                user.AdminCanCacheCredentials = remoteUser.Account.MobileSecuritySettings.EnableAutoLogin ?? default(bool);
                user.AdminEnableOffilineCache = remoteUser.Account.MobileSecuritySettings.EnableOfflineCache ?? default(bool);
                user.EnableOpenExternal = remoteUser.Account.MobileSecuritySettings.EnableOpenExternal ?? default(bool);
                user.PoisonPillInterval = remoteUser.Account.MobileSecuritySettings.PoisonPillInterval;
                user.RestrictModifiedDevices = remoteUser.Account.MobileSecuritySettings.RestrictModifiedDevices ?? default(bool);
            }

            // For a first-time user, the user-side preferences start from the admin policy, and
            // cellular data transfer is turned on.
            if (localUser == null && user != null)
            {
                user.EnableOfflineCache = user.AdminEnableOffilineCache;
                user.CanCacheCredentials = user.AdminCanCacheCredentials;
                user.CelluarDataTransferEnabled = true;
            }

            // For a known user, the device-side preferences, PIN data and Send/Request defaults
            // are copied from the stored copy over the remote values.
            if (localUser != null && user != null)
            {
                user.Alias = localUser.Alias;
                user.EnableOfflineCache = localUser.EnableOfflineCache;
                user.CanCacheCredentials = localUser.CanCacheCredentials;
                user.CelluarDataTransferEnabled = localUser.CelluarDataTransferEnabled;
                user.CellularDataNotice = localUser.CellularDataNotice;
                user.CellularSyncEnabled = localUser.CellularSyncEnabled;
                user.ExcludeFromSync = localUser.ExcludeFromSync;
                user.Send_Expiration = localUser.Send_Expiration;
                user.Request_Expiration = localUser.Request_Expiration;
                user.Send_NotifyMeOnDownload = localUser.Send_NotifyMeOnDownload;
                user.Send_RequireRecipientLogin = localUser.Send_RequireRecipientLogin;
                user.Send_SendMeACopy = localUser.Send_SendMeACopy;
                user.Send_ViewOnly = localUser.Send_ViewOnly;
                user.Send_MaxDownloads = localUser.Send_MaxDownloads;
                user.Send_LinkToLatest = localUser.Send_LinkToLatest;
                user.Send_EncryptEmail = localUser.Send_EncryptEmail;
                user.IsStandalone = localUser.IsStandalone;
                user.Send_ShareAccessLevel = localUser.Send_ShareAccessLevel;
                user.Send_ShareAccessRight = localUser.Send_ShareAccessRight;
                user.Pin = localUser.Pin;
                user.PinLockType = localUser.PinLockType;
                user.PromptForPasscode = localUser.PromptForPasscode;
                user.UserDBGuid = localUser.UserDBGuid;
                user.Send_RememberEmailInformation = localUser.Send_RememberEmailInformation;
                user.Send_Subject = localUser.Send_Subject;
                user.Send_Message = localUser.Send_Message;
                user.Request_Message = localUser.Request_Message;
                user.Request_Subject = localUser.Request_Subject;
                user.Request_RememberEmailInformation = localUser.Request_RememberEmailInformation;

                // If the remote record has no Account, the stored one is kept.
                if (user.Account == null)
                {
                    user.Account = localUser.Account;
                }
                // The token path is cleared only when auto-login is explicitly false. For example,
                // EnableAutoLogin = false gives !(false) = true, so it is cleared. A null value,
                // or missing settings, becomes true through ?? and the path is kept.
                if (!(remoteUser.Account?.MobileSecuritySettings?.EnableAutoLogin ?? true))
                {
                    user.OAuthTokenPath = null;
                }

            }

            return user;
        }

        public Task SetLastLogginInAsync(string userId)
        {
            // An unknown Id is a no-op. Otherwise the stored object gets the local time and is
            // saved through the usual upsert.
            if (users.TryGetValue(userId, out var user))
            {
                user.LastLogin = DateTimeOffset.Now;
                this.InsertOrUpdate(user);
            }
            return Task.CompletedTask;
        }

        public Task UnmarkUserForPasscodeAsync(string userId)
        {
            // The mirror of MarkUserForPasscodeAsync: the flag is set to false and then saved.
            ToggleUserPromptForPasscodeAsync(userId, false);
            return Task.CompletedTask;
        }

        public Task<ILocalUser> UpdateUserAsync(ILocalUser user)
        {
            this.InsertOrUpdate(user);
            return Task.FromResult(user);
        }

        private void Save()
        {
            // The users held by another process's lock were never read, so they are not overwritten.
            if (lockFailed)
            {
                logger.Warn($"{LogTag} User file was not loaded; skipping save.");
                return;
            }

            try
            {
                // Serializing before taking the lock keeps the lock held only for the write
                // itself.
                var serialized = JsonConvert.SerializeObject(users, RoamingLocalUserService.SerializationSettings);
                using (RoamingFileLock.Acquire(filePath, fileSystem))
                {
                    fileSystem.File.WriteAllText(filePath, serialized);
                }
            }
            catch (RoamingFileLockException ex)
            {
                // On lock contention the change stays in memory but is not persisted. Callers are
                // not told.
                logger.Warn($"{LogTag} {ex.Message}: {ex.InnerException?.GetType()}");
            }
            catch (Exception ex)
            {
                logger.Error($"{LogTag} Unable to save user file: {ex.Message}");
            }
        }

        private void Load()
        {
            try
            {
                using (RoamingFileLock.Acquire(filePath, fileSystem))
                {
                    // The first run with no users file moves users from the global database and
                    // writes the file while still holding the same lock.
                    if (!fileSystem.File.Exists(filePath))
                    {
                        // Blocks on the async read, because this code runs inside the constructor.
                        var dbUsers = GetUsersFromDB().Result;

                        // If two database rows share an Id, the later one wins.
                        dbUsers.ForEach(x => { users[x.Id] = x; });
                        var serialized = JsonConvert.SerializeObject(users, RoamingLocalUserService.SerializationSettings);
                        fileSystem.File.WriteAllText(filePath, serialized);
                    }
                    else
                    {
                        // This local variable hides the field, and the field is replaced only
                        // below.
                        var users = JsonConvert.DeserializeObject<ConcurrentDictionary<string, ILocalUser>>(fileSystem.File.ReadAllText(filePath), SerializationSettings);

                        // A null result, such as from empty file content, keeps the existing empty
                        // dictionary.
                        if (users != null)
                        {
                            this.users = users;
                        }
                    }
                }
            }
            catch (RoamingFileLockException ex)
            {
                lockFailed = true;
                logger.Warn($"{LogTag} {ex.Message}: {ex.InnerException?.GetType()}");
            }
            catch (Exception ex)
            {
                // lockFailed stays false here, so later saves write the in-memory users, which may
                // be empty, over the file.
                logger.Error($"{LogTag} Unable to load user file: {ex.Message}");
            }
        }

        private void InsertOrUpdate(ILocalUser user)
        {
            // Adds or replaces by Id, then rewrites the whole file.
            this.users[user.Id] = user;
            this.Save();
        }

        private void ToggleUserPromptForPasscodeAsync(string userId, bool shouldPrompt)
        {
            // Changes the stored object in place. An unknown Id writes nothing.
            if (users.TryGetValue(userId, out ILocalUser user))
            {
                user.PromptForPasscode = shouldPrompt;
                this.Save();
            }
        }

        private async Task<List<ILocalUser>> GetUsersFromDB()
        {
            // Without a database file there is nothing to move, and the database is left
            // untouched.
            if (!fileSystem.File.Exists(globalDatabase.FilePath))
            {
                return new List<ILocalUser>();
            }

            try
            {
                var dbUsers = await globalDatabase.GetAllAsync();
                // The database is deleted after reading, so the move happens only once. If the
                // delete throws, the users already read are dropped and an empty list is returned.
                await globalDatabase.Delete();
                return dbUsers;
            }
            catch (Exception ex)
            {
                logger.Warn($"{LogTag} Unable to get users from global.db: {ex.Message}.");
                return new List<ILocalUser>();
            }
        }

        /// <summary>
        /// Lets the users file name only the types that a roaming file may hold.
        /// </summary>
        private sealed class UsersFileBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// The base binder resolves the name to a type first. Any type that RoamingFileTypes
            /// rejects causes an exception instead of being created.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (RoamingFileTypes.IsAllowed(type))
                {
                    return type;
                }

                throw new JsonSerializationException($"Unexpected type {typeName} in users file");
            }
        }
    }
}
