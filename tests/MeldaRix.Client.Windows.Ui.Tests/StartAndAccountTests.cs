/*
 * Integration tests that build the app's service container the way startup does and then drive the
 * real services through it: code-based and OIDC sign-in, token refresh, sign-out, group policy
 * values read from the registry, feature flags, storage quota and enforcement, the device id and
 * the cache migration. Each test calls Start to run DriveAndServiceHelper.Setup and then resolves
 * what it needs from the returned locator. Sign-in is answered either by
 * SharingHelper.AnswerSignIn or by SignInWithOidc, which listens for the web-pop start message and
 * replies with a finish message carrying a code. Tests that change shared state (policy registry
 * values, messenger registrations, store users, disk-space limits, the device id) undo it in
 * finally blocks. The Container collection keeps these tests from running in parallel with each
 * other.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The start (the container the App builds), sign-in and sign-out, settings, feature flags and
    /// the storage, end-of-life and quota checks, through the services the container builds.
    /// </summary>
    [Collection("Container")]
    public class StartAndAccountTests
    {
        /// <summary>
        /// Lifecycle notifier handed to the container setup; nothing in this class raises its
        /// events, so app activation, closing and session-end events stay silent during the tests.
        /// </summary>
        private class Notifier : IAppEventNotifier
        {
            public event EventHandler ApplicationActivated;
            public event EventHandler ApplicationClosing;
            public event EventHandler ApplicationDeactivated;
            public event EventHandler ApplicationLaunching;
            public event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;
            public event EventHandler<SessionCancelEventArgs> SessionIsEnding;
        }

        /// <summary>Builds the container as App.InitApp does.</summary>
        private static SimpleIoc Start()
        {
            // Setup fills the shared container, and Start returns whatever Ioc.ServiceLocator
            // holds once it has run.
            DriveAndServiceHelper.Setup(new Notifier());
            return Ioc.ServiceLocator;
        }

        /// <summary>
        /// Signs in as the OIDC view does once the window opens: the code that the step gives goes
        /// to the window, which hands it on. When the sign-in page is asked again, the window is
        /// closed instead; whether it was asked again comes back with the sign-in's result.
        /// </summary>
        private static async Task<(bool Created, bool Oidc, bool AskedAgain)> SignInWithOidc(SimpleIoc ioc, Func<Task<string>> step)
        {
            // The login service whose CreateSession is awaited below; its CreateSessionFinished
            // event reports whether the sign-in page was asked for again.
            var login = ioc.GetInstance<ILoginService>();
            var askedAgain = false;
            // The flag is OR-ed in, so one retry request anywhere in the run leaves AskedAgain
            // true. On a retry, a finish message with no parameters is sent, as a closed window
            // would send, so the sign-in ends instead of waiting for a new code.
            EventHandler<CreateSessionFinishedEventArgs> finished = (_, e) =>
            {
                askedAgain |= e.ShouldRetry;
                if (e.ShouldRetry)
                {
                    Ioc.Messenger.Send(new FinishWebPopAuthMessage(null, null));
                }
            };
            // A fresh object used only as the registration token, so that exactly this
            // registration is removed in the finally block.
            var owner = new object();
            // keepTargetAlive makes the messenger hold the lambda strongly instead of weakly, so
            // the handler is not collected mid-test. Task.Run moves the step off the thread that
            // sent the start message.
            Ioc.Messenger.Register<StartWebPopAuthMessage>(owner, _ => Task.Run(async () =>
            {
                string code = null;
                try
                {
                    // The step may throw, as an assertion inside it would; the finally below still
                    // answers the window.
                    code = await step();
                }
                finally
                {
                    // A null code gives null parameters, the same answer a closed window gives, so
                    // CreateSession always gets a finish message and cannot hang.
                    Ioc.Messenger.Send(new FinishWebPopAuthMessage(null, code == null ? null : new OIDCAuthCodeParameters(code)));
                }
            }), keepTargetAlive: true);
            // Subscribed before CreateSession starts, so no finish event is missed.
            login.CreateSessionFinished += finished;
            try
            {
                // Within fails the test when the sign-in takes longer than 20 seconds.
                var (created, oidc) = await Within(login.CreateSession(false));
                return (created, oidc, askedAgain);
            }
            finally
            {
                // Both the event handler and the messenger registration are removed, so a later
                // sign-in in the same container is not answered by this one.
                login.CreateSessionFinished -= finished;
                Ioc.Messenger.Unregister(owner);
            }
        }

        /// <summary>
        /// The OIDC view's steps up to the code: its sign-in parameters, the authorize URI sent
        /// through the factory's client as the browser sends it, the code and state read from the redirect.
        /// </summary>
        private static async Task<string> OidcCode(SimpleIoc ioc)
        {
            var oidc = ioc.GetInstance<IOIDCAuthClient>();
            // Sets the sign-in parameters for the current environment; GetAuthCodeUri below
            // depends on them, and calling this again replaces them, which the verifier test
            // relies on.
            oidc.InitAuthParameters(SFEnvironment.CurrentEnvironment);
            // The authorize URI is requested without a browser; the reply is expected to be a
            // redirect whose Location header carries the code and state.
            using (var redirect = await ioc.GetInstance<ISFHttpClientFactory>().GetHttpClient().GetAsync(oidc.GetAuthCodeUri(oidc.GetRedirectUri(5909))))
            {
                // With no Location header, null is passed on and GetCodeFromResponse decides the
                // result.
                return oidc.GetCodeFromResponse(redirect.Headers.Location?.ToString());
            }
        }

        /// <summary>
        /// Waits for the task or 20 seconds, whichever ends first; when the delay wins,
        /// Task.WhenAny returns the delay, Assert.Same fails, and the test stops instead of
        /// hanging.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            // Awaiting the task again after it has finished yields its result or rethrows its
            // exception unwrapped.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(20000)));
            return await task;
        }

        [Fact]
        public void StartBuildsTheServicesTheAppResolves()
        {
            var ioc = Start();

            Assert.IsType<Services.LoggingService>(ioc.GetInstance<MeldaRix.Api.Client.Logging.ILogger>());
            Assert.IsType<Services.ConnectionService>(ioc.GetInstance<MeldaRix.Client.Core.Services.Connection.IConnectionService>());
            Assert.IsType<Services.UserNotificationListener>(ioc.GetInstance<Services.UserNotificationListener>());
            Assert.IsType<Services.GlobalMessageListener>(ioc.GetInstance<Services.GlobalMessageListener>());
            Assert.IsType<Services.LoginReminder>(ioc.GetInstance<Services.ILoginReminder>());
            Assert.IsType<Services.UserConnectionService>(ioc.GetInstance<MeldaRix.Client.Core.Services.Connection.IUserConnectionService>());
            Assert.NotNull(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Services.IAppStateMaintainer>());
            Assert.NotNull(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Helpers.IContentCacheMigrationHelper>());
            Assert.NotNull(ioc.GetInstance<WebView2.IWebView2Service>());
            Assert.NotNull(ioc.GetInstance<Services.OSIntegration.IPackageManagerService>());
            // NotEqual(false) passes for both true and null, so the test holds whether or not a
            // policy value is set on the machine.
            Assert.NotEqual(false, ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService>().EnableApplication);
            Assert.NotNull(ioc.GetInstance<Obrotro.ContentCollaboration.Libraries.FluentFlags.IReadOnlyFlagRegistry<string>>());
            // The messenger the container hands out must be the same one the tests register on
            // through Ioc.Messenger, or sign-in answers would never arrive.
            Assert.Same(Ioc.Messenger, ioc.GetInstance<IMessenger>());
            Assert.NotNull(Ioc.ViewModelService);
            // What OnStartup takes for the tray's view model and MainWindow.Init.
            foreach (Type type in new[]
            {
                typeof(ILoginService), typeof(MeldaRix.Client.Windows.Cbfs.Conflict.IConflictDetectionService), typeof(MeldaRix.Client.Windows.Cbfs.RemoteAction.IFailedActionService),
                typeof(MeldaRix.Client.Windows.Cbfs.Permissions.IFeaturePermissionService), typeof(MeldaRix.Client.Windows.Cbfs.Services.IConnectionChangeHandler),
                typeof(MeldaRix.Client.Windows.Cbfs.Services.IEndOfLifeClientService), typeof(MeldaRix.Client.ViewModels.SettingsViewModel), typeof(MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue),
                typeof(MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.IKnownFolderService), typeof(MeldaRix.Client.Core.Services.IUIDispatcherService),
            })
            {
                // GetService with each Type checks that every service the startup path resolves
                // can be built from this container.
                Assert.NotNull(ioc.GetService(type));
            }

            // The notification manager needs the tray icon, so App registers it itself once the icon exists.
            Assert.False(ioc.IsRegistered<Notifications.INotificationManagerWrapper>());
        }

        [Fact]
        public void GroupPolicyValuesAreReadFromThePolicyKeyAndAbsentOnesKeepTheirDefaults()
        {
            var ioc = Start();
            var gpo = ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService>();
            // The same array drives the cleanup below, so every value written is also deleted.
            string[] names = { "EnableApplication", "Account", "AutoUpdateMode" };
            // CreateSubKey opens the policy key under the current user, creating it if it does not
            // exist yet.
            using (var policy = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath))
            {
                // A DWORD of 0 is how the disabled policy is stored; it is read back as false
                // below.
                policy.SetValue(names[0], 0, Microsoft.Win32.RegistryValueKind.DWord);
                policy.SetValue(names[1], "acme.sf-api.example");
                policy.SetValue(names[2], "Disabled");
            }

            // The values are written after Start, so the assertions show that the service reads
            // the key when asked rather than at construction.
            try
            {
                // The admin's block at App start, the account the sign-in views and the connection check take, the updater's mode.
                Assert.False(gpo.EnableApplication);
                // The stored account value is split into the part before its first dot and the
                // rest.
                Assert.Equal(new MeldaRix.Client.Windows.Cbfs.GPO.MeldaRixAccount("acme", "sf-api.example"), gpo.Account);
                // The Disabled auto-update mode turns off update requests to the service.
                Assert.False(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Services.IAppUpdateRequestService>().ShouldRequestServiceForUpdate);
                // Values that are not in the key keep their defaults: 100 MB for the logs folder
                // and no mount points.
                Assert.Equal(100, gpo.LogsFolderSizeInMB);
                Assert.Empty(gpo.MountPoints);
            }
            finally
            {
                // The key is opened writable (true), which DeleteValue requires.
                using (var policy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath, true))
                {
                    foreach (string name in names)
                    {
                        // Passing false means a value that is already missing does not throw, so
                        // cleanup also works when a write above failed.
                        policy.DeleteValue(name, false);
                    }
                }
            }

            // With the value gone, EnableApplication reads null rather than keeping the false read
            // earlier.
            Assert.Null(gpo.EnableApplication);
        }

        [Fact]
        public async Task SignInExchangesTheCodeRefreshesTheTokenAndSignsOut()
        {
            var ioc = Start();
            var login = ioc.GetInstance<ILoginService>();
            var identity = ioc.GetInstance<IIdentityService>();
            var owner = new object();
            // Registers an answer to the sign-in window under owner; the finally block removes it
            // so later tests are not answered by it.
            SharingHelper.AnswerSignIn(owner, new OAuthAuthorizationCode { Code = "code-1" });
            try
            {
                // CreateSession(false) returns whether a session was created and whether it was an
                // OIDC one.
                var (created, oidc) = await Within(login.CreateSession(false));

                Assert.True(created);
                // A plain authorization code gives a non-OIDC session.
                Assert.False(oidc);
                Assert.NotNull(identity.AppUser);
                var token = identity.LocalUser.OAuthToken;
                Assert.False(string.IsNullOrEmpty(token.AccessToken));

                // The refresh stores its new token in the current-token wrapper, which is read
                // back next.
                await ioc.GetInstance<ITokenRefresher>().RefreshAfterAuthFailure(token);
                Assert.True(ioc.GetInstance<ICurrentTokenWrapper>().TryGet(out var refreshed));
                // A different access token shows the refresh really went to the service.
                Assert.NotEqual(token.AccessToken, refreshed.AccessToken);

                // Sign-out removes the local user's token.
                await login.DeleteSession(MeldaRix.Client.Windows.Cbfs.Auth.Logout.LogoutReason.UserInitiatedWithPreserveCache);
                Assert.Null(identity.LocalUser.OAuthToken);
            }
            finally
            {
                Ioc.Messenger.Unregister(owner);
            }
        }

        [Fact]
        public async Task TheAppStateFollowsTheSessionAndAfterSignOutTheReminderAsksToSignInWhileActionsWait()
        {
            var ioc = Start();
            // As App.InitApp starts them.
            var state = ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Services.IAppStateMaintainer>();
            // Started here, as startup does, so that the app state tracks session, drive, network
            // and queue changes.
            state.Start();
            // The reminder listens for sign-out and sends the tray message captured below.
            ioc.GetInstance<Services.ILoginReminder>().Start();
            var login = ioc.GetInstance<ILoginService>();
            // Cast to the concrete queue because Complete, used in the cleanup, is called on it.
            var queue = (MeldaRix.Client.Windows.Cbfs.RemoteAction.RemoteActionQueue)ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue>();
            // A queued rename keeps HasPendingActions set for the rest of the test.
            var action = new MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions.RenameItem("/report.docx", "report2.docx", MeldaRix.Client.Windows.Cbfs.RemoteAction.ItemType.File);
            var owner = new object();
            ShowSystemTrayMessage reminder = null;
            // Records the last tray message, which is the reminder's way of asking to sign in.
            Ioc.Messenger.Register<ShowSystemTrayMessage>(owner, m => reminder = m, keepTargetAlive: true);
            SharingHelper.AnswerSignIn(owner, new OAuthAuthorizationCode { Code = "code-3" });
            // The expected state once signed in, with the drive mounted, the network up and one
            // action waiting.
            var all = AppState.UserAuthenticated | AppState.DriveMounted | AppState.NetworkAvailable | AppState.HasPendingActions;
            try
            {
                Assert.True((await Within(login.CreateSession(false))).IsSessionCreated);
                // As SfWindowsApp mounts the drive after sign-in.
                await ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.IFilesystemProvider>().LoadAsync();
                queue.Enqueue(action);
                // The state changes asynchronously, so it is polled for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => state.GetAppState() == all, 10000));
                // No reminder is sent while a session exists.
                Assert.Null(reminder);

                await login.DeleteSession(MeldaRix.Client.Windows.Cbfs.Auth.Logout.LogoutReason.UserInitiatedWithPreserveCache);
                // Only the UserAuthenticated bit is cleared; the queued action keeps
                // HasPendingActions set, so the state becomes DriveMounted | NetworkAvailable |
                // HasPendingActions.
                Assert.Equal(all & ~AppState.UserAuthenticated, state.GetAppState());
                // The null-conditional turns a missing reminder into a plain failed equality
                // instead of a NullReferenceException.
                Assert.Equal(Resources.AppResources.Login_Reminder_Title, reminder?.Title);
            }
            finally
            {
                // Completing the action empties the queue for the next test.
                queue.Complete(action);
                Ioc.Messenger.Unregister(owner);
            }
        }

        [Fact]
        public async Task SignInFailsWhenTheWindowIsClosedOrTheCodeIsRefused()
        {
            var ioc = Start();
            var login = ioc.GetInstance<ILoginService>();
            var owner = new object();
            // An empty code is refused; the window then asks again and is closed.
            SharingHelper.AnswerSignIn(owner, new OAuthAuthorizationCode { Code = "" }, null);
            try
            {
                var (created, _) = await Within(login.CreateSession(false));
                // No session, and no app user left over from the refused code.
                Assert.False(created);
                Assert.Null(ioc.GetInstance<IIdentityService>().AppUser);
            }
            finally
            {
                Ioc.Messenger.Unregister(owner);
            }
        }

        [Fact]
        public async Task TokenRefreshFailsWithoutARefreshToken()
        {
            var ioc = Start();
            // An empty refresh token leaves the refresher nothing to exchange.
            var failed = new OAuthToken { AccessToken = "expired", RefreshToken = "", Subdomain = "meldarix-example" };
            // Stored as the current token, as a session would leave it.
            ioc.GetInstance<ICurrentTokenWrapper>().Set(failed);

            // The refresh fails with an OAuth error instead of returning a token.
            await Assert.ThrowsAsync<MeldaRix.Api.Client.Exceptions.OAuthErrorException>(() => ioc.GetInstance<ITokenRefresher>().RefreshAfterAuthFailure(failed));
        }

        [Fact]
        public void TheConnectionCheckStartedWithTheContainerFindsTheService()
        {
            // What the sign-in window reads to show the sign-in page rather than its offline notice.
            Assert.True(Start().GetInstance<IConnectionService>().IsConnected());
        }

        [Fact]
        public async Task OidcSignInGivesASessionWithAnOidcTokenForTheStoresUserWhoIsThenConnected()
        {
            var ioc = Start();
            var users = ioc.GetInstance<IUserConnectionService>();
            // Initialized before the sign-in so it sees the new session and marks the user
            // connected.
            users.Initialize();
            try
            {
                // The tuple is (created, oidc, askedAgain): a session, an OIDC one, reached
                // without the sign-in page being asked for again.
                Assert.Equal((true, true, false), await SignInWithOidc(ioc, () => OidcCode(ioc)));

                // The cast exposes the client's store, whose current user is the one the sign-in
                // must resolve to.
                Assert.Equal(((MeldaRix.Api.Client.InternalMeldaRixClient)ioc.GetInstance<MeldaRix.Api.Client.IMeldaRixClient>()).Store.CurrentUser.Id, ioc.GetInstance<IIdentityService>().AppUser.Id);
                Assert.True(users.IsUserConnected);
            }
            finally
            {
                // Signing out in finally leaves no session for the next test.
                await ioc.GetInstance<ILoginService>().DeleteSession(LogoutReason.UserInitiatedWithPreserveCache);
            }
        }

        [Fact]
        public async Task AnOidcCodeUsedTwiceOrSentWithAnotherVerifierGivesNoSessionAndTheSignInPageAgain()
        {
            var ioc = Start();
            var oidc = ioc.GetInstance<IOIDCAuthClient>();

            // A code that was exchanged once already.
            Assert.Equal((false, false, true), await SignInWithOidc(ioc, async () =>
            {
                var code = await OidcCode(ioc);
                // The code is exchanged here first, so the one that the sign-in then sends has
                // already been used.
                Assert.Equal(ResultType.Success, (await oidc.Authenticate(code)).Result);
                return code;
            }));
            // A code asked for with one verifier, sent after another sign-in began with another.
            Assert.Equal((false, false, true), await SignInWithOidc(ioc, async () =>
            {
                var code = await OidcCode(ioc);
                // Re-initializing after the code was issued gives the client another verifier, so
                // the code no longer matches it.
                oidc.InitAuthParameters(SFEnvironment.CurrentEnvironment);
                // Builds the authorize URI with the new parameters, as a second sign-in would
                // start, without following it.
                oidc.GetAuthCodeUri(oidc.GetRedirectUri(5909));
                return code;
            }));
            // Neither refused code leaves an app user behind.
            Assert.Null(ioc.GetInstance<IIdentityService>().AppUser);
        }

        [Fact]
        public async Task AnOidcTokenIsRefreshedByTheIdentityProvider()
        {
            var ioc = Start();
            try
            {
                Assert.Equal((true, true, false), await SignInWithOidc(ioc, () => OidcCode(ioc)));
                var token = ioc.GetInstance<IIdentityService>().LocalUser.OAuthToken;

                // The OIDC token goes to the identity provider for refreshing; the result lands in
                // the current-token wrapper.
                await ioc.GetInstance<ITokenRefresher>().RefreshAfterAuthFailure(token);

                Assert.True(ioc.GetInstance<ICurrentTokenWrapper>().TryGet(out var refreshed));
                Assert.NotEqual(token.AccessToken, refreshed.AccessToken);
                // The refreshed token stays an OIDC token.
                Assert.True(refreshed.IsOidcToken());
            }
            finally
            {
                await ioc.GetInstance<ILoginService>().DeleteSession(LogoutReason.UserInitiatedWithPreserveCache);
            }
        }

        [Fact]
        public async Task SigningOutOfAnOidcSessionRevokesItsTokensSoTheRefreshIsRefused()
        {
            var ioc = Start();
            Assert.Equal((true, true, false), await SignInWithOidc(ioc, () => OidcCode(ioc)));
            var token = ioc.GetInstance<IIdentityService>().LocalUser.OAuthToken;

            // Signing out of an OIDC session revokes its tokens as well as clearing them locally.
            await ioc.GetInstance<ILoginService>().DeleteSession(LogoutReason.UserInitiatedWithPreserveCache);

            Assert.Null(ioc.GetInstance<IIdentityService>().LocalUser.OAuthToken);
            // Refreshing with the token kept from before sign-out now yields null.
            Assert.Null(await ioc.GetInstance<IOIDCAuthClient>().RefreshToken(token));
        }

        [Fact]
        public async Task SigningOutAndInAsASecondUserOfTheStoreIsSeenAsTheUserSwitchThatRestartsTheApp()
        {
            var ioc = Start();
            var login = ioc.GetInstance<ILoginService>();
            var identity = ioc.GetInstance<IIdentityService>();
            // The cast exposes the store whose users and current user the sign-ins are answered
            // from.
            var store = ((MeldaRix.Api.Client.InternalMeldaRixClient)ioc.GetInstance<MeldaRix.Api.Client.IMeldaRixClient>()).Store;
            var first = store.CurrentUser;
            // A unique id keeps the second user from clashing with one left by an earlier run.
            var second = store.AddUser(new User { Id = "second-" + Guid.NewGuid().ToString("N"), Email = "second@meldarix.example", Username = "second", Account = store.Account });
            var owner = new object();
            SharingHelper.AnswerSignIn(owner, new OAuthAuthorizationCode { Code = "code-4" });
            try
            {
                Assert.True((await Within(login.CreateSession(false))).IsSessionCreated);
                await login.DeleteSession(LogoutReason.UserInitiatedWithPreserveCache);
                // Switching the store's current user makes the next sign-in resolve to the second
                // user.
                store.CurrentUser = second;

                // As SfWindowsApp.Login keeps the user before the new session; HandleUserSwitchIfNeeded then
                // restarts the app when the new session's user is another.
                var previous = identity.AppUser;
                Assert.True((await Within(login.CreateSession(false))).IsSessionCreated);
                // The app user captured after sign-out is still the first user, which is what lets
                // the next sign-in be compared against it.
                Assert.Equal(first.Id, previous?.Id);
                Assert.Equal(second.Id, identity.AppUser.Id);
            }
            finally
            {
                // Restores the first user before signing out, so later tests sign in as that user.
                store.CurrentUser = first;
                await login.DeleteSession(LogoutReason.UserInitiatedWithPreserveCache);
                Ioc.Messenger.Unregister(owner);
                // Removes the second user's local record through the concrete local-user service.
                await ((Users.RoamingLocalUserService)ioc.GetInstance<MeldaRix.Client.Sync.Services.ILocalUserService>()).DeleteUser(second.Id);
            }
        }

        [Fact]
        public async Task TheSignOutsCleanUpStopsTheTransferNotices()
        {
            var ioc = Start();
            var transfers = ioc.GetInstance<Helpers.ITransferMessageAggregator>();
            int aggregated = 0;
            // Counts aggregated items; Interlocked is used because the event may be raised on
            // another thread.
            transfers.AggregationAvailable += (_, e) => Interlocked.Add(ref aggregated, e.Items.Length);
            // Sends one completed-upload status, as the transfer queue does.
            void Transfer() => Ioc.Messenger.Send(new MeldaRix.Client.Windows.Cbfs.Transfer.Messages.TransferStatusMessage(
                new MeldaRix.Client.Windows.Cbfs.Transfer.Models.TransferQueueItem(MeldaRix.Client.Windows.Cbfs.Transfer.Models.TransferType.Upload), MeldaRix.Client.Windows.Cbfs.Transfer.TransferStatus.Complete));
            // Started as AppStateService.StartServices starts it after the sign-in (its conflict listener's windows are WPF's, which does not load here).
            transfers.Start();
            Transfer();
            // Waits up to 5 seconds for the first transfer to be aggregated.
            Assert.True(SpinWait.SpinUntil(() => aggregated == 1, 5000));

            // As SfWindowsApp.LogoutUser cleans up before the session is deleted.
            var cleanUp = await Record.ExceptionAsync(() => ioc.GetInstance<ILogoutActionFactory>().GetLogoutAction(LogoutReason.UserInitiatedWithPreserveCache).ExecuteAsync());
            // Sent after the cleanup, so it should not be aggregated.
            Transfer();
            // Gives the aggregator time to report the second transfer if it were still running.
            await Task.Delay(1500);

            // The count stays at the one transfer sent before the cleanup.
            Assert.Equal(1, aggregated);
            // It runs ClearServices, which ends at the closing of the open windows: they are WPF's, which does not load here.
            Assert.Contains("AppStateService.ClearServices", cleanUp.StackTrace);
        }

        [Fact]
        public void FeatureFlagsTakeTheLocalConfigOverTheDefaultAndRegisterTheChosenSignIn()
        {
            var ioc = Start();
            // The read-only registry through which the app reads its flags.
            var flags = ioc.GetInstance<IReadOnlyFlagRegistry<string>>();

            // Defined locally: the local value wins over the flag's default (off).
            Assert.True(flags.Get<FeatureFlag<bool>>("handle-non-atomic-moves").Execute());
            // Also defined locally, so the local method is chosen.
            Assert.Equal(UploadMethod.CloudNativeMultiPart, flags.Get<FeatureFlag<UploadMethod>>("multi-part-upload-method").Execute());
            // The OIDC switch registers its token provider on first use.
            Assert.True(flags.Get<FeatureFlag<bool>>("sfwin_use_oidc").Execute());
            // Resolving the provider after the switch has run shows that the OIDC provider is now
            // the registered one.
            Assert.IsType<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.OIDCWebPopAuthTokenProvider>(ioc.GetInstance<IWebPopAuthTokenProvider>());
            // Not defined locally: the backend provider's answer, here the caller's default.
            Assert.True(ioc.GetInstance<FeatureConfigurationProvider>().IsEnabled("flag-only-in-bff", null, true));
        }

        [Fact]
        public async Task AnUploadPastTheAccountsStorageLimitIsRefusedAndTheAccountThenEnforcesItsStorage()
        {
            // Start builds the container that SharingHelper works with; its return value is not
            // needed here.
            Start();
            var app = new SharingHelper();
            // The store account's disk-space object, changed in place by the test and restored in
            // finally.
            var space = app.Client.Store.Account.DiskSpace;
            // Uploads go out as calls of the client, as the drive's transfer queue sends them.
            var client = app.Get<MeldaRix.Api.Client.IMeldaRixClient>();
            // Each upload sends the content as an in-memory ASCII stream, so FileSize equals the
            // content length in bytes.
            Task<File> Upload(string name, string content) => client.GetFileUploader(
                new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest { Parent = app.Root.url, FileName = name, FileSize = content.Length },
                new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(content))).UploadAsync();

            // A missing Used counts as zero.
            long before = space.Used ?? 0;
            // Kept so the limit can be restored afterwards.
            long? max = space.Max;
            var quota = app.Get<IHardQuotaService>();
            var storage = app.Get<IAccountStorageEnforcementService>();
            try
            {
                await Upload("small.txt", "12345");
                // The five bytes of the small file are added to the account's usage.
                Assert.Equal(before + 5, space.Used);
                // The limit becomes usage + 5: a further 10-byte upload would need used before +
                // 15, so it is refused.
                space.Max = before + 10;

                // Any exception type is accepted; only the refusal matters here.
                await Assert.ThrowsAnyAsync<Exception>(() => Upload("large.txt", "1234567890"));
                Assert.True(quota.UserIsOverQuota);
                // After the refusal, the account reports storage enforcement.
                Assert.True(await storage.GetAccountStorageEnforcementFromAPI());
                // Nothing of the refused file is left in the folder.
                Assert.DoesNotContain(app.Root.Children, c => c.FileName == "large.txt");

                // Deleting the file frees its space, and the account no longer enforces its storage.
                var small = app.Root.Children.Single(c => c.FileName == "small.txt");
                // Deleting through the folder actions; a null Exception in the result means the
                // delete succeeded.
                Assert.Null((await app.Get<IActionService>().FolderActions.DeleteChildItemsAsync(app.Root, new[] { small }, true, null)).Exception);
                Assert.Equal(before, space.Used);
                // Free is Max minus Used: (before + 10) − before = 10.
                Assert.Equal(10, space.Free);
                // With free space back, the account stops enforcing storage.
                Assert.False(await storage.GetAccountStorageEnforcementFromAPI());
            }
            finally
            {
                // Restores the limit, the quota flag and the enforcement state, so later tests see
                // an account that is not enforcing.
                space.Max = max;
                quota.UserIsOverQuota = false;
                storage.UpdateAccountStorageEnforcementStatus(new User { Account = new Account { DiskSpace = new DiskSpace() } });
            }
        }

        [Fact]
        public void StorageEnforcementFollowsTheAccountsDiskSpace()
        {
            var ioc = Start();
            var storage = ioc.GetInstance<IAccountStorageEnforcementService>();
            var owner = new object();
            SFIconState? trayState = null;
            // Records the icon state that the service sends to the tray.
            Ioc.Messenger.Register<SetSystemTrayIconStateMessage>(owner, m => trayState = m.IconState, keepTargetAlive: true);
            try
            {
                // A user whose account enforces storage usage sets the flag and switches the tray
                // icon.
                storage.UpdateAccountStorageEnforcementStatus(new User { Account = new Account { DiskSpace = new DiskSpace { EnforceStorageUsage = true } } });
                Assert.True(storage.IsAccountStorageEnforcement);
                Assert.Equal(SFIconState.AccountStorageEnforcement, trayState);

                // A user without disk-space data leaves the state as it is.
                storage.UpdateAccountStorageEnforcementStatus(new User { Account = new Account() });
                Assert.True(storage.IsAccountStorageEnforcement);
            }
            finally
            {
                Ioc.Messenger.Unregister(owner);
            }
        }

        [Fact]
        public void TheStorageNoticesOpenFolderMakesTheRecoveryFolderUnderTheLocalStorageRoot()
        {
            var ioc = Start();
            // As the share windows build their storage notice.
            var notice = new ViewModels.Share.Unified.SubControl.AccountStorageErrorViewModel(ioc.GetInstance<IAppService>(), Ioc.Messenger, ioc.GetInstance<MeldaRix.Client.Core.Services.IUIDispatcherService>(), ioc.GetInstance<IIdentityService>(), ioc.GetInstance<MeldaRix.Api.Client.Logging.ILogger>());
            // Record.Exception captures the failure of the shell call, so the folder can still be
            // checked.
            var opened = Record.Exception(notice.ExecuteOpenRecoverFolderCommand);
            string recovery = ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.FileRecoveryOptions>().RecoveryPath;

            // The folder exists even though opening it failed.
            Assert.True(System.IO.Directory.Exists(recovery));
            // The recovery folder is created directly under the local storage root.
            Assert.Equal(ioc.GetInstance<ISettingsProvider>().LocalStorageRootDirectoryPath, System.IO.Path.GetDirectoryName(recovery));
            // The shell that opens it is the host's; this machine has none.
            Assert.IsType<System.ComponentModel.Win32Exception>(opened);
            // As the sign-out's clean-up deletes it.
            ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Helpers.IFileRecoveryHelper>().DeleteRecoveryFolder();
            // DeleteRecoveryFolder removes the whole folder.
            Assert.False(System.IO.Directory.Exists(recovery));
        }

        [Fact]
        public void WithAPolicyMountPointTheDriveIsThere()
        {
            // A unique temporary folder keeps runs from sharing a mount point.
            string mountPoint = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PolicyDrive-" + Guid.NewGuid().ToString("N"))).FullName;
            using (var policy = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath))
            {
                // Mount points are stored as a multi-string, one path per entry.
                policy.SetValue("MountPoints", new[] { mountPoint }, Microsoft.Win32.RegistryValueKind.MultiString);
            }

            try
            {
                // Start runs after the policy is written, so the services it builds find the mount
                // point already in place.
                var ioc = Start();

                // The folder that Open folder opens is the one the drive's items are in.
                Assert.Equal(mountPoint, ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService>().MountPoints.Single().MountPointPath);
                // The drive reports the policy's folder as its current mount point.
                Assert.Equal(mountPoint, ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.IFilesystemProvider>().GetCurrentMountPoint());
            }
            finally
            {
                using (var policy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath, true))
                {
                    policy.DeleteValue("MountPoints", false);
                }

                // Removes the temporary folder with anything the drive left in it.
                System.IO.Directory.Delete(mountPoint, true);
            }
        }

        [Fact]
        public void TheDeviceIdSetOnceIsReadBackAtTheNextStart()
        {
            var provider = Start().GetInstance<IDeviceIdProvider>();
            // Kept so the machine's device id can be restored afterwards.
            string before = provider.DeviceId;
            string deviceId = Guid.NewGuid().ToString();
            provider.DeviceId = deviceId;
            // A second Start stands for the next launch; its provider must read the id set by the
            // first one.
            var next = Start().GetInstance<IDeviceIdProvider>();
            try
            {
                Assert.Equal(deviceId, next.DeviceId);
            }
            finally
            {
                // The id is only put back when one existed before the test.
                if (before != null)
                {
                    next.DeviceId = before;
                }
            }
        }

        [Fact]
        public async Task WithAPolicyCacheLocationTheStartsMigrationMovesThePartCacheThereAndLeavesTheLogs()
        {
            // Not created here; the migration creates it when it moves the cache.
            string cacheLocation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PolicyCache-" + Guid.NewGuid().ToString("N"));
            using (var policy = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath))
            {
                policy.SetValue("CacheLocation", cacheLocation);
            }

            var ioc = Start();
            // The root whose part cache the migration moves and whose logs it leaves alone.
            string root = ioc.GetInstance<ISettingsProvider>().LocalStorageRootDirectoryPath;
            string partCache = System.IO.Path.Combine(root, "PartCache");
            string logs = System.IO.Path.Combine(root, "Logs");
            System.IO.Directory.CreateDirectory(partCache);
            System.IO.Directory.CreateDirectory(logs);
            // One file with known content, so the move can be checked by reading it at its new
            // place.
            string cached = System.IO.Path.Combine(partCache, Guid.NewGuid().ToString("N"));
            System.IO.File.WriteAllText(cached, "part");
            try
            {
                // As App.MigrateContentCacheIfNeeded runs it at start.
                await ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Helpers.IContentCacheMigrationHelper>().RunMigrationIfNeeded();

                // The file is found with the same name and content under the new location's
                // PartCache folder.
                Assert.Equal("part", System.IO.File.ReadAllText(System.IO.Path.Combine(cacheLocation, "PartCache", System.IO.Path.GetFileName(cached))));
                // The part cache no longer exists at the old root.
                Assert.False(System.IO.Directory.Exists(partCache));
                // The logs folder stays at the old root.
                Assert.True(System.IO.Directory.Exists(logs));
            }
            finally
            {
                // Removes the policy value so later starts use the default cache location.
                using (var policy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MeldaRix.Client.Windows.Cbfs.GPO.GpoService.PolicyKeyPath, true))
                {
                    policy.DeleteValue("CacheLocation", false);
                }

                // The part cache is moved back only when the migration moved it and nothing has
                // taken its old place.
                if (System.IO.Directory.Exists(System.IO.Path.Combine(cacheLocation, "PartCache")) && !System.IO.Directory.Exists(partCache))
                {
                    System.IO.Directory.Move(System.IO.Path.Combine(cacheLocation, "PartCache"), partCache);
                }

                // With the folder back in place, the test's file is deleted from its old path.
                System.IO.File.Delete(cached);
            }
        }
    }
}
