/*
 * Coordinates the Windows client's lifecycle: sign-in, the startup that follows a created session,
 * logout, remote wipe, credential failures, exit and restart. Login runs GPO and remote-wipe
 * checks and then creates a session; the CreateSessionFinished subscription then starts
 * HandleLoginSuccess, which waits for the startup database vacuum, opens the user databases,
 * mounts the drive and starts services. The flags isAuthenticating, isHandlingAuthFailure,
 * isLoggedIn and exitRequestHandled are shared across these paths and stop overlapping logins,
 * repeated failure handling, double initialization and repeated shutdown. Logout runs a
 * reason-specific logout action, deletes the session, then restarts, logs in again or stops,
 * depending on the reason and group policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.SQLite.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.COM;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Resources;
using ClientApp = MeldaRix.Client.Core.ClientApp;
using IAppStateService = MeldaRix.Client.Services.IAppStateService;
using IRemoteWipeService = MeldaRix.Client.Services.IRemoteWipeService;
using RemoteWipeService = MeldaRix.Client.Services.RemoteWipeService;

namespace MeldaRix.Client.Windows.Ui;

/// <summary>
/// Passes the notifier, reporting and connection services to ClientApp; it holds the other
/// dependencies itself.
/// </summary>
public class SfWindowsApp : ClientApp, ISfWindowsApp
{
    private const string LogTag = "[SfWindowsApp]";
    /// <summary>
    /// Most dependencies are held as Lazy and resolved only when the matching private property is
    /// first read; identityService and popupLogoutMarker are taken directly.
    /// </summary>
    private readonly Lazy<ILoginService> loginServiceLazy;
    private readonly Lazy<ILogger> loggerLazy;
    private readonly Lazy<IRemoteActionQueue> actionQueueLazy;
    private readonly Lazy<IDatabaseManager> databaseManagerLazy;
    private readonly Lazy<IFilesystemProvider> fuseProviderLazy;
    private readonly Lazy<IMessenger> messengerLazy;
    private readonly Lazy<IGpoService> gpoServiceLazy;
    private readonly Lazy<IUIDispatcherService> dispatcherServiceLazy;
    private readonly Lazy<ISettingsProvider> settingsProviderLazy;
    private readonly Lazy<IRemoteWipeService> remoteWipeServiceLazy;
    private readonly Lazy<IAppStateService> appStateServiceLazy;
    private readonly Lazy<IConnectorSsoAuthService> connectorSsoAuthServiceLazy;
    private readonly Lazy<IBetaFeaturesService> betaFeaturesServiceLazy;
    private readonly Lazy<IContentCacheCapacity> contentCacheCapacityLazy;
    private readonly Lazy<IHardQuotaService> hardQuotaServiceLazy;
    private readonly Lazy<IUserOverQuotaDecider> userOverQuotaDeciderLazy;
    private readonly Lazy<VacuumDatabasesViewModel> vacuumDatabasesViewModelLazy;
    private readonly IIdentityService identityService;
    private readonly Lazy<ILogoutActionFactory> logoutActionFactoryLazy;
    private readonly Lazy<IRunningFiles> runningFilesLazy;
    private readonly Lazy<IForcedOfflineSyncDecider> forcedSyncDeciderLazy;
    private readonly Lazy<ICOMServer> comServerLazy;
    private readonly Lazy<IAnalyticsService> analyticsServiceLazy;
    private readonly Lazy<IKnownFolderService> knownFolderServiceLazy;
    private readonly IPopupLogoutMarker popupLogoutMarker;

    /// <summary>
    /// Set in Login just before the session is created and cleared in OnSessionCreated or in
    /// Login's catch; while it is set, further Login calls return at once.
    /// </summary>
    private bool isAuthenticating;
    /// <summary>
    /// Set when a failed credential message starts HandleAuthFailure and cleared only in
    /// OnSessionCreated, so repeated failures before the next session are ignored.
    /// </summary>
    private bool isHandlingAuthFailure;
    /// <summary>
    /// Stops HandleLoginSuccess from initializing twice; cleared on logout and on a failed session,
    /// and read by the remote wipe handler to decide whether to log out.
    /// </summary>
    private bool isLoggedIn;
    /// <summary>
    /// Non-null while the invalid-token window is open; its OK command sets it back to null, so
    /// only one such window is shown at a time.
    /// </summary>
    private MessageWindow authErrorMessageWindow;
    /// <summary>
    /// Vacuum task started at startup without being awaited; HandleLoginSuccess waits for it before
    /// opening the user databases and then clears it.
    /// </summary>
    private Task dbVacuumTask;
    /// <summary>
    /// Makes HandleExitRequestAsync run once, although Exit, OnApplicationClosing and
    /// OnSessionClosing can all reach it.
    /// </summary>
    private bool exitRequestHandled;

    public event EventHandler<bool> LoginFinished;
    public event EventHandler LogoutFinished;
    public event EventHandler DriveMountStarted;

    /// <summary>
    /// Each property reads its Lazy field, so the first read creates the service and later reads
    /// reuse it.
    /// </summary>
    private ILoginService LoginService => loginServiceLazy.Value;
    private ILogger Logger => loggerLazy.Value;
    private IRemoteActionQueue ActionQueue => actionQueueLazy.Value;
    private IDatabaseManager DatabaseManager => databaseManagerLazy.Value;
    private IFilesystemProvider FuseProvider => fuseProviderLazy.Value;
    private IMessenger Messenger => messengerLazy.Value;
    private IGpoService GpoService => gpoServiceLazy.Value;
    private IUIDispatcherService DispatcherService => dispatcherServiceLazy.Value;
    private ISettingsProvider SettingsProvider => settingsProviderLazy.Value;
    private IRemoteWipeService RemoteWipeService => remoteWipeServiceLazy.Value;
    private IAppStateService AppStateService => appStateServiceLazy.Value;
    private IBetaFeaturesService BetaFeaturesService => betaFeaturesServiceLazy.Value;
    private IContentCacheCapacity ContentCacheCapacity => contentCacheCapacityLazy.Value;
    private IConnectorSsoAuthService ConnectorSsoAuthService => connectorSsoAuthServiceLazy.Value;
    private IHardQuotaService HardQuotaService => hardQuotaServiceLazy.Value;
    private IUserOverQuotaDecider UserOverQuotaDecider => userOverQuotaDeciderLazy.Value;
    private VacuumDatabasesViewModel VacuumDatabasesViewModel => vacuumDatabasesViewModelLazy.Value;
    private ILogoutActionFactory LogoutActionFactory => logoutActionFactoryLazy.Value;
    private IRunningFiles RunningFiles => runningFilesLazy.Value;
    private IForcedOfflineSyncDecider ForcedSyncDecider => forcedSyncDeciderLazy.Value;
    private ICOMServer COMServer => comServerLazy.Value;
    private IAnalyticsService AnalyticsService => analyticsServiceLazy.Value;
    private IKnownFolderService KnownFolderService => knownFolderServiceLazy.Value;

    public SfWindowsApp(
        IAppEventNotifier notifier,
        IReportingService reportingService,
        IConnectionService connectionService,
        Lazy<ILoginService> loginServiceLazy,
        Lazy<ILogger> loggerLazy,
        Lazy<IRemoteActionQueue> actionQueueLazy,
        Lazy<IDatabaseManager> databaseManagerLazy,
        Lazy<IFilesystemProvider> fuseProviderLazy,
        Lazy<IMessenger> messengerLazy,
        Lazy<IGpoService> gpoServiceLazy,
        Lazy<IUIDispatcherService> dispatcherServiceLazy,
        Lazy<ISettingsProvider> settingsProviderLazy,
        Lazy<IRemoteWipeService> remoteWipeServiceLazy,
        Lazy<IAppStateService> appStateServiceLazy,
        Lazy<IConnectorSsoAuthService> connectorSsoAuthServiceLazy,
        Lazy<IBetaFeaturesService> betaFeaturesServiceLazy,
        Lazy<IContentCacheCapacity> contentCacheCapacityLazy,
        Lazy<IHardQuotaService> hardQuotaServiceLazy,
        Lazy<IUserOverQuotaDecider> userOverQuotaDeciderLazy,
        Lazy<VacuumDatabasesViewModel> vacuumDatabasesViewModelLazy,
        IIdentityService identityService,
        Lazy<ILogoutActionFactory> logoutActionFactoryLazy,
        Lazy<IRunningFiles> runningFilesLazy,
        Lazy<IForcedOfflineSyncDecider> forcedSyncDeciderLazy,
        Lazy<IKnownFolderService> knownFolderServiceLazy,
        Lazy<ICOMServer> comServerLazy,
        Lazy<IAnalyticsService> analyticsServiceLazy,
        IPopupLogoutMarker popupLogoutMarker)
        : base(notifier, reportingService, connectionService)
    {
        this.loginServiceLazy = loginServiceLazy;
        this.loggerLazy = loggerLazy;
        this.actionQueueLazy = actionQueueLazy;
        this.databaseManagerLazy = databaseManagerLazy;
        this.fuseProviderLazy = fuseProviderLazy;
        this.messengerLazy = messengerLazy;
        this.gpoServiceLazy = gpoServiceLazy;
        this.dispatcherServiceLazy = dispatcherServiceLazy;
        this.settingsProviderLazy = settingsProviderLazy;
        this.remoteWipeServiceLazy = remoteWipeServiceLazy;
        this.appStateServiceLazy = appStateServiceLazy;
        this.connectorSsoAuthServiceLazy = connectorSsoAuthServiceLazy;
        this.betaFeaturesServiceLazy = betaFeaturesServiceLazy;
        this.contentCacheCapacityLazy = contentCacheCapacityLazy;
        this.hardQuotaServiceLazy = hardQuotaServiceLazy;
        this.userOverQuotaDeciderLazy = userOverQuotaDeciderLazy;
        this.vacuumDatabasesViewModelLazy = vacuumDatabasesViewModelLazy;
        this.identityService = identityService;
        this.logoutActionFactoryLazy = logoutActionFactoryLazy;
        this.runningFilesLazy = runningFilesLazy;
        this.forcedSyncDeciderLazy = forcedSyncDeciderLazy;
        this.comServerLazy = comServerLazy;
        this.analyticsServiceLazy = analyticsServiceLazy;
        this.knownFolderServiceLazy = knownFolderServiceLazy;
        this.popupLogoutMarker = popupLogoutMarker;

        // Only the file explorer message is registered here; credential status messages are
        // registered after a successful login and removed on logout.
        RegisterMessageListeners();

        // These subscriptions read LoginService, RemoteWipeService and BetaFeaturesService, so
        // those three are resolved during construction and are not deferred.
        LoginService.CreateSessionFinished += OnSessionCreated;
        LoginService.DeleteSessionFinished += OnSessionDeleted;
        RemoteWipeService.RemoteWipeStarted += OnRemoteWipeStarted;
        RemoteWipeService.RemoteWipeFinished += OnRemoteWipeFinished;
        BetaFeaturesService.BetaFeaturesAdminSettingDisabled += OnBetaFeaturesAdminSettingDisabled;
        // Removed again in the finally block of HandleExitRequestAsync.
        SystemEvents.TimeChanged += SystemEvents_TimeChanged;
    }

    /// <summary>
    /// The vacuum is started but not awaited, so it runs alongside the end-of-life check and
    /// sign-in; HandleLoginSuccess waits for it before touching the user databases.
    /// </summary>
    public async Task LoginAtAppStartup(bool silent)
    {
        StartDbVacuumIfNeeded();
        // A retired version is marked before sign-in is offered, so the login window shows its
        // end-of-life state.
        await ServiceLocator.Current.GetInstance<IEndOfLifeClientService>().CheckEndOfLife();
        await Login(silent);
    }

    /// <summary>
    /// Shows nothing and makes no session attempt when the GPO config is invalid; otherwise it runs
    /// remote wipe checks, creates a session and handles a change of user.
    /// </summary>
    public async Task Login(bool silent = false)
    {
        // An invalid GPO config shows a message whose only button exits the app.
        if (!GpoService.HasValidGpoConfig)
        {
            SendInValidGpoNotification();
            return;
        }

        try
        {
            // Returns without touching the flag, so the login already in progress keeps ownership
            // of it.
            if (isAuthenticating)
            {
                Logger.Info($"{LogTag} In progress login");
                return;
            }

            Logger.Info($"{LogTag} Starting login");
            isAuthenticating = true;

            // Captured before the session is created so the user id afterwards can be compared
            // with it.
            var previousUser = identityService.AppUser;
            // A pending remote wipe is handled before any new session exists.
            await RemoteWipeService.CheckAndPerformRemoteWipeIfNeeded();

            // Post-login initialization is not started here; the CreateSessionFinished handler
            // starts it when the session result arrives.
            var (isSessionCreated, isOidcToken) = await LoginService.CreateSession(silent);

            // On failure isAuthenticating is left for OnSessionCreated to clear, since this path
            // does not reset it.
            if (!isSessionCreated)
            {
                Logger.Info($"{LogTag} Login failed");
                return;
            }

            Logger.Info($"{LogTag} Login finished successfully. Username: {identityService.AppUser.Username}, UserId: {identityService.AppUser.Id}");

            // A different user id from the one before sign-in restarts the whole app.
            await HandleUserSwitchIfNeeded(previousUser);

            // The logout popup is offered only for sessions whose token is not OIDC.
            if (!isOidcToken)
            {
                ShowLogoutPopup();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are reported and swallowed, not rethrown to the caller.
            Dictionary<string, string> extraFields = null;
            // For CryptographicException the report gains a DomainJoined field. On a standalone
            // machine UserDomainName equals MachineName, so it reports "false"; when the two
            // differ it reports "true".
            if (ex is System.Security.Cryptography.CryptographicException)
            {
                extraFields = new Dictionary<string, string>();
                var domainJoined = "false";

                if (Environment.UserDomainName != Environment.MachineName)
                {
                    domainJoined = "true";
                }

                extraFields.Add("DomainJoined", domainJoined);
            }

            reportingService.HandledException(ex, false, extraFields);
            // Cleared here because no session event will follow a thrown exception, and otherwise
            // every later Login call would return early.
            isAuthenticating = false;
        }
    }

    /// <summary>
    /// Created on first use and cached in the backing field, so the popup always runs the same
    /// command instance.
    /// </summary>
    private AsyncRelayCommand LogoutCommand => logoutCommand ??= new AsyncRelayCommand(ExecuteLogoutCommandAsync);
    private AsyncRelayCommand logoutCommand;

    /// <summary>
    /// Logs out with the reason that keeps the local cache.
    /// </summary>
    private async Task ExecuteLogoutCommandAsync()
    {
        await Logout(Cbfs.Auth.Logout.LogoutReason.UserInitiatedWithPreserveCache);
    }

    /// <summary>
    /// Built on the UI thread; the popup's OK button marks settings for preservation and then logs
    /// out.
    /// </summary>
    private void ShowLogoutPopup()
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            LogoutPopup popup = new LogoutPopup
            {
                OkCommand = new RelayCommand(ExecutePopupLogoutCommand)
            };
            popup.Show();
        });
    }

    private void ExecutePopupLogoutCommand()
    {
        // The mark is set before the logout command runs, so it is already in place while logout
        // executes.
        popupLogoutMarker.MarkPreserveSettings();
        LogoutCommand.Execute();
    }

    /// <summary>
    /// Public entry point; it waits for the full logout, including any restart or relogin chosen
    /// afterwards.
    /// </summary>
    public async Task Logout(Cbfs.Auth.Logout.LogoutReason logoutReason)
    {
        await LogoutUser(logoutReason);
    }

    /// <summary>
    /// Logged and shown on the UI thread; the window has no cancel button, so OK (exit) is the only
    /// choice offered.
    /// </summary>
    private void SendInValidGpoNotification()
    {
        Logger.Info("Application doesn't have Valid Cache Path Configuration by GPO");

        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            MessageWindow appInfoMsg = new MessageWindow(AppResources.Message_InvalidPathForCache)
            {
                HasOkButton = true,
                OkCommandText = AppResources.Ok,
                HasCancelButton = false,
                OkCommand = new AsyncRelayCommand(ExecuteExitCommand)
            };

            appInfoMsg.Show();
        });
    }

    /// <summary>
    /// Failures are not thrown; they become a DriveMountFailureMessage, a log entry and a report,
    /// as in InitFuse.
    /// </summary>
    public async Task RemountFuse()
    {
        Logger.Info($"{LogTag} [RemountFuse]");
        try
        {
            await FuseProvider.Mount();
            OnDriveMountCompleted();
        }
        catch (Exception e)
        {
            HandleDriveMountFailure(e);
        }
    }

    /// <summary>
    /// If PerformRemoteWipe returns true, the wipe takes the place of logout and nothing else runs.
    /// </summary>
    public async Task HandleAuthFailure()
    {
        if (await RemoteWipeService.PerformRemoteWipe())
        {
            return;
        }

        // The logout starts before the error window is shown, so the message appears while logout
        // is under way, and it is awaited only afterwards.
        var logoutTask = LogoutUser(Cbfs.Auth.Logout.LogoutReason.TokenRevoke);

        // The error window is shown only when group policy does not set an account.
        if (GpoService.Account == null)
        {
            DisplayAuthErrorMessageWindow();
        }

        await logoutTask;
    }

    /// <summary>
    /// Starts a new instance of the same executable, then exits this one through the normal
    /// shutdown path.
    /// </summary>
    public async Task RestartApp(params string[] arguments)
    {
        Logger.Info($"{LogTag} Restarting the app...");

        using (var currentProcess = System.Diagnostics.Process.GetCurrentProcess())
        {
            var additionalArgsBuilder = new StringBuilder();
            // Each argument gets a leading space. For example {"/a", "/b"} gives the command line
            // "/restart /a /b", and with no arguments it is just "/restart".
            Array.ForEach(arguments, arg =>
            {
                additionalArgsBuilder.Append(" " + arg);
            });

            Logger.Info($@"{LogTag} additional arguments: {additionalArgsBuilder}");

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = currentProcess.MainModule.FileName,
                WorkingDirectory = Environment.CurrentDirectory,
                UseShellExecute = false,
                Arguments = "/restart" + additionalArgsBuilder
            });

            await Exit();
        }
    }

    public async Task ExitApp()
    {
        // The exit analytics event is sent even if the user then cancels in the confirmation
        // dialog.
        AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Exit);

        // CanExit may block on a modal dialog when files are still open.
        if (CanExit())
        {
            await Exit();
        }
    }

    /// <summary>
    /// Runs the same blocking Cleanup as session end, so shutdown work finishes before the process
    /// goes away.
    /// </summary>
    protected override void OnApplicationClosing()
    {
        Logger.Info($"{LogTag} OnApplicationClosing");
        Cleanup();
        Logger.Info($"{LogTag} OnApplicationClosing complete");
    }

    /// <summary>
    /// Besides Cleanup, session end also closes the log when the logger is a LoggingService.
    /// </summary>
    protected override void OnSessionClosing(SessionCancelEventArgs e)
    {
        Logger.Info($"{LogTag} OnSessionClosing");
        Cleanup();
        Logger.Info($"{LogTag} OnSessionClosing complete");
        (Logger as LoggingService)?.CloseLog();
    }

    /// <summary>
    /// Restores redirected known folders, then runs the async shutdown while pumping a nested
    /// dispatcher frame. This holds the UI thread inside this method until shutdown completes, yet
    /// keeps it free for work that shutdown posts back to it, which a blocking wait could not
    /// serve.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            KnownFolderService.RestoreConfiguredFoldersToPreviousPaths();
            Logger.Info($"{LogTag} RestoreConfiguredFoldersToPreviousPaths end");

            var frame = new DispatcherFrame();

            // The continuation runs on the thread pool whether the task succeeds or fails and ends
            // the frame; HandleExitRequestAsync catches its own exceptions, so the frame is always
            // released.
            _ = HandleExitRequestAsync()
                .ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);

            Dispatcher.PushFrame(frame);
        }
        catch (Exception e)
        {
            Logger.Error(e, $"{LogTag} Cleanup failed");
        }
    }

    /// <summary>
    /// Stops the COM server and app services, and on XenApp first waits for queued remote actions
    /// to drain; each step's failure is logged and does not stop the next step.
    /// </summary>
    private async Task HandleExitRequestAsync()
    {
        if (exitRequestHandled)
        {
            return;
        }

        try
        {
            // Set before the first await, so a second call made while shutdown is running returns
            // at once.
            exitRequestHandled = true;
            Logger.Info($"{LogTag} Shutdown starting");

            // Only in XenApp environments does shutdown wait for runnable queued actions; this can
            // wait for as long as runnable actions remain.
            if (RuntimeEnvironment.IsXenApp)
            {
                await Execute("EnsurePendingActionsComplete", async () =>
                {
                    Logger.Info($"{LogTag} Finishing up any pending actions");
                    await EnsurePendingActionsComplete();
                    Logger.Info($"{LogTag} Pending actions completed");
                });
            }

            // COM stop is synchronous and uses the Action overload; services use the async
            // overload.
            Execute("COMServer", COMServer.Stop);

            await Execute("Services", AppStateService.StopServices);

            Logger.Info($"{LogTag} Shutdown succeeded");
        }
        catch (Exception e)
        {
            Logger.Error(e, $"{LogTag} Shutdown failed");
        }
        finally
        {
            // The time-change subscription is removed however shutdown ended.
            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
        }
    }

    /// <summary>
    /// async void because it is an event handler; an exception thrown after the first await is not
    /// returned to the service that raised the event.
    /// </summary>
    private async void OnBetaFeaturesAdminSettingDisabled(object sender, EventArgs e)
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            BetaFeaturesWarningWindow appInfoMsg = new BetaFeaturesWarningWindow(AppResources.Message_DisableBetaFeatures_Admin);
            appInfoMsg.Show();
        });

        Logger.Info($"{LogTag} Admin has disabled BetaFeatures. Unmount the drive");
        // Sent with reason Forced and the current mount point, or "S:" if it cannot be read,
        // before the drive is unloaded.
        Messenger.Send(new DriveMountFailureMessage(DriveMountFailureReason.Forced, GetMountPointOrDefault()));
        await Unmount();
    }

    /// <summary>
    /// Order matters: the reason-specific logout action runs while the session still exists, then
    /// the session is deleted, the login flag is cleared, and only then does restart or relogin
    /// begin.
    /// </summary>
    private async Task LogoutUser(Cbfs.Auth.Logout.LogoutReason logoutReason)
    {
        Logger.Info($@"{LogTag} Logging out current user. LogoutReason: {logoutReason}");
        await CleanUp(logoutReason);
        await LoginService.DeleteSession(logoutReason);
        isLoggedIn = false;
        await OnPostLogout(logoutReason);
    }

    /// <summary>
    /// Restart wins over relogin: a reason needing restart, or the AlwaysRestartOnLogout policy,
    /// restarts even when the reason would otherwise log in again.
    /// </summary>
    private Task OnPostLogout(Cbfs.Auth.Logout.LogoutReason logoutReason)
    {
        if (logoutReason.RequiresAppRestart() || GpoService.AlwaysRestartOnLogout)
        {
            return RestartApp();
        }

        if (logoutReason.ShouldBeFollowedByRelogin())
        {
            return Login();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// No previous user, as on a first login, never restarts. Ids are compared case-insensitively,
    /// so "ABC" and "abc" count as the same user.
    /// </summary>
    private async Task HandleUserSwitchIfNeeded(User previousUser)
    {
        var user = identityService.AppUser;

        if (previousUser != null && !previousUser.Id.Equals(user.Id, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"{LogTag} User switch. Previous user:- Username: {previousUser.Username}, UserId: {previousUser.Id}");
            Logger.Info($"{LogTag} Restarting the app..");

            await RestartApp();
        }
    }

    /// <summary>
    /// The factory chooses the logout action from the reason, so cache and settings handling differ
    /// per reason.
    /// </summary>
    private async Task CleanUp(Cbfs.Auth.Logout.LogoutReason logoutReason)
    {
        var action = LogoutActionFactory.GetLogoutAction(logoutReason);
        await action.ExecuteAsync();
    }

    /// <summary>
    /// The null check runs inside the UI-thread callback, so two quick failures still open only one
    /// window.
    /// </summary>
    private void DisplayAuthErrorMessageWindow()
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            if (authErrorMessageWindow != null)
            {
                return;
            }

            authErrorMessageWindow = new MessageWindow(ViewModelResources.Current.InvalidAuthenticationToken)
            {
                HasCancelButton = false,
                OkCommandText = "Ok",
                OkCommand = new RelayCommand(ExecuteAuthErrorWindowResetCommand)
            };

            authErrorMessageWindow.Show();
        });
    }

    /// <summary>
    /// Unmounts the drive, preserving its disk cache for the next mount.
    /// </summary>
    private async Task Unmount()
    {
        // Returns without unloading when no provider is present.
        if (FuseProvider == null)
        {
            return;
        }

        await FuseProvider.UnloadAsync(Cbfs.Enums.FileSystemUnloadMode.PreserveDiskCache);
    }

    /// <summary>
    /// Runs once per login because isLoggedIn is set before any await. The steps are: wait for the
    /// vacuum, open the user databases, set the status host, then either start migration mode or
    /// mount the drive and start the remaining services.
    /// </summary>
    private async Task HandleLoginSuccess()
    {
        Logger.Info($"{LogTag} [HandleLoginSuccess]");
        if (isLoggedIn)
        {
            Logger.Info($"{LogTag} [HandleLoginSuccess] Is already logged in.");
            return;
        }

        isLoggedIn = true;
        // The vacuum must finish before InitializeUserDatabases opens the same databases.
        await EnsureDbVacuumFinished();
        ILocalUser user = identityService.LocalUser;
        await DatabaseManager.InitializeUserDatabases(user);
        // The status host is the user's subdomain, a dot and the API control plane, followed by
        // the /server/status path.
        ConnectionService.CurrentHost = new Uri($"https://{user.Subdomain}.{user.ApiControlPlane}/server/status");
        WindowManager.CurrentWindow = null;

        ISyncMigrationService migrationService = ServiceLocator.Current.GetInstance<ISyncMigrationService>();

        // In migration mode only the migration services run; mount, COM server, app services and
        // folder redirection are all skipped.
        if (migrationService.IsAppRunningInMigrationMode())
        {
            Logger.Info($"{LogTag} **** WINDOWS SYNC MIGRATION MODE *****");

            await ServiceLocator.Current.GetInstance<ISyncMigrationModeServiceManager>().StartServices();

            migrationService.StartMigration();

            return; // abort remaining app start
        }

        // The drive is mounted before the forced offline sync policy is applied to folders and
        // before the COM server starts.
        await InitFuse();
        await InitForcedOfflineSyncService();
        COMServer.Start();

        // Copied only when the setting exists; otherwise Globals keeps its current value.
        if (SettingsProvider.TryGetValue("IsWopiCoEditingEnabled", out bool isWopiCoEditingEnabled))
        {
            Globals.IsWopiCoEditingEnabled = isWopiCoEditingEnabled;
        }

        AppStateService.StartServices();

        CopyDmLinkDownExpirationSettingToUser();

        // Apply the BetaFeatures settings if previously enabled and now admin has disabled it.
        await BetaFeaturesService.ApplyUpdatedAdminSettingIfNeeded();
        Logger.Info($@"{LogTag} Current value of BetaFeaturesEnabledByUser: {BetaFeaturesService.IsBetaFeaturesEnabledByUser()}," +
            $@" BetaFeaturesEnabledByAdmin: {BetaFeaturesService.IsBetaFeaturesEnabledByAdmin()}");

        // Quota state is computed from the signed-in user each time a session starts.
        UpdateHardQuotaState(identityService.AppUser);

        await PerformConnectorSsoTasksOnLogin();

        // Folder redirection runs in the background; login does not wait for it.
        KnownFolderService.RedirectConfiguredFolders().Forget();

        // The migration service is started last, after every other startup step.
        migrationService.Start();
    }

    /// <summary>
    /// Applies the GPO cache size limit and loads the drive when it is not yet mounted. A failure
    /// is reported once with its own wrapper and again through HandleDriveMountFailure, and is not
    /// rethrown, so login startup continues.
    /// </summary>
    private async Task InitFuse()
    {
        try
        {
            // The cache size comes from GPO in megabytes and is converted to bytes; when no policy
            // is set the capacity is left unchanged.
            if (GpoService.CacheSizeInMB != null)
            {
                ContentCacheCapacity.MaxDiskBytes = Bytes.FromMB((long)GpoService.CacheSizeInMB);
            }

            // An already-mounted drive fires neither the mount-started event nor the mounted
            // message.
            if (!FuseProvider.IsMounted())
            {
                OnDriveMountStared();
                await FuseProvider.LoadAsync();
                OnDriveMountCompleted();
            }
        }
        catch (Exception e)
        {
            reportingService.HandledException(new Exception("Failed to initialize fuse provider", e));
            HandleDriveMountFailure(e);
        }
    }

    private async Task InitForcedOfflineSyncService()
    {
        await ForcedSyncDecider.ApplyPolicyToFolders();
    }

    private void UpdateHardQuotaState(User user)
    {
        // The decider judges the user object and the result is stored on the quota service.
        HardQuotaService.UserIsOverQuota = UserOverQuotaDecider.HardQuotaExceeded(user);
    }

    private void RegisterMessageListeners()
    {
        Messenger.Register<OpenFileExplorerMessage>(this, HandleOpenFileExplorerMessage);
    }

    /// <summary>
    /// Returns a task that completes once the queue has no runnable actions.
    /// </summary>
    private Task EnsurePendingActionsComplete()
    {
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        // Subscribes before checking the current state, so a change between the check and the
        // subscription is not missed; TrySetResult lets both paths try to complete without
        // throwing.
        ActionQueue.StateChanged += (sender, queueState) =>
        {
            if (!queueState.HasFlag(QueueState.HasRunnableActions))
            {
                tcs.TrySetResult(true);
            }
        };

        // An already drained queue completes the task at once.
        if (!ActionQueue.State.HasFlag(QueueState.HasRunnableActions))
        {
            tcs.TrySetResult(true);
        }

        return tcs.Task;
    }

    /// <summary>
    /// Sends the failure reason and mount point to listeners, then logs and reports the failure
    /// with the same text.
    /// </summary>
    private void HandleDriveMountFailure(Exception e)
    {
        var driveMountFailure = GetDriveMountFailureReason(e);
        Messenger.Send(new DriveMountFailureMessage(driveMountFailure, GetMountPointOrDefault()));
        var logMessage = $"Failed to mount the FUSE drive, reason: {driveMountFailure}, message: {e.Message}";
        Logger.Error(e, logMessage);
        reportingService.HandledException(new Exception(logMessage, e));
    }

    /// <summary>
    /// Only DriveMountException carries a specific reason; any other exception maps to Unknown.
    /// </summary>
    private DriveMountFailureReason GetDriveMountFailureReason(Exception e)
    {
        if (e is DriveMountException driveMountException)
        {
            return driveMountException.FailureReason;
        }

        return DriveMountFailureReason.Unknown;
    }

    /// <summary>
    /// Falls back to "S:" when the provider throws while reading the mount point; the error is
    /// logged.
    /// </summary>
    private string GetMountPointOrDefault(string defaultMountPoint = "S:")
    {
        try
        {
            var mountPointPath = FuseProvider.GetCurrentMountPoint();
            return mountPointPath.ToString();
        }
        catch (Exception e)
        {
            Logger.Error(e, e.Message);
        }

        return defaultMountPoint;
    }

    /// <summary>
    /// Does nothing without a signed-in user or a provider. Otherwise it opens Explorer at the
    /// first GPO mount point if one is configured, or at the current mount point; errors are only
    /// logged.
    /// </summary>
    private void HandleOpenFileExplorerMessage(OpenFileExplorerMessage msg)
    {
        try
        {
            if (identityService.AppUser == null || FuseProvider == null)
            {
                return;
            }

            var mounts = GpoService.MountPoints;
            var path = mounts.Count > 0 ? mounts[0].MountPointPath : FuseProvider.GetCurrentMountPoint();
            // UseShellExecute with the "open" verb lets the shell open the folder path in
            // Explorer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path.ToString(),
                UseShellExecute = true,
                Verb = "open"
            });
        }
        catch (Exception e)
        {
            Logger.Error(e, "HandleOpenFileExplorerMessage");
        }
    }

    private void HandleCredentialStatusMessage(CredentialStatusMessage message)
    {
        // Only failed credentials for the MeldaRix provider trigger auth failure handling. The
        // flag stops repeated messages from starting parallel handling until the next session is
        // created.
        if (message?.Status == CredentialStatus.Failed &&
            message.ResourceUri.IsMeldaRixProvider())
        {
            if (isHandlingAuthFailure)
            {
                return;
            }

            isHandlingAuthFailure = true;

            HandleAuthFailure().Forget();
        }
    }

    /// <summary>
    /// Raised only from InitFuse, just before a load is attempted.
    /// </summary>
    private void OnDriveMountStared()
    {
        DriveMountStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the mounted message and then the group policy analytics.
    /// </summary>
    private void OnDriveMountCompleted()
    {
        Messenger.Send(new DriveMountedMessage());
        SendDriveMountGA();
    }

    /// <summary>
    /// Reports the group policies in force once the drive is mounted.
    /// </summary>
    private void SendDriveMountGA()
    {
        var gpoEvents = AnalyticsService.Events.Gpo;
        if (GpoService.Account != null)
        {
            AnalyticsService.SendTrackEvent(gpoEvents.Account);
        }
        if (GpoService.CacheSizeInMB != null)
        {
            AnalyticsService.SendTrackEvent(gpoEvents.CacheSize);
        }
        if (!string.IsNullOrEmpty(GpoService.CacheLocation))
        {
            AnalyticsService.SendTrackEvent(gpoEvents.CacheLocation);
        }
        // Sent only when the nullable policy has a value; the event carries that true or false
        // value.
        if (GpoService.ClearCacheOnLogout is bool clearCacheOnLogout)
        {
            AnalyticsService.SendTrackEvent(gpoEvents.ClearCacheOnLogout(clearCacheOnLogout));
        }
        if (GpoService.MountPoints.Count > 0)
        {
            AnalyticsService.SendTrackEvent(gpoEvents.MountPoints);
        }
    }

    /// <summary>
    /// Clears both flags whatever the result, so a new login or new failure handling is allowed
    /// again.
    /// </summary>
    private void OnSessionCreated(object sender, CreateSessionFinishedEventArgs eventArgs)
    {
        isAuthenticating = false;
        isHandlingAuthFailure = false;
        if (eventArgs.IsSessionCreated)
        {
            try
            {
                // Initialization is not awaited, so LoginFinished fires before it completes; the
                // catch sees only exceptions thrown before its first await.
                HandleLoginSuccess().Forget();
                OnLoginFinished(true);
            }
            catch (Exception e)
            {
                reportingService.HandledException(new Exception("Initialization failed", e), true);
            }
        }
        else
        {
            // On failure the status host is cleared as well as the login flag.
            isLoggedIn = false;
            OnLoginFinished(false);
            // Reset Windows Client's CurrentHost when log out
            ConnectionService.CurrentHost = null;
        }
    }

    private void OnSessionDeleted(object sender, bool isSessionDeleted)
    {
        OnLogoutFinished();
    }

    /// <summary>
    /// Credential status is listened to only after a successful login, so failures reported before
    /// sign-in do not trigger auth failure handling.
    /// </summary>
    private void OnLoginFinished(bool success)
    {
        if (success)
        {
            Messenger.Register<CredentialStatusMessage>(this, HandleCredentialStatusMessage);
        }

        LoginFinished?.Invoke(this, success);
    }

    /// <summary>
    /// Stops credential listening, unloads connector SSO and restores known folders before
    /// listeners hear that logout finished.
    /// </summary>
    private void OnLogoutFinished()
    {
        Messenger.Unregister<CredentialStatusMessage>(this, HandleCredentialStatusMessage);
        PerformConnectorSsoTasksOnLogout();
        KnownFolderService.RestoreConfiguredFoldersToPreviousPaths();
        LogoutFinished?.Invoke(this, EventArgs.Empty);
    }

    private void PerformConnectorSsoTasksOnLogout()
    {
        ConnectorSsoAuthService.Unload();
    }

    /// <summary>
    /// Connector configuration is awaited, but VDA connector authentication runs in the background.
    /// </summary>
    private async Task PerformConnectorSsoTasksOnLogin()
    {
        Logger.Info($"{LogTag} PerformConnectorSsoTasksOnLogin");
        await ConnectorSsoAuthService.Load();
        ConnectorSsoAuthService.AuthenticateConnectorsForVda().Forget();
    }

    private void OnRemoteWipeFinished(object sender, EventArgs e)
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            MessageWindow appInfoMsg = new MessageWindow(AppResources.RemoteWipeOccurred)
            {
                HasCancelButton = false
            };

            appInfoMsg.Show();
        });
    }

    /// <summary>
    /// Completes e.IsRestarting with the login state first, telling the wipe service whether a
    /// RemoteWipe logout follows; that logout happens only when logged in.
    /// </summary>
    private async void OnRemoteWipeStarted(object sender, RemoteWipeService.RemoteWipeStartedEventArgs e)
    {
        e.IsRestarting.TrySetResult(isLoggedIn);
        if (isLoggedIn)
        {
            await Logout(Cbfs.Auth.Logout.LogoutReason.RemoteWipe);
        }
    }

    private async Task ExecuteExitCommand()
    {
        await Exit();
    }

    private void ExecuteAuthErrorWindowResetCommand()
    {
        authErrorMessageWindow = null;
    }

    /// <summary>
    /// Runs the one-time shutdown, then on the UI thread closes the main window if there is one, or
    /// shuts the application down.
    /// </summary>
    private async Task Exit()
    {
        await HandleExitRequestAsync();
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Close();
            }
            else
            {
                Application.Current.Shutdown();
            }
        });
    }

    // Moves the DM link expiration setting that needs to be migrated from the app directory to user settings
    private void CopyDmLinkDownExpirationSettingToUser()
    {
        ILocalUser user = identityService.LocalUser;
        // Does nothing when the setting is missing. Otherwise the value moves to the local user,
        // and it is removed and saved so the move happens only once.
        if (!SettingsProvider.TryGetValue("LinkDownloadExpiration", out int savedDmLinkDownExpirationDays))
        {
            return;
        }

        user.Send_Expiration = savedDmLinkDownExpirationDays;
        // setting remover from JSon file. value saved in user settings anyway and removed once set.
        SettingsProvider.Remove("LinkDownloadExpiration");
        SettingsProvider.Save();
    }

    /// <summary>
    /// Forces a vacuum when /vacuumdb is on the command line; the task is stored so
    /// HandleLoginSuccess can wait for it.
    /// </summary>
    private void StartDbVacuumIfNeeded()
    {
        bool userIdentifiedViaArgs = Environment.GetCommandLineArgs().Any(arg => arg == "/vacuumdb");

        dbVacuumTask = new VacuumDatabasesWindow(VacuumDatabasesViewModel)
            .VacuumDbIfNeededAsync(userIdentifiedViaArgs);
    }

    /// <summary>
    /// A null task means no vacuum was started or it has already been awaited.
    /// </summary>
    private async Task EnsureDbVacuumFinished()
    {
        if (dbVacuumTask == null)
        {
            // Not started or the task is already awaited.
            return;
        }

        try
        {
            // The task is cleared only on success; if it throws, the error is logged and the field
            // keeps the faulted task.
            await dbVacuumTask;
            dbVacuumTask = null;
        }
        catch (Exception e)
        {
            Logger.Error($"{LogTag} error in vacuuming: {e}");
        }
    }

    /// <summary>
    /// No open files means exit without asking; otherwise the modal dialog's answer decides.
    /// </summary>
    private bool CanExit()
    {
        if (RunningFiles.GetCurrentOpenFiles().Count == 0)
        {
            return true;
        }

        var dialog = new ExitConfirmationDialog();
        dialog.ShowDialog();
        return dialog.CanExit;
    }

    private void SystemEvents_TimeChanged(object sender, EventArgs e)
    {
        // Clears .NET's cached time zone data so later local-time conversions use the new system
        // settings.
        TimeZoneInfo.ClearCachedData();
    }

    /// <summary>
    /// Shutdown helper: logs a failure under the step name and swallows it, so the next step still
    /// runs.
    /// </summary>
    private void Execute(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Logger.Error(e, $"{LogTag} Shutdown - {name} failed");
        }
    }

    /// <summary>
    /// Async form of the shutdown helper; the awaited task's exception is logged under the step
    /// name and not rethrown.
    /// </summary>
    private async Task Execute(string name, Func<Task> asyncAction)
    {
        try
        {
            await asyncAction();
        }
        catch (Exception e)
        {
            Logger.Error(e, $"{LogTag} Shutdown - {name} failed");
        }
    }
}
