/*
 * These xUnit tests drive the Windows client's dashboard, error list, conflict resolution, sync
 * migration, notes, onboarding, tray menu and upload code against an in-process app. Each test
 * resolves services from the container behind App, or builds view models through drive.Build. It
 * then asserts on view-model state, on files under the mounted drive folder, or on the server-side
 * store in App.Client.Store. Several tests register messenger handlers, stop timers or add
 * conflicts, and undo them in a finally block, because the services those touch outlive a single
 * assertion. Two tests write the current user's registry sync-root value and leave it set; each
 * new sync root overwrites it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using Microsoft.Win32;
using Xunit;
using File = System.IO.File;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>Database compaction, the dashboard's transfers, sync state and errors, conflicts, sync migration, notes, onboarding, the tray menu and uploads.</summary>
    public class DriveTests
    {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets its own DriveHelper
        /// and the app it exposes.
        /// </summary>
        private readonly DriveHelper drive = new DriveHelper();

        private SharingHelper App => drive.App;

        /// <summary>
        /// The drive root is the local directory of the first mount point. First throws if the
        /// service reports no mount point at all.
        /// </summary>
        private string DriveRoot => App.Get<IMountPointService>().GetMountPoints().First().LocalDirectory;

        private static string TempFile(string name, string content)
        {
            // Every call makes its own GUID-named folder under the temp path. Two calls with the
            // same file name therefore never overwrite each other. The "N" format gives 32 hex
            // digits with no hyphens.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public async Task VacuumAfterSignInCompactsEachOfTheUsersDatabases()
        {
            var user = App.Get<IIdentityService>().LocalUser;
            // A fresh UserDBGuid makes InitializeUserDatabases create new database files for this
            // test rather than reuse another test's.
            user.UserDBGuid = Guid.NewGuid().ToString("N");
            var databases = App.Get<IDatabaseManager>();
            // The databases must exist before ShouldVacuum is asked, or there would be nothing to
            // compact.
            await databases.InitializeUserDatabases(user);
            try
            {
                var viewModel = App.Get<VacuumDatabasesViewModel>();

                // Right after initialization the view model is expected to report that a vacuum is
                // due.
                Assert.True(await viewModel.ShouldVacuum(CancellationToken.None));
                long freed = await viewModel.VacuumDatabases(CancellationToken.None);

                Assert.True(viewModel.VacuumDone);
                // SpaceFreed must carry the same byte count that VacuumDatabases returned, and
                // progress must end at 100.
                Assert.Equal(freed, viewModel.SpaceFreed);
                Assert.Equal(100, viewModel.ProgressPercentage);
            }
            finally
            {
                // The user's databases are deleted even when an assertion above fails, so they do
                // not pile up across runs.
                await App.Get<Cbfs.Database.ISFWindowsDatabaseManager>().DeleteDatabases();
            }
        }

        [Fact]
        public async Task APathOnTheDriveResolvesRightAfterTheDriveIsLoaded()
        {
            var file = App.Add<MeldaRix.Api.Client.Models.File>("loaded-" + Guid.NewGuid().ToString("N") + ".txt");
            var provider = App.Get<Cbfs.IFilesystemProvider>();
            // As SfWindowsApp.InitFuse loads the drive after sign-in.
            if (!provider.IsMounted())
            {
                // The load is skipped when the provider already reports a mount, so the test also
                // works after another test has loaded the drive.
                await provider.LoadAsync();
            }

            // A lookup on a drive that is not mounted waits 20 s for the mount.
            var resolve = Task.Run(() => App.Get<IPathResolver>().Resolve(file));
            // The 5 s cap is well under the 20 s mount wait. A resolve that fell back to waiting
            // for the mount loses the race and fails here instead of passing late.
            Assert.Same(resolve, await Task.WhenAny(resolve, Task.Delay(5000)));
            // The resolved path is the drive root joined with the file's name, for example
            // DriveRoot\loaded-<32 hex digits>.txt.
            Assert.Equal(Path.Combine(DriveRoot, file.FileName), (await resolve).Value);
        }

        [Fact]
        public void AnUploadIsListedAmongTheCompletedTransfersAndAFailedOneIsNot()
        {
            var aggregator = App.Get<ITransferMessageAggregator>();
            TransferViewModel row = null;
            // The factory lambda stores each TransferViewModel it wraps in row. Only one upload
            // completes, so row ends up as that upload's view model.
            var transfers = drive.Build<TransfersViewModel>(new Func<TransferViewModel, CompletedTransferViewModel>(t => drive.Build<CompletedTransferViewModel>(row = t)), 20, 20);
            transfers.Load();
            aggregator.Start();
            // The batch goes out from this thread, the UI thread (Mono's Dispatcher can't post to it from the timer's).
            ((System.Timers.Timer)aggregator.GetType().GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(aggregator)).Stop();
            try
            {
                var queue = App.Get<ITransferQueue>();
                // This upload goes to the root folder, which exists on the server, so it is
                // expected to succeed.
                var sent = queue.EnqueueExternalUpload(new MountPointPath(TempFile("budget.xlsx", "1,2,3")), App.Root.url);
                // The target is the URI of an id the server has no folder for, so this upload ends
                // with the Failed status checked below.
                var failed = queue.EnqueueExternalUpload(new MountPointPath(TempFile("lost.txt", "x")), App.Client.Items.GetEntityUriFromId("no-such-folder"));
                // This blocks until the good upload's task has finished; its status is not
                // checked, only that it completes.
                sent.GetAwaiter().GetResult();
                Assert.Equal(Cbfs.Transfer.TransferStatus.Failed, failed.GetAwaiter().GetResult());
                var sendAggregation = aggregator.GetType().GetMethod("SendAggregation", BindingFlags.Instance | BindingFlags.NonPublic);

                // The queue may report a transfer's end just after its task has completed: batches go out until none is pending.
                Assert.True(ItemCommandsDrive.WaitFor(() => sendAggregation.Invoke(aggregator, null) == null && !transfers.HasPendingTransfers));
                // Only the successful upload appears; the failed one never reaches the completed
                // list.
                Assert.Equal(new[] { "budget.xlsx" }, transfers.CompletedTransfers.Select(t => t.Item.Name.Value));
                // The uploaded content "1,2,3" is five characters, so the size shows as "5 bytes".
                Assert.Equal("5 bytes", row.ProgressForDisplay);
                Assert.Equal(1, row.PercentageComplete);
            }
            finally
            {
                // The aggregator is stopped and detached from the view model in finally, so later
                // tests do not receive its batches.
                aggregator.Stop();
                DriveHelper.Detach(aggregator, transfers);
            }
        }

        [Fact]
        public void PausingSyncShowsSyncPausedOnTheDashboardUntilResumed()
        {
            var sync = drive.Build<SyncStatusViewModel>();
            var recents = drive.Build<RecentFilesViewModel>();
            // The dashboard status is built over the same sync and recent-files view models that
            // it reads its state from.
            var status = drive.Build<DashboardStatusViewModel>(sync, recents);
            var queue = App.Get<ISyncTransferQueue>();
            // Both view models are loaded before pausing, so they are already listening when the
            // queue changes state.
            sync.Load();
            status.Load();
            try
            {
                // The dashboard's pause and resume commands call the sync queue.
                queue.Pause();
                Assert.True(sync.IsPaused);
                // Pausing the queue must reach the dashboard as SyncPaused, with its paused
                // message.
                Assert.Equal(DashboardState.SyncPaused, status.State);
                Assert.Equal(AppResources.Message_SyncPaused, status.StatusMessage);

                queue.Resume();
                // After resume, with nothing queued, the dashboard returns to UpToDate with the
                // sync-completed message.
                Assert.Equal(DashboardState.UpToDate, status.State);
                Assert.Equal(AppResources.Message_SyncCompleted, status.StatusMessage);
            }
            finally
            {
                // Reset in finally keeps the view models from reacting to queue changes made by
                // later tests.
                sync.Reset();
                status.Reset();
            }
        }

        /// <summary>The errors list over the drive's failed actions and conflicts.</summary>
        private ErrorsViewModel Errors(FailedActionService failed, ConflictDetectionService conflicts) => drive.Build<ErrorsViewModel>(drive.Build<ErrorViewModelFactory>(new DriveHelper.NoWindows()), failed, conflicts);

        [Fact]
        public void FailedAndConflictedDriveActionsAreListedAsErrorsUntilCleared()
        {
            var failed = new FailedActionService();
            var conflicts = new ConflictDetectionService();
            var errors = Errors(failed, conflicts);
            var counts = new System.Collections.Generic.List<int>();
            // Every count the list reports is recorded, so the value after clearing can be read as
            // the last entry.
            errors.ErrorCountChanged += (s, n) => counts.Add(n);
            var upload = new UploadFile(Path.Combine(DriveRoot, "clash.docx"));

            // A failed upload counts as unrecoverable, while the conflict added next counts as
            // recoverable; together they make a total of 2.
            failed.Add(new FailedAction(FailedActionType.Upload, ItemType.File, "broken.txt", "The upload failed"));
            conflicts.AddConflict(upload.Id, upload);
            Assert.Single(errors.UnrecoverableErrors);
            Assert.Single(errors.RecoverableErrors);
            Assert.Equal(2, errors.Count);

            // Clearing removes only the unrecoverable errors. The last reported count of 1 is the
            // conflict that remains.
            errors.ClearUnRecoverableErrorsCommand.Execute(null);
            Assert.Empty(errors.UnrecoverableErrors);
            Assert.Equal(1, counts.Last());
        }

        [Fact]
        public async Task OverwritingAConflictedUploadSendsTheLocalFileAndClearsTheConflict()
        {
            // The server gets a 3-byte plan.txt in the root first, so the local file below
            // conflicts with it.
            App.Client.Store.AddUploadedFile(new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest { Parent = App.Root.url, FileName = "plan.txt" }, new byte[] { 1, 2, 3 });
            // The local content "local edit" is 10 bytes. The server size of 10 asserted at the
            // end shows that the local copy replaced the server's 3 bytes.
            File.WriteAllText(Path.Combine(DriveRoot, "plan.txt"), "local edit");
            var conflicts = (ConflictDetectionService)App.Get<IConflictDetectionService>();
            var upload = new UploadFile(Path.Combine(DriveRoot, "plan.txt"));
            conflicts.AddConflict(upload.Id, upload);
            // For an UploadFile action, the factory is expected to return the upload-specific
            // resolution view model; the cast throws if it does not.
            var viewModel = (UploadConflictResolutionViewModel)App.Get<IConflictResolutionViewModelFactory>().GetViewModel(upload);
            bool resolved = false;
            viewModel.ConflictResolved += (s, e) => resolved = true;

            await viewModel.OverwriteCommand.ExecuteAsync();

            Assert.True(resolved);
            // After Overwrite, the conflict store no longer holds the action's id.
            Assert.False(conflicts.TryGetConflictedAction(upload.Id, out _));
            Assert.Equal(10, App.Root.Children.Single(c => c.FileName == "plan.txt").FileSizeBytes);
        }

        [Fact]
        public async Task RenamingAConflictedFolderMovesItToTheAnnouncedNameAndClearsTheConflict()
        {
            // A GUID in the folder name keeps it from clashing with folders left by earlier runs
            // on the drive.
            string name = "Team-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(DriveRoot, name));
            var conflicts = (ConflictDetectionService)App.Get<IConflictDetectionService>();
            var create = new CreateFolder(Path.Combine(DriveRoot, name));
            conflicts.AddConflict(create.Id, create);
            var viewModel = (FolderCreateConflictResolutionViewModel)App.Get<IConflictResolutionViewModelFactory>().GetViewModel(create);

            await viewModel.RenameCommand.ExecuteAsync();

            // The folder must now be under the name the view model announced, and no longer under
            // its old name.
            Assert.True(Directory.Exists(Path.Combine(DriveRoot, viewModel.NameAfterResolution.Value)));
            Assert.False(Directory.Exists(Path.Combine(DriveRoot, name)));
            Assert.False(conflicts.TryGetConflictedAction(create.Id, out _));
            // The renamed folder is removed so the drive does not gather test folders.
            Directory.Delete(Path.Combine(DriveRoot, viewModel.NameAfterResolution.Value));
        }

        [Fact]
        public async Task AConflictWhoseFolderIsNotOnTheServerStaysHeld()
        {
            // "Gone" exists only in the local drive folder and not on the server, which is the
            // case this test covers.
            Directory.CreateDirectory(Path.Combine(DriveRoot, "Gone"));
            File.WriteAllText(Path.Combine(DriveRoot, "Gone", "memo.txt"), "text");
            var conflicts = (ConflictDetectionService)App.Get<IConflictDetectionService>();
            var rename = new RenameItem(Path.Combine(DriveRoot, "Gone", "memo.txt"), "memo2.txt", ItemType.File);
            conflicts.AddConflict(rename.Id, rename);
            try
            {
                var viewModel = (RenameConflictResolutionViewModel)App.Get<IConflictResolutionViewModelFactory>().GetViewModel(rename);

                await viewModel.RenameCommand.ExecuteAsync();

                // Rename cannot complete without the parent on the server, so the conflict stays
                // held.
                Assert.True(conflicts.TryGetConflictedAction(rename.Id, out _));
            }
            finally
            {
                // The conflict is removed in finally so later tests start with no held conflict.
                conflicts.RemoveConflict(rename.Id);
            }
        }

        /// <summary>A sync root with one folder of a new name (a move can't replace a file that an earlier run left in the drive); returns that name.</summary>
        private static string NewSyncRoot()
        {
            // Each call makes a new root under the temp path, so files from earlier runs are never
            // under it.
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mrx-sync-" + Guid.NewGuid().ToString("N"))).FullName;
            var folder = "Projects-" + Guid.NewGuid().ToString("N");
            // The tree holds two files, brief.txt and Q3\numbers.csv. The analysis below counts
            // these as 2 items to migrate.
            Directory.CreateDirectory(Path.Combine(root, folder, "Q3"));
            File.WriteAllText(Path.Combine(root, folder, "brief.txt"), "brief");
            File.WriteAllText(Path.Combine(root, folder, "Q3", "numbers.csv"), "1,2");
            // The root's path is written as the SyncRoot value under the current user's Sync key.
            // This is where the analysis later in these tests finds the root. Each call overwrites
            // the value.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\MeldaRix\Sync"))
            {
                key.SetValue("SyncRoot", root);
            }

            return folder;
        }

        [Theory]
        [InlineData(MigrationMethod.Copy)]
        [InlineData(MigrationMethod.Move)]
        public async Task MigrationAnalysesTheSyncRootThenCopiesOrMovesItsFilesIntoTheDrive(MigrationMethod method)
        {
            var folder = NewSyncRoot();
            // A new UserDBGuid gives the migration its own user databases, apart from other
            // tests'.
            App.Get<IIdentityService>().LocalUser.UserDBGuid = Guid.NewGuid().ToString("N");
            // As the migration window does, the migrator is made before the analysis, which moves the sync root for a Move.
            var migrator = App.Ioc.GetInstanceWithoutCaching<ISyncItemsMigrator>();
            var info = await App.Get<IPreMigrationAnalyzer>().AnalyzeAsync(method, CancellationToken.None);

            // With the drive online and a valid method, the analysis reports no error.
            Assert.Equal(PreMigrationAnalysisResult.NoError, info.PreMigrationAnalysisResult);
            Assert.Equal(2, info.ItemsToMigrateCount);

            var done = new TaskCompletionSource<MigrationCompletedMessage>();
            // The handler is registered before Init starts the migration, so a completion message
            // sent right away is not missed.
            App.Get<IMessenger>().Register<MigrationCompletedMessage>(this, m => done.TrySetResult(m));
            var progress = new MigrationProgressViewModel(info, App.Get<IAppService>(), App.Get<IMessenger>(), drive.Screens.Ui, App.Get<IIdentityService>(),
                migrator, App.Get<ISyncUninstaller>(), App.Get<ILogger>());
            progress.Init(CancellationToken.None);
            // The migration gets up to 30 s to finish; if it takes longer, the assertion fails
            // instead of the test hanging.
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(30000)));
            var result = done.Task.Result;
            // The handler is removed so completion messages from later tests do not reach this
            // test instance.
            App.Get<IMessenger>().Unregister(this);

            // The items are in the drive; removing the old tool fails here, as no service answers.
            Assert.Equal(MigrationResult.SyncUninstallError, result.MigrationResult);
            // The moved or copied file keeps its path relative to the migrated folder and keeps
            // its content.
            Assert.Equal("1,2", File.ReadAllText(Path.Combine(DriveRoot, folder, "Q3", "numbers.csv")));
        }

        [Fact]
        public async Task MigrationAnalysisStopsWhenOfflineOrGivenNoMethod()
        {
            NewSyncRoot();
            // With the connection reported as down, the analysis stops with NoInternet before it
            // looks at the items.
            drive.Online(false);
            var analyzer = App.Get<IPreMigrationAnalyzer>();
            try
            {
                Assert.Equal(PreMigrationAnalysisResult.NoInternet, (await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None)).PreMigrationAnalysisResult);
            }
            finally
            {
                // Connectivity is restored in finally, so the method check below and later tests
                // run online.
                drive.Online(true);
            }

            // The value 99 is not a MigrationMethod member, so the analysis rejects it with
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => analyzer.AnalyzeAsync((MigrationMethod)99, CancellationToken.None));
        }

        [Fact]
        public void DismissingTheMigrationPromptWithAThirtyDayPromptFrequencyPromptsAgainInThirtyDays()
        {
            // The settings read their prompt frequency from the 30-day config defined below rather
            // than from the app config.
            var settings = new SyncMigrationSettings(App.Get<ISettingsProvider>(), new PromptFrequencyConfig(), App.Get<ILogger>());

            // As the dashboard's dismiss button does.
            drive.Build<SyncMigrationService>(settings).DismissMigrationPrompt();

            // The next prompt must be more than 29 days away. The one-day margin covers time that
            // passes between the dismiss and this check.
            Assert.True(settings.GetNextPromptTimeUtc() > DateTime.UtcNow.AddDays(29));
        }

        /// <summary>The app config with a prompt frequency of 30 days.</summary>
        private sealed class PromptFrequencyConfig : Settings.AppConfigSettingsProvider
        {
            /// <summary>
            /// The override replaces every config value with one entry, a prompt frequency of "30"
            /// days.
            /// </summary>
            protected override System.Collections.Generic.Dictionary<string, string> GetValuesFromConfig() =>
                new System.Collections.Generic.Dictionary<string, string> { ["SyncMigrationPromptFrequencyDays"] = "30" };
        }

        [Fact]
        public async Task NotesEditedInTheDetailsAreTrimmedAndStoredOnTheServerItem()
        {
            var folder = App.Add<FileSystemFolder>("Contracts");
            var item = App.Get<ISfWindowsItemViewModelFactory>().GetInstance(folder);
            // The note has spaces on both sides; the saved server value must have none.
            item.Description = "  Ask legal first ";

            await item.EditDescriptionCommand.ExecuteAsync();

            // The stored description is read straight from the server store, not from the view
            // model.
            Assert.Equal("Ask legal first", App.Client.Store.FindItem(folder.url).Description);
        }

        [Fact]
        public void NotesCannotBeEditedWithoutEditRights()
        {
            var folder = App.Add<FileSystemFolder>("Read only");
            // With CanEdit cleared on the folder's info, the notes command must report that it
            // cannot run.
            folder.Info.CanEdit = false;
            var item = App.Get<ISfWindowsItemViewModelFactory>().GetInstance(folder);

            Assert.False(item.EditDescriptionCommand.CanExecute(null));
        }

        [Fact]
        public void OnboardingIsShownUntilSeenAndItsCalloutPointsToTheTray()
        {
            var settings = App.Get<ISettingsProvider>();
            // The seen flag is removed, so onboarding starts as not yet seen even if another test
            // set it.
            settings.Remove("SFWIN_OnboardingSeen");
            var onboarding = drive.Build<OnboardingViewModel>();
            ShowSystemTrayMessage callout = null;
            // The handler keeps the last tray message, which is the callout sent by the command
            // below.
            App.Get<IMessenger>().Register<ShowSystemTrayMessage>(this, m => callout = m);

            // With the flag gone, onboarding must be shown.
            Assert.True(OnboardingViewModel.ShouldShowOnboarding(settings));
            onboarding.ShowDashboardCalloutMessageCommand.Execute(null);
            // Marking onboarding as seen writes the flag, so the second check returns false.
            onboarding.SetOnboardingSeen();
            App.Get<IMessenger>().Unregister(this);

            Assert.False(OnboardingViewModel.ShouldShowOnboarding(settings));
            // The callout's text must contain the app title.
            Assert.Contains(Globals.AppTitle, callout.Message);
        }

        [Fact]
        public void TrayMenuOffersSignInUntilASessionIsMadeAndExitClosesTheApp()
        {
            var login = App.Get<Cbfs.Auth.ObrotroFilesAuth.ILoginService>();
            // No tray icon or toast manager: these steps never reach them.
            var tray = new NotifyIconViewModel(App.Get<IAppService>(), App.Get<IMessenger>(), drive.CurrentApp, drive.Screens.Ui, null, login,
                App.Get<IConflictDetectionService>(), App.Get<IFailedActionService>(), App.Get<IIdentityService>(), App.Get<Cbfs.Permissions.IFeaturePermissionService>(),
                App.Get<Cbfs.Services.IConnectionChangeHandler>(), null, App.Get<Cbfs.Services.IEndOfLifeClientService>(), App.Get<SettingsViewModel>() as SfWindowsSettingsViewModel);
            // Before any session exists, the menu offers exactly sign in, help and exit, in that
            // order.
            Assert.Equal(new[] { AppResources.Title_Login, AppResources.Title_Help, AppResources.NotifyIcon_Exit }, tray.Actions.Select(a => a.Label));

            tray.Actions.First().Command.Execute(null);
            // The first item is sign in; running it counts one login on the test's current-app
            // object.
            Assert.Equal(1, drive.CurrentApp.Logins);

            // The login service's private OnCreateSessionFinished is invoked with true and false,
            // to report a session as made without signing in.
            login.GetType().GetMethod("OnCreateSessionFinished", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(login, new object[] { true, false });
            // Once a session exists, the menu gains settings and loses sign in.
            Assert.Contains(AppResources.NotifyIcon_Settings, tray.Actions.Select(a => a.Label));
            Assert.DoesNotContain(AppResources.Title_Login, tray.Actions.Select(a => a.Label));

            tray.Actions.Single(a => a.Label == AppResources.NotifyIcon_Exit).Command.Execute(null);
            // Exit counts one exit on the test's current-app object.
            Assert.Equal(1, drive.CurrentApp.Exits);
            // Each service handed to the tray is detached from it, and its messenger registrations
            // are dropped, so later tests do not update this tray.
            foreach (var part in new object[] { login, App.Get<IConflictDetectionService>(), App.Get<IFailedActionService>(), App.Get<Cbfs.Services.IConnectionChangeHandler>(), App.Get<Cbfs.Services.IEndOfLifeClientService>() })
            {
                DriveHelper.Detach(part, tray);
            }

            App.Get<IMessenger>().Unregister(tray);
        }

        /// <summary>
        /// This file picker returns a fixed list of paths instead of showing a dialog. Asked counts
        /// the multi-file requests.
        /// </summary>
        internal sealed class Picker : IFilesSelectHelper
        {
            private readonly string[] files;

            public Picker(params string[] files) => this.files = files;

            public int Asked;

            public bool TryGetFilesSelection(string filter, out System.Collections.Generic.IEnumerable<string> selection)
            {
                Asked++;
                selection = files;
                // An empty list reports no selection, as a cancelled dialog would.
                return files.Length > 0;
            }

            /// <summary>
            /// For a single-file request, the first path is given, or null and false when the list
            /// is empty.
            /// </summary>
            public bool TryGetFileSelection(string filter, out string selection) => (selection = files.FirstOrDefault()) != null;
        }

        [Fact]
        public void UploadFromTheContextMenuSendsThePickedFilesToTheFolder()
        {
            var folder = App.Add<FileSystemFolder>("Inbox");
            var picker = new Picker(TempFile("scan.pdf", "pdf"));
            // The upload action is built over the test's picker, so Execute gets scan.pdf without
            // a dialog.
            var upload = drive.Build<TransferActionFactory>(picker).GetUpload(folder);

            // The upload command is run on the UI thread, as it would be from the context menu.
            DriveAndServiceHelper.OnUiThread(upload.Execute);

            // The upload runs in the background. The check polls for up to 10 s, and treats
            // Children being null as not there yet.
            Assert.True(SpinWait.SpinUntil(() => folder.Children?.Any(c => c.FileName == "scan.pdf") == true, 10000));
        }

        [Fact]
        public async Task AFileUploadedFromTheContextMenuShowsTheSignedInUserAsItsCreatorInTheDetails()
        {
            var folder = App.Add<FileSystemFolder>("Outbox");
            DriveAndServiceHelper.OnUiThread(drive.Build<TransferActionFactory>(new Picker(TempFile("memo.txt", "memo"))).GetUpload(folder).Execute);
            Assert.True(SpinWait.SpinUntil(() => folder.Children?.Any(c => c.FileName == "memo.txt") == true, 10000));

            // The details view model is built over the item as read back by its internal path,
            // Outbox\memo.txt.
            var details = App.Get<ISfWindowsItemViewModelFactory>().GetInstance(await App.Get<Cbfs.Services.IItemService>().GetAsync(new InternalPath("Outbox\\memo.txt")));
            await details.LoadAsync(CancellationToken.None);

            var me = App.Client.Store.CurrentUser;
            // The creator shown is the signed-in user's first and last name joined by one space.
            Assert.Equal(me.FirstName + " " + me.LastName, details.CreatorName);
        }

        [Fact]
        public async Task UploadToAFolderWithoutUploadRightsAsksForNoFiles()
        {
            var folder = App.Add<FileSystemFolder>("Archive");
            // The folder refuses uploads, so the action must stop before opening the picker.
            folder.Info.CanUpload = false;
            var picker = new Picker(TempFile("late.txt", "x"));

            await drive.Build<TransferActionFactory>(picker).GetUpload(folder).Execute();

            // Asked still at 0 shows the picker was never called.
            Assert.Equal(0, picker.Asked);
        }
    }
}
