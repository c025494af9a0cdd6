/*
 * Manages the lifecycle of the per-user SQLite databases passed to the constructor. It opens them
 * under a folder named by the current user's database GUID, then flushes, closes and deletes them.
 * Initialize, uninitialize and delete are serialized by one semaphore, and inside each of them
 * every database is handled concurrently through Task.WhenAll. GetCurrentUserDatabasePath throws
 * until InitializeUserDatabases has set the current user. Connections are closed, the async
 * connection pool is reset and a garbage collection is forced before any file or folder is
 * deleted, so that SQLite file locks are let go first.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SQLite;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Extensions;
using MeldaRix.Client.SQLite.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Capabilities;
using MeldaRix.Client.Windows.Cbfs.CNS.Cache;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems;
using MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Database;
using MeldaRix.Client.Windows.Cbfs.Transfer.Database;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class SFWindowsDatabaseManager : ISFWindowsDatabaseManager, IDatabaseManager
	{
		private static readonly string LogTag = "[DatabaseManager]";

		private readonly IFileSystem fileSystem;
		private readonly ILogger logger;
		private readonly IReportingService reportingService;
		private readonly List<IDatabase> userDatabases;
		private readonly string dbFolderPath;

		/// <summary>
		/// With a count of 1, only one of initialize, uninitialize or delete runs at a time.
		/// FlushDatabases does not take this lock.
		/// </summary>
		private readonly SemaphoreSlim initLock = new SemaphoreSlim(1);

		public SFWindowsDatabaseManager(
			ILocalItemDatabase localItemDatabase,
			IPendingActionDatabase pendingActionDatabase,
			IDirectoryEntryDatabase directoryEntryDatabase,
			IRemoteItemDatabase remoteItemDatabase,
			IExceptionDatabase exceptionDatabase,
			IPendingUploadStateDatabase pendingUploadStateDatabase,
			INonDisposableContentDatabase nonDisposableContentDatabase,
			IConflictedFilesDatabase conflictedFilesDatabase,
			ICapabilityDatabase capabilityDatabase,
			IDeltaTokenDatabase deltaTokenDatabase,
			ISettingsProvider settings,
			ILogger logger,
			IReportingService reportingService,
			IDbPathProvider dbPathProvider,
			ISyncMigrationDatabase syncMigrationDatabase)
		{
			userDatabases = new List<IDatabase>()
			{
				localItemDatabase,
				pendingActionDatabase,
				directoryEntryDatabase,
				remoteItemDatabase,
				pendingUploadStateDatabase,
				nonDisposableContentDatabase,
				exceptionDatabase,
				conflictedFilesDatabase,
				capabilityDatabase,
				deltaTokenDatabase,
				syncMigrationDatabase,
			};

			fileSystem = new FileSystem();
			this.logger = logger;
			this.reportingService = reportingService;

			dbFolderPath = dbPathProvider.DbFolderPath;

			// Runs once at construction and removes a leftover exception database file from the
			// roaming storage root, not from the per-user folder. Failures are only logged.
			CleanupPreviousDatabase(exceptionDatabase, settings.RoamingStorageRootDirectoryPath);
		}

		private ILocalUser CurrentUser { get; set; }

		public List<IDatabase> UserDatabases => userDatabases;

		public async Task InitializeUserDatabases(ILocalUser user)
		{
			// The user is set before the lock is awaited, so the current user changes even while
			// another operation still holds the lock.
			CurrentUser = user;

			await initLock.WaitAsync();

			logger.Info($"{LogTag} Initializing user databases");

			var userDatabaseBasePath = GetCurrentUserDatabasePath();

			try
			{
				// Each database gets 3 attempts. If any database still fails, WhenAll rethrows its
				// SQLiteException, and the finally block still releases the lock.
				await Task.WhenAll(userDatabases.Select(db =>
					InitializeDatabase(db, numberOfRetries: 3, databasePath: userDatabaseBasePath)));
			}
			finally
			{
				initLock.Release();
			}
		}

		public async Task UninitializeCurrentUserDatabases()
		{
			await initLock.WaitAsync();

			try
			{
				// Closing the connection is synchronous and database operations every beginning can cause a deadlock.
				await Task.Run(async () =>
				{
					await Task.WhenAll(userDatabases.Select(db => UninitializeDatabase(db)));
				});
			}
			finally
			{
				initLock.Release();
			}
		}

		public async Task FlushDatabases()
		{
			// Only initialized databases are flushed, so calling this before initialization does
			// nothing.
			await Task.WhenAll(userDatabases.Where(db => db.IsInitialized).Select(db => db.Flush()));
		}

		public async Task DeleteDatabases()
		{
			await initLock.WaitAsync();

			try
			{
				logger.Info($"{LogTag} Deleting all databases");
				await DeleteUserDatabases(3);
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"{LogTag} Unable to delete all the databases");
			}

			// The folder delete runs even when the database delete above failed. Without a current
			// user, GetCurrentUserDatabasePath throws here, and the catch below logs it.
			try
			{
				logger.Info($"{LogTag} Deleting user database folder");
				await DeleteUserDatabaseFolder(GetCurrentUserDatabasePath());
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"{LogTag} Unable to delete user database folder");
			}
			finally
			{
				initLock.Release();
			}
		}

		public string GetCurrentUserDatabasePath()
		{
			if (CurrentUser == null)
			{
				throw new InvalidOperationException("Unable to get user database path when user has not yet been set");
			}

			return System.IO.Path.Combine(dbFolderPath, CurrentUser.UserDBGuid);
		}

		/// <summary>
		/// Only SQLiteException is retried, and other exceptions propagate at once. Each failure
		/// first deletes the database and then decrements the count. With 3, failures leave 2 and
		/// then 1, and the third reaches 0 and rethrows. The broken file is therefore deleted even
		/// on the final failure. Failures of the exception database are never passed to the
		/// reporting service.
		/// </summary>
		private async Task InitializeDatabase(IDatabase database, int numberOfRetries, string databasePath)
		{
			while (true)
			{
				try
				{
					// Skipping an already initialized database lets a repeated call leave working
					// databases alone.
					if (!database.IsInitialized)
					{
						database.Initialize(System.IO.Path.Combine(databasePath, database.Name));
						await database.Create();
					}

					break;
				}
				catch (SQLiteException ex)
				{
					logger.Error($"{LogTag} SQLiteException caught while initializing database {database.Name}: {ex.Message}");
					await DeleteDatabase(database);

					if (--numberOfRetries == 0)
					{
						throw;
					}

					if (!(database is IExceptionDatabase))
					{
						reportingService.HandledException(ex);
					}
				}
			}
		}

		/// <summary>
		/// Flush runs before Uninitialize, and only after that are the connections closed and the
		/// pool reset.
		/// </summary>
		private async Task UninitializeDatabase(IDatabase database)
		{
			await database.Flush();
			database.Uninitialize();
			CleanUpDatabase(database);
		}

		/// <summary>
		/// Allows up to 3 attempts with a 100 ms pause between them. Only initialized databases are
		/// deleted, and the last failure is rethrown to DeleteDatabases.
		/// </summary>
		private async Task DeleteUserDatabases(int numberOfRetries)
		{
			while(true)
			{
				try
				{
					// Closing the connection is synchronous and database operations every beginning can cause a deadlock.
					await Task.Run(async () =>
					{
						await Task.WhenAll(userDatabases.Where(db => db.IsInitialized).Select(DeleteDatabase));
					});

					break;
				}
				catch (Exception e)
				{
					if (--numberOfRetries == 0)
					{
						throw;
					}

					logger.Error(e, $"{LogTag} Deleting user databases failed, retry count: {numberOfRetries}");
					await Task.Delay(100);
				}
			}
		}

		/// <summary>
		/// Connections are closed before Delete so that the database file is no longer held open.
		/// </summary>
		private Task DeleteDatabase(IDatabase database)
		{
			CleanUpDatabase(database);
			return database.Delete();
		}

		private async Task DeleteUserDatabaseFolder(string userDatabaseFolderPath)
		{
			// Same pattern of 3 attempts and 100 ms pauses as DeleteUserDatabases. A missing
			// folder counts as success.
			int retryCount = 3;

			while(true)
			{
				try
				{
					await Task.Run(() =>
					{
						if (fileSystem.Directory.Exists(userDatabaseFolderPath))
						{
							fileSystem.Directory.Delete(userDatabaseFolderPath, recursive: true);
						}
					});

					break;
				}
				catch (Exception e)
				{
					if (--retryCount == 0)
					{
						throw;
					}

					logger.Error(e, $"{LogTag} Deleting database folder failed, retry count: {retryCount}");
					await Task.Delay(100);
				}
			}
		}

		private void CleanUpDatabase(IDatabase database)
		{
			CloseAllConnections(database);
			EnsureConnectionCleanup();
		}

		/// <summary>
		/// ResetPool is static and clears pooled connections for every database, not just this one.
		/// Errors are logged and swallowed so that the caller still goes on to its delete or
		/// uninitialize step.
		/// </summary>
		private void CloseAllConnections(IDatabase database)
		{
			try
			{
				database.GetAsyncConnection().CloseConnection();
				SQLiteAsyncConnection.ResetPool();
			}
			catch (Exception e)
			{
				logger.Error(e, "Failed to close all connections: " + e.Message);
			}
		}

		/// <summary>
		/// Blocks the calling thread until pending finalizers finish. The uninitialize and bulk
		/// delete paths call it inside Task.Run.
		/// </summary>
		private void EnsureConnectionCleanup()
		{
			// It is needed to make sure we are not holding any db locks by clean up unused objects
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		private void CleanupPreviousDatabase(IDatabase database, string rootPath)
		{
			try
			{
				var databasePath = System.IO.Path.Combine(rootPath, database.Name);
				if (fileSystem.File.Exists(databasePath))
				{
					fileSystem.File.Delete(databasePath);
				}
			}
			catch (Exception e)
			{
				logger.Error($"Unable to remove previous database {database.Name} from {rootPath}: {e.Message}");
			}
		}
	}
}
