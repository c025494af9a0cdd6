/*
 * Runs the client's settings features through the real services the container helper resolves.
 * Results are checked where the next start would read them: the settings file, the user's Run key,
 * the stored beta flags and messages sent on the messenger. Tests that change the session, stored
 * settings, quota flags, static proxy credentials or messenger registrations put them back in
 * finally blocks, so the next test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// Settings, beta features, reset, proxy sign-in and the hard quota, through the services the
    /// client's container builds.
    /// </summary>
    [Collection("Container")]
    public class SettingsTests
    {
        private readonly SharingHelper app = new SharingHelper();

        private MeldaRixStore Store => app.Client.Store;

        /// <summary>The session the login service reports decides whether the user is connected, as at sign-in.</summary>
        private void SetSignedIn(bool signedIn)
        {
            // The connection state can lag behind the sign-in call. The loop polls up to 100 times
            // at 50 ms, about five seconds, before the assert fails the test.
            app.SignIn(signedIn);
            for (var i = 0; i < 100 && app.Get<IUserConnectionService>().IsUserConnected != signedIn; i++)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(signedIn, app.Get<IUserConnectionService>().IsUserConnected);
        }

        /// <summary>
        /// Built fresh on each call instead of taken from the container, so assertions see the
        /// values as the settings file holds them.
        /// </summary>
        private SettingsProvider ReadSettingsFile() =>
            new SettingsProvider(app.Get<IDmSettingsMigrator>(), app.Get<IFileSystem>(), new Lazy<ILogger>(() => app.Get<ILogger>()));

        private List<T> Collect<T>(object owner)
            where T : class
        {
            var sent = new List<T>();
            // keepTargetAlive holds the lambda strongly, so the list keeps filling while the test
            // runs. Callers must unregister the owner afterwards, or the registration outlives the
            // test.
            app.Get<IMessenger>().Register<T>(owner, m => sent.Add(m), keepTargetAlive: true);
            return sent;
        }

        [Fact]
        public void ASettingIsSavedToTheSettingsFileAndReadAgainAtTheNextStart()
        {
            var settings = (SfWindowsSettingsViewModel)app.Get<SettingsViewModel>();
            // Setting false first makes the true assignment a change, whatever value the setting
            // had before.
            settings.IsWopiCoEditingEnabled = false;
            settings.IsWopiCoEditingEnabled = true;
            try
            {
                Assert.True(Globals.IsWopiCoEditingEnabled);
                Assert.True(ReadSettingsFile().TryGetValue("IsWopiCoEditingEnabled", out bool stored) && stored);
            }
            finally
            {
                // Restored in finally so a failed assert does not leave the feature on. The check
                // after it proves that false is written back to the file too.
                settings.IsWopiCoEditingEnabled = false;
            }

            Assert.False(ReadSettingsFile().TryGetValue("IsWopiCoEditingEnabled", out bool cleared) && cleared);
        }

        [Fact]
        public async Task StartWithWindowsIsKeptInTheUsersRunKeyForTheNextStart()
        {
            var settings = (SfWindowsSettingsViewModel)app.Get<SettingsViewModel>();
            settings.LaunchOnStartup = true;
            settings.UpdateLocalUserProperties();
            try
            {
                // What the next start reads: App's --autostart check, then the settings screen.
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The Run value under the application name must end with the autostart
                    // argument.
                    Assert.EndsWith(Globals.LaunchOnStartupCommandLineArg, run?.GetValue(MeldaRix.Client.Windows.Cbfs.Globals.AppName) as string);
                }

                // The property is cleared without touching analytics. Then LoadAsync brings back
                // true, so the loaded value comes from what was stored, not from the property.
                settings.SetLaunchOnStartupWithoutAnalytics(false);
                await settings.LoadAsync();
                Assert.True(settings.LaunchOnStartup);
            }
            finally
            {
                settings.LaunchOnStartup = false;
                settings.UpdateLocalUserProperties();
            }

            // After cleanup the registry helper must report no autostart, showing the Run entry
            // was removed.
            Assert.False(MeldaRix.Client.Windows.Cbfs.Helpers.MeldaRixRegistryWrapper.ShouldLaunchOnStartup());
        }

        [Fact]
        public void AnUnreadableSettingsFileIsReadAsNoSettings()
        {
            // A unique name keeps this file apart from real settings files and from earlier runs.
            var file = "t9-settings-" + Guid.NewGuid().ToString("N") + ".cfg";
            var path = Path.Combine(app.Get<ISettingsProvider>().RoamingStorageRootDirectoryPath, file);
            System.IO.File.WriteAllBytes(path, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            try
            {
                // This constructor takes only a file name, which it finds in the roaming root the
                // path above was built from. It must give no keys and must not throw.
                Assert.Empty(new SettingsProvider(file, app.Get<IFileSystem>(), new Lazy<ILogger>(() => app.Get<ILogger>())).Keys);
            }
            finally
            {
                // Removed in finally so the unreadable file does not stay in the roaming folder.
                System.IO.File.Delete(path);
            }
        }

        /// <summary>
        /// Replaces the app config source with a dictionary holding only the log level key, matched
        /// case-insensitively, so LogSettingsProvider reads exactly the value under test.
        /// </summary>
        private sealed class AppConfig : AppConfigSettingsProvider
        {
            private readonly string logLevel;

            public AppConfig(string logLevel) => this.logLevel = logLevel;

            protected override Dictionary<string, string> GetValuesFromConfig() =>
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [LogSettingsProvider.LogLevelKey] = logLevel };
        }

        [Fact]
        public void TheLoggingLevelIsReadFromTheAppConfigAndAnUnreadableLevelGivesInfo()
        {
            LogLevel Level(string value) => new LogSettingsProvider(new AppConfig(value), app.Get<ISettingsProvider>(), app.Get<IFileSystem>()).LogLevel;

            // Numeric values map to flag sets: 2 gives Fatal and Error, 6 the trace level, and 0
            // None. Text that is not a recognised value falls back to the info level.
            Assert.Equal(LogLevel.Fatal | LogLevel.Error, Level("2"));
            Assert.Equal(Globals.TraceLevel, Level("6"));
            Assert.Equal(LogLevel.None, Level("0"));
            Assert.Equal(Globals.InfoLevel, Level("verbose"));
        }

        [Fact]
        public async Task TheAdminsBetaSettingIsAppliedAndWithdrawingItTurnsTheUsersChoiceOff()
        {
            SetSignedIn(true);
            var beta = app.Get<IBetaFeaturesService>();
            var settingsFile = app.Get<ISettingsProvider>();
            // Starting state: admin and user are both off in the settings file, while the account
            // preferences allow beta features.
            settingsFile.BetaFeaturesEnabledByAdmin = false;
            beta.SaveUserSetting(false);
            Store.Account.Preferences.EnableObrotroFilesBetaFeatures = true;

            // Applying copies the account's admin choice into the settings file, after which the
            // settings screen offers the user toggle.
            await beta.ApplyUpdatedAdminSettingIfNeeded();
            var settings = (SfWindowsSettingsViewModel)app.Get<SettingsViewModel>();
            await settings.LoadAsync();
            Assert.True(settings.CanUserToggleBetaFeatures);
            Assert.True(ReadSettingsFile().BetaFeaturesEnabledByAdmin);

            // The user turns beta features on, then cancels the restart: the choice goes back.
            settings.BetaFeaturesEnabledByUser = true;
            // Cancelling the restart reverts both the view model property and the value the
            // service reports.
            settings.CancelBetaFeaturesToggleCommand.Execute(null);
            Assert.False(settings.BetaFeaturesEnabledByUser);
            Assert.False(beta.IsBetaFeaturesEnabledByUser());

            beta.SaveUserSetting(true);
            var disabled = 0;
            EventHandler onDisabled = (s, e) => disabled++;
            // The handler only counts raises; it is removed in finally so later applies do not
            // reach this counter.
            beta.BetaFeaturesAdminSettingDisabled += onDisabled;
            try
            {
                Store.Account.Preferences.EnableObrotroFilesBetaFeatures = false;
                await beta.ApplyUpdatedAdminSettingIfNeeded();
            }
            finally
            {
                beta.BetaFeaturesAdminSettingDisabled -= onDisabled;
            }

            // Withdrawing the admin choice raises the event exactly once, clears the admin flag
            // and also turns the stored user choice off.
            Assert.Equal(1, disabled);
            Assert.False(beta.IsBetaFeaturesEnabledByAdmin());
            Assert.False(ReadSettingsFile().BetaFeaturesEnabledByUser);
        }

        [Fact]
        public async Task TheStoredBetaSettingIsKeptWhenSignedOutOrWhenTheAccountCannotBeRead()
        {
            var beta = app.Get<IBetaFeaturesService>();
            // Admin is on in the settings file but off in the account, so any update that did
            // apply would turn it off.
            app.Get<ISettingsProvider>().BetaFeaturesEnabledByAdmin = true;
            Store.Account.Preferences.EnableObrotroFilesBetaFeatures = false;

            SetSignedIn(false);
            // Signed out, the stored true is kept even though the account disagrees.
            await beta.ApplyUpdatedAdminSettingIfNeeded();
            Assert.True(beta.IsBetaFeaturesEnabledByAdmin());

            SetSignedIn(true);
            var preferences = Store.Account.Preferences;
            // With Preferences null the account's choice cannot be read. The original object is
            // put back in finally for the tests that follow.
            Store.Account.Preferences = null;
            try
            {
                await beta.ApplyUpdatedAdminSettingIfNeeded();
            }
            finally
            {
                Store.Account.Preferences = preferences;
            }

            Assert.True(beta.IsBetaFeaturesEnabledByAdmin());
            app.Get<ISettingsProvider>().BetaFeaturesEnabledByAdmin = false;
        }

        [Fact]
        public void TheResetDialogFollowsOpenFilesAndResetClearsTheUiSettings()
        {
            // The folder sits under the first mount point's local directory, where the reset
            // dialog looks for open files.
            var folder = Path.Combine(app.Get<IMountPointService>().GetMountPoints().First().LocalDirectory, "t9-reset-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var dialog = app.Ioc.GetInstanceWithoutCaching<ResetAppConfirmationViewModel>();
            try
            {
                var file = Path.Combine(folder, "Plan.docx");
                // FileShare.None holds the file exclusively. Load runs while the stream is still
                // open, so the dialog counts it as open.
                using (new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    dialog.Load();
                    Assert.True(dialog.FilesOpen);
                }

                // The next poll of the open files reports the file closed.
                app.Get<IRunningFiles>().GetCurrentOpenFiles();
                // The dialog stays loaded between the two checks, so its FilesOpen follows the
                // result of the latest poll.
                Assert.False(dialog.FilesOpen);
            }
            finally
            {
                // Unloaded before the recursive delete, which also removes the test document.
                dialog.Unload();
                Directory.Delete(folder, true);
            }

            // The reset's first step: the window settings file is emptied.
            SettingsProvider.UISettings.Add("SettingsWindowTop", 120.0);
            // Saved before the reset, so the file on disk holds a key the reset has to remove.
            SettingsProvider.UISettings.Save();
            SettingsProvider.UISettings.ResetSettings();
            // A separate provider on the same file name confirms that the file itself, not just
            // the in-memory UISettings, was emptied.
            var reread = new SettingsProvider("ui_settings.cfg", app.Get<IFileSystem>(), new Lazy<ILogger>(() => app.Get<ILogger>()));
            Assert.Empty(reread.Keys);
        }

        [Fact]
        public void ProxyCredentialsAreStoredEncryptedAndGiveTheClientTheProxy()
        {
            SetSignedIn(true);
            var encryption = app.Get<MeldaRix.Client.Identity.IEncryptionProvider>();
            encryption.ProtectSettings("Proxy-UserName", "proxy-user");
            encryption.ProtectSettings("Proxy-Password", "s3cret!");
            Assert.True(ReadSettingsFile().TryGetValue("Proxy-Password", out string stored));
            // The raw stored value must not contain the plain password, while UnprotectSettings
            // below recovers it.
            Assert.DoesNotContain("s3cret!", stored);
            var credential = new NetworkCredential(encryption.UnprotectSettings<string>("Proxy-UserName"), encryption.UnprotectSettings<string>("Proxy-Password"));

            var owner = new object();
            var changed = Collect<MeldaRixClientChangedMessage>(owner);
            var proxy = new WebProxy("http://127.0.0.1:3128");
            var handler = app.Get<IProxyAuthHandler>();
            try
            {
                // Finishing proxy sign-in stores the credential in ConnectionService and makes
                // this proxy the client's configuration. It sends exactly one client-changed
                // message.
                handler.FinishProxyAuth(proxy, credential);

                Assert.Equal("s3cret!", ConnectionService.ProxyCredentials.Password);
                Assert.Same(proxy, app.Get<IMeldaRixClient>().Configuration.ProxyConfiguration);
                Assert.Single(changed);

                // A proxy check with the same proxy changes nothing; a bypassed host goes back to no proxy.
                var host = new Uri("https://acme.sf-api.example/");
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                // Across both checks with the unchanged proxy, exactly one more message has been
                // sent, for two in all.
                Assert.Equal(2, changed.Count);
                // The bypass entry is a regular expression matching the host, so the check sends
                // one more message, three in all.
                var direct = new WebProxy("http://127.0.0.1:3128", true, new[] { "acme\\.sf-api\\.example" });
                handler.CheckAndUpdateCurrentProxy(direct, host);
                Assert.Equal(3, changed.Count);
            }
            finally
            {
                app.Get<IMessenger>().Unregister(owner);
                // ProxyCredentials is static and the password is cleared in the settings file, so
                // later tests start without a proxy login.
                ConnectionService.ProxyCredentials = null;
                encryption.ProtectSettings<string>("Proxy-Password", null);
            }
        }

        [Fact]
        public void NoProxyChangeIsAppliedWhileNoUserIsSignedIn()
        {
            var identity = app.Get<IIdentityService>();
            var (user, local) = (identity.AppUser, identity.LocalUser);
            // Clearing both users leaves no one signed in. The old values are kept to restore in
            // finally.
            identity.LocalUser = null;
            identity.AppUser = null;
            var owner = new object();
            var changed = Collect<MeldaRixClientChangedMessage>(owner);
            try
            {
                app.Ioc.GetInstanceWithoutCaching<IProxyAuthHandler>().CheckAndUpdateCurrentProxy(new WebProxy("http://127.0.0.1:3129"), new Uri("https://acme.sf-api.example/"));
                // With no user the proxy check must not send any client-changed message.
                Assert.Empty(changed);
            }
            finally
            {
                identity.LocalUser = local;
                identity.AppUser = user;
                app.Get<IMessenger>().Unregister(owner);
            }
        }

        [Fact]
        public async Task AFolderUploadedWithItsFilesCanBePickedToSyncAndAddsTheTotalOfItsFiles()
        {
            // A new temp folder named Plans gets a.txt of 5 bytes and, in its subfolder old, b.txt
            // of 3 bytes.
            var local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Plans")).FullName;
            System.IO.File.WriteAllText(Path.Combine(local, "a.txt"), "12345");
            System.IO.File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(local, "old")).FullName, "b.txt"), "123");
            // The upload to the root must finish as Complete before the tree is read, so that
            // Plans is there to pick.
            Assert.Equal(Cbfs.Transfer.TransferStatus.Complete, await app.Get<Cbfs.Transfer.Services.ITransferQueue>().EnqueueExternalUpload(new MountPointPath(local), app.Root.url));

            // The Manage sync window's tree, from the settings' root folder.
            var selection = app.Get<SyncSelectionViewModel>();
            await selection.LoadTempStateAsync();
            var tree = app.Get<IFolderTreeViewModelFactory>().GetViewModel(new FileSystemFolder { LocalId = new LocalId(0u), ParentPath = InternalPath.Root }, false);
            await tree.LoadAsync();
            var plans = tree.Children.Single(c => c.Name == "Plans");

            Assert.True(plans.CanSelect);
            plans.IsSelected = true;
            // Waits up to ten seconds for 5 + 3 = 8 bytes, which shows the file in the nested
            // folder is counted too.
            SpinWait.SpinUntil(() => selection.TempSyncSelectionSize == 8, 10000);
            Assert.Equal(8, selection.TempSyncSelectionSize);
        }

        [Fact]
        public async Task DiskUsageCountsTheCachedContentAndExitClearsItKeepingTheLogsAndDatabases()
        {
            var user = app.Get<IIdentityService>().LocalUser;
            // A new database id gives this test databases of its own, which DeleteDatabases
            // removes at the end.
            user.UserDBGuid = Guid.NewGuid().ToString("N");
            await app.Get<SQLite.Services.IDatabaseManager>().InitializeUserDatabases(user);
            var databases = app.Get<Cbfs.Database.ISFWindowsDatabaseManager>();
            string cached = Path.Combine(app.Get<Cbfs.Configuration.Cache.IContentCachePathProvider>().CachePath, Guid.NewGuid().ToString("N"));
            string logs = Directory.CreateDirectory(Path.Combine(app.Get<ISettingsProvider>().LocalStorageRootDirectoryPath, "Logs")).FullName;
            var usage = app.Get<DiskUsageViewModel>();
            usage.Load();
            // Measured before writing, so the assert depends only on the added file and not on
            // what the cache already held.
            long before = usage.SpaceUsedByObrotroFiles;
            System.IO.File.WriteAllText(cached, "1234567");
            usage.Load();
            // Seven ASCII characters written as UTF-8 take 7 bytes, so used space grows by exactly
            // 7.
            Assert.Equal(before + 7, usage.SpaceUsedByObrotroFiles);

            // As AppStateService.StopServices clears the disposable cache on exit.
            app.Get<Cbfs.ViewModels.IFuseSettingsViewModel>().DeleteCacheOnExit();
            Assert.False(System.IO.File.Exists(cached));
            Assert.True(Directory.Exists(logs));
            // The Logs folder under the local storage root and the user's database files must
            // survive the cache clearing.
            Assert.NotEmpty(Directory.EnumerateFiles(databases.GetCurrentUserDatabasePath()));
            await databases.DeleteDatabases();
        }

        /// <summary>
        /// Gets the context menu actions allowed on the folder sub inside each of two top-level
        /// folders, the personal one first.
        /// </summary>
        private async Task<(ContextMenuAction Personal, ContextMenuAction Other)> ActionsOnFoldersAsync(string mine, string team)
        {
            var permissions = app.Get<IContextMenuPermissionService>();
            var items = app.Get<ILocalItemService>();
            IFileSystemItemBase In(string top) => items.Get(new InternalPath().GetChildPath(new FileName(top)).GetChildPath(new FileName("sub")));
            return (await permissions.GetAllowedActions(In(mine)), await permissions.GetAllowedActions(In(team)));
        }

        [Fact]
        public async Task AnAccountOverItsHardQuotaCannotUploadOrRequestInItsOwnFolder()
        {
            SetSignedIn(true);
            // Resolved only so the container creates the listener before the refused call.
            app.Get<GlobalMessageListener>();
            // The user's personal folders, looked up as the dashboard's "Personal folders" button does.
            var (found, folders) = await app.Get<IItemSearcher>().TryGetItemStartingWithId("foh");
            Assert.True(found);
            // The search result's id is looked up in the store to get the folder. A sub folder is
            // added under it and under a uniquely named team folder, giving both sides of the
            // comparison.
            var mine = (Folder)Store.FindItem(((Item)folders).Id);
            app.Add<Folder>("sub", mine);
            var team = app.Add<Folder>("Team " + Guid.NewGuid().ToString("N"));
            app.Add<Folder>("sub", team);

            var quota = app.Get<IHardQuotaService>();
            var storage = app.Get<IAccountStorageEnforcementService>();
            var owner = new object();
            var tray = Collect<ShowSystemTrayMessage>(owner);
            var client = app.Get<IMeldaRixClient>();
            try
            {
                // The server refuses a call because the account's storage is full.
                var refused = new MeldaRix.Api.Client.Requests.Query<Item>(client, q => throw new MeldaRix.Api.Client.Exceptions.ODataException((HttpStatusCode)507, ExceptionReason.BadRequest, "Insufficient storage"));
                // The call still throws, and the refusal must also mark the user over quota, turn
                // storage enforcement on and send the over-quota tray message.
                await Assert.ThrowsAsync<MeldaRix.Api.Client.Exceptions.ODataException>(() => client.ExecuteAsync(refused));
                Assert.True(quota.UserIsOverQuota);
                Assert.True(storage.IsAccountStorageEnforcement);
                Assert.Contains(tray, m => m.Message == Resources.AppResources.Message_UserOverQuota);

                var (personal, other) = await ActionsOnFoldersAsync(mine.FileName, team.FileName);
                // In the personal folder the mask leaves neither Upload nor Request, while the
                // team folder still offers Upload.
                Assert.Equal(ContextMenuAction.Unspecified, personal & (ContextMenuAction.Upload | ContextMenuAction.Request));
                Assert.Equal(ContextMenuAction.Upload, other & ContextMenuAction.Upload);

                // Back under the quota, the own folder takes uploads again.
                quota.UserIsOverQuota = false;
                // Clearing the quota flag alone is enough for the personal folder to offer Upload
                // again.
                Assert.Equal(ContextMenuAction.Upload, (await ActionsOnFoldersAsync(mine.FileName, team.FileName)).Personal & ContextMenuAction.Upload);
            }
            finally
            {
                app.Get<IMessenger>().Unregister(owner);
                // Both quota flags are reset in finally so later tests run with normal
                // permissions.
                quota.UserIsOverQuota = false;
                storage.UpdateAccountStorageEnforcementStatus(false);
            }
        }
    }
}
