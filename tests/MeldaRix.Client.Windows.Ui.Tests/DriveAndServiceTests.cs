/*
 * Builds the client's service container through DriveAndServiceHelper and tests three dashboard
 * and service features against real disk state: the open-files list over a temp drive folder,
 * SQLite compaction of a stored local user's database before sign-in, and the request for a log
 * copy over a named pipe. Each test makes its own folder, user or pipe name, so tests that share
 * the container do not meet each other's data.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.DatabaseModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Users;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The dashboard's open files, database compaction and the log copy through the service.</summary>
    public class DriveAndServiceTests
    {
        /// <summary>
        /// Only a file held open with FileShare.None should be listed; closed.txt is written and
        /// closed before Load, so it must stay out.
        /// </summary>
        [Fact]
        public void OpenFilesListsTheDriveFilesThatAreOpenAndDropsThemWhenClosed()
        {
            var ioc = DriveAndServiceHelper.Container();
            // A new folder under the temp path is the only mount point, so the only files that can
            // be found are the ones this test creates.
            var drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(drive, "closed.txt"), "x");
            var openPath = Path.Combine(drive, "open.txt");
            var runningFiles = new RunningFiles(new MountPointService(new[] { drive }));
            var uiThread = new UIDispatcherService(); // this test's thread is the view's UI thread, whichever test composed the container
            uiThread.InitializeUiThread();
            var viewModel = new OpenFilesViewModel(ioc.GetInstance<IAppService>(), ioc.GetInstance<IMessenger>(), uiThread, ioc.GetInstance<IIdentityService>(), runningFiles);

            using (new FileStream(openPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                viewModel.Load();
                Assert.Equal(new[] { "open.txt" }, viewModel.CurrentOpenFiles.Select(p => Path.GetFileName(p.Value)));
            }

            // The next look at the drive finds the file closed, and the list follows.
            runningFiles.GetCurrentOpenFiles();
            // Load is not called again: the list is expected to change from the running-files
            // check alone.
            Assert.Empty(viewModel.CurrentOpenFiles);
        }

        [Fact]
        public async Task VacuumAtStartBeforeSignInShrinksTheLastSignedInUsersDatabase()
        {
            var ioc = DriveAndServiceHelper.Container();
            var identity = ioc.GetInstance<IIdentityService>();
            // Clearing both users puts identity in its state before sign-in, so the vacuum has to
            // find the database through the stored local users.
            identity.AppUser = null;
            identity.LocalUser = null;
            var users = (RoamingLocalUserService)ioc.GetInstance<ILocalUserService>();
            // A fresh Id and UserDBGuid give the test a database folder of its own, and LastLogin
            // set to now makes this the last signed-in user.
            var user = new LocalUser { Id = "vacuum-" + Guid.NewGuid().ToString("N"), UserDBGuid = Guid.NewGuid().ToString("N"), LastLogin = DateTimeOffset.Now };
            await users.UpdateUserAsync(user);
            string folder = Directory.CreateDirectory(Path.Combine(ioc.GetInstance<IDbPathProvider>().DbFolderPath, user.UserDBGuid)).FullName;
            string file = Path.Combine(folder, "items.db");
            using (var database = new global::SQLite.SQLiteConnection(file))
            {
                database.Execute("CREATE TABLE t (x BLOB)");
                // Twenty 50,000-byte zero blobs make about 1 MB of pages. After the DELETE, SQLite
                // keeps the freed pages in the file, so the file only shrinks when it is vacuumed.
                for (int i = 0; i < 20; i++)
                {
                    database.Execute("INSERT INTO t VALUES (zeroblob(50000))");
                }

                database.Execute("DELETE FROM t");
            }

            // The size is read after the connection is disposed, so it reflects what is on disk.
            long before = new FileInfo(file).Length;
            try
            {
                // As SfWindowsApp.StartDbVacuumIfNeeded runs it when the app restarts with /vacuumdb, before sign-in.
                var viewModel = ioc.GetInstance<VacuumDatabasesViewModel>();
                Assert.True(await viewModel.ShouldVacuum(CancellationToken.None));
                Assert.True(await viewModel.VacuumDatabases(CancellationToken.None) > 0);
                Assert.True(new FileInfo(file).Length < before);
            }
            finally
            {
                // The user record and folder are removed even when an assertion fails, so this
                // database does not outlive the test.
                await users.DeleteUser(user.Id);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task VacuumFindingNoDatabasesDoesNothingAndStillFinishes()
        {
            var viewModel = DriveAndServiceHelper.Container().GetInstance<VacuumDatabasesViewModel>();

            Assert.False(await viewModel.ShouldVacuum(CancellationToken.None));
            Assert.Equal(0, await viewModel.VacuumDatabases(CancellationToken.None));
            // Even with nothing to compact, the run must mark itself done and report 100 percent.
            Assert.True(viewModel.VacuumDone);
            Assert.Equal(100, viewModel.ProgressPercentage);
        }

        [Fact]
        public async Task LogFilesCopyFailsWhenNoServiceAnswersOnThePipe()
        {
            // The pipe name is unique, so no running service can answer it.
            var service = new FilesServiceLogFilesRequestService(new FilesServiceCommunicator("meldarix-test-" + Guid.NewGuid().ToString("N")));

            // ThrowsAnyAsync accepts any exception type, so the test does not depend on how the
            // failed connection is reported.
            await Assert.ThrowsAnyAsync<Exception>(() => service.RequestLogFilesCopy());
        }
    }
}
