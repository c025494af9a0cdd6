using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Ioc;
using Hardcodet.Wpf.TaskbarNotification;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Cbfs.Services.NameMigration;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Notifications;
using MeldaRix.Client.Windows.Ui.Properties;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.OSIntegration;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.WebView2;
using System;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using AppLifecycle = MeldaRix.Client.Windows.Cbfs.AppLifecycle;

namespace MeldaRix.Client.Windows.Ui
{
    public partial class App : Application, AppLifecycle.IAppEventNotifier
    {
        private static readonly string LogTag = "[App]";
        /// <summary>
        /// Used only for a "/restart" launch, which may wait this long for a previous instance to
        /// exit.
        /// </summary>
        private const int CheckInstanceRunningTimeoutInMs = 5000;
        private readonly Semaphore singleInstanceWatcher;
        private ISfWindowsApp currentApp;
        private bool isFirstInstance;
        private bool preventStartup;
        private TaskbarIcon notifyIcon;
        private IReportingService reportingService;
        /// <summary>
        /// These services resolve on first use. A null result is not cached, so a later access
        /// tries again once the container exists. VersionHelper has no null-conditional and throws
        /// if the locator is not set up yet.
        /// </summary>
        private IReportingService ReportingService => reportingService ?? (reportingService = Ioc.ServiceLocator?.GetInstance<IReportingService>());
        private IEnvironmentHelper envHelper;
        private IEnvironmentHelper EnvHelper => envHelper ?? (envHelper = Ioc.ServiceLocator?.GetInstance<IEnvironmentHelper>());
        private ILogger logger;
        private ILogger Logger => logger ?? (logger = Ioc.ServiceLocator?.GetInstance<ILogger>());
        private IVersionHelper versionHelper;
        private IVersionHelper VersionHelper => versionHelper ?? (versionHelper = Ioc.ServiceLocator.GetInstance<IVersionHelper>());
        private COM.ICOMServer comServer;
        private COM.ICOMServer COMServer => comServer ?? (comServer = Ioc.ServiceLocator?.GetInstance<COM.ICOMServer>());

        public App()
        {
            var args = Environment.GetCommandLineArgs();
            //We need to shut down the process and start a new one for a number of reasons, the most important of which is to get the correct bitness chosen for CBFS 32-on-64 bit
            if (args.Any(a => a.Equals("/fork", StringComparison.OrdinalIgnoreCase)))
            {
                Current.Shutdown();
                // The child is started with "/forked", not "/fork", so it does not fork again.
                // This process returns before creating the single-instance semaphore, so the child
                // can still become the first instance.
                StartNewProcess();
                return;
            }

            if (args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)))
            {
                var shouldLaunch = MeldaRixRegistryWrapper.ShouldLaunchOnStartup();

                if (!shouldLaunch)
                {
                    // Exits before the single-instance semaphore is created, so a declined
                    // autostart never holds the instance name.
                    Current.Shutdown();
                    return;
                }
            }

            // enable TLS 1.2 for outgoing connections
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            //turn off Nagle's algorithm and the Expect 100 continue flag
            //we ran some performance tests with both options off, and it didn't seem to change the performance significantly so we have left them off
            ServicePointManager.DefaultConnectionLimit = 64;
            // These are process-wide defaults and apply only to ServicePoint objects created after
            // this point. They must run before any service sends a request.
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            // These handlers are attached before the instance check, so a second instance still
            // gets Exit. App_Exit guards with isFirstInstance and null checks because such a
            // process never builds the container.
            Exit += this.App_Exit;
            SessionEnding += this.App_SessionEnding;
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // If we're running from VS, the process will have a name appended from the VS debugger.
            // This will cause the instance lock to fail, so we will set a default name for the mutex
            // that will be overridden when we're doing release builds
            string executableName = Assembly.GetExecutingAssembly().GetName().Name;

            // The semaphore is never waited on or released; only its existence under this name
            // matters. The first process to create it gets isFirstInstance true, and keeping the
            // handle in a field keeps the named object alive until this process exits, so later
            // launches see isFirstInstance false.
            singleInstanceWatcher = Debugger.IsAttached ? new Semaphore(0, 1, executableName.Replace("vshost.exe", "exe"), out isFirstInstance ) : new Semaphore(0, 1, executableName, out isFirstInstance);

            //if we were launched by an installer don't exit if we can't acquire the named
            //mutex immediately, instead wait until we can acquire the mutex during CheckInstanceRunningTimeoutInMs
            if (args.Any(a => a.Equals("/restart", StringComparison.OrdinalIgnoreCase)))
            {
                var stopWatch = Stopwatch.StartNew();

                // Our own handle is disposed before each retry because it would keep the named
                // semaphore alive, and isFirstInstance could then never become true. Retries run
                // every 30 ms for up to 5000 ms, about 166 attempts. On timeout the handle stays
                // disposed and isFirstInstance stays false, so the code below shuts this process
                // down.
                while (!isFirstInstance)
                {
                    singleInstanceWatcher?.Dispose();

                    if (stopWatch.ElapsedMilliseconds >= CheckInstanceRunningTimeoutInMs) { break; }

                    singleInstanceWatcher = Debugger.IsAttached ? new Semaphore(0, 1, executableName.Replace("vshost.exe", "exe"), out isFirstInstance ) : new Semaphore(0, 1, executableName, out isFirstInstance);
                    Thread.Sleep(30);
                }
                stopWatch.Stop();
            }

            if (!isFirstInstance)
            {
                // Shut down another instance of the app that may be trying to run,
                // this will primarily protect against an upgrade installer trying to update
                // the current binaries that this instance is running from
                Current.Shutdown();
            }
            else
            {
                // The application ends when its main window, the hidden MainWindow that OnStartup
                // creates, closes: the tray's Exit closes it. Other windows may stay open or hidden.
                ShutdownMode = ShutdownMode.OnMainWindowClose;

                // InitApp builds the container, so it must run before anything below that resolves
                // services through ServiceLocator or Ioc.
                InitApp();

                // This blocks on the package install. GetResult rethrows any install failure out
                // of the constructor, so startup aborts.
                InstallSparsePackageIfNecessary();

                
                // Only an explicit false disables the application.
                if (ServiceLocator.Current.GetInstance<IGpoService>().EnableApplication == false)
                {
                    Logger?.Info("Application disabled by GPO, shutting down");
                    Current.Shutdown();
                    return;
                }

                if (!FrameworkCompatibilityHelper.IsCompatible(Logger))
                {
                    Logger.Info("Incompatible .NET Framework. Prompting user and shutting down.");
                    // OnStartup checks this flag and returns before creating the tray icon or
                    // starting login.
                    preventStartup = true;
                    Clipboard.SetText("https://github.com/Microsoft/dotnet/blob/master/releases/net471/KnownIssues/510901-BCL%20Apps%20targeting%20.NET-4.6.1%20that%20use%20.NET%20Standard%20libraries%20might%20be%20broken%20when%20running%20on%20.NET%204.7.1.md");
                    MessageBox.Show(string.Format(AppResources.Message_IncompatibleDotNetVersion, "https://github.com/Microsoft/dotnet/blob/master/releases/net471/KnownIssues/510901-BCL%20Apps%20targeting%20.NET-4.6.1%20that%20use%20.NET%20Standard%20libraries%20might%20be%20broken%20when%20running%20on%20.NET%204.7.1.md"), Globals.AppTitle ?? "", MessageBoxButton.OK);
                    Current.Shutdown();
                    return;
                }

                // Tell Windows Internet Explorer to use the latest rendering engine available on the machine.
                // This uses the WebBrowser control until we are able to replace it with WebView2.
                Ioc.ServiceLocator.GetInstance<IMeldaRixRegistryWrapper>().SetIEBrowserEmulation("MeldaRix.exe", 11001);

                // This must be set before any view model reads localized strings.
                ViewModelResources.Current = new ClientAppResources();

                // This runs on the thread pool, and startup does not wait for it.
                ReportStartupEvents();
            }
        }

        /// <summary>
        /// Maps the shared view-model string slots onto this app's resources. Some slots read
        /// differently named entries, for example Bytes reads Size_Bytes and the Toast_ strings
        /// read Notification_ entries.
        /// </summary>
        private class ClientAppResources : ViewModelResources
        {
            public override string Page_Queue_DownloadInProgress => AppResources.Page_Queue_DownloadInProgress;
            public override string Page_Queue_UploadInProgress => AppResources.Page_Queue_UploadInProgress;
            public override string Page_Queue_WaitingInProgress => AppResources.Page_Queue_WaitingInProgress;
            public override string Page_Queue_Waiting => AppResources.Page_Queue_Waiting;
            public override string ErrorTransferringItem => AppResources.ErrorTransferringItem;
            public override string Folder_FileBox => AppResources.Folder_FileBox;
            public override string Toast_ItemDeletedSuccessfully => AppResources.Notification_ItemDeletedSuccessfully;
            public override string Toast_ItemsDeletedSuccessfully => AppResources.Notification_ItemsDeletedSuccessfully;
            public override string Page_Settings_StorageUsed => AppResources.Page_Settings_StorageUsed;
            public override string Page_Settings_OfflineFileSize => AppResources.Page_Settings_OfflineFileSize;
            public override string Bytes => AppResources.Size_Bytes;
            public override string Kilobytes => AppResources.Size_Kilobytes;
            public override string Megabytes => AppResources.Size_Megabytes;
            public override string Gigabytes => AppResources.Size_Gigabytes;
            public override string Terabytes => AppResources.Size_Terabytes;
            public override string Petabytes => AppResources.Size_Petabytes;
            public override string Exabytes => AppResources.Size_Exabytes;
            public override string Zettabytes => AppResources.Size_Zettabytes;
            public override string Yottabytes => AppResources.Size_Yottabytes;
            public override string FileLockStatus_CheckedOutByCurrentUser => AppResources.FileLockStatus_CheckedOutByCurrentUser;
            public override string FileLockStatus_CheckedOutByOther => AppResources.FileLockStatus_CheckedOutByOther;
            public override string FailedToExecuteAction => AppResources.FailedToExecuteAction;
            public override string AppBlocked => AppResources.AppBlocked;
            public override string AuthenticationError => AppResources.AuthenticationError;
            public override string InvalidAuthenticationToken => AppResources.InvalidAuthenticationToken;
            public override string ClientUser => AppResources.ClientUser;
            public override string FileLockStatus_Coauth => AppResources.FileLockStatus_Coauth;
            public override string QueueError_Retrying => AppResources.QueueError_Retrying;
            public override string QueueError_RetryingWhenOnline => AppResources.QueueError_RetryingWhenOnline;
            public override string UploadError_FileCheckedOut => AppResources.UploadError_FileCheckedOut;
            public override string UploadError_FileExists => AppResources.UploadError_FileExists;
            public override string UploadError_NotAllowed => AppResources.UploadError_NotAllowed;
            public override string UploadError_NotFound => AppResources.UploadError_NotFound;
            public override string PersonalCloud => AppResources.PersonalCloud;
            public override string Workflows_AwaitingYourApproval => AppResources.Workflows_AwaitingYourApproval;
            public override string Workflows_AwaitingYourFeedback => AppResources.Workflows_AwaitingYourFeedback;
            public override string Workflows_WaitingForApproval => AppResources.Workflows_WaitingForApproval;
            public override string Workflows_WaitingForFeedback => AppResources.Workflows_WaitingForFeedback;
            public override string Workflows_OneSubmittedFeedback => AppResources.Workflows_SubmittedFeedback;
            public override string Workflows_InProgressFormat => AppResources.Workflows_InProgressFormat;
            public override string Workflows_ApprovedCountSingular => AppResources.Workflows_ApprovedCountSingular;
            public override string Workflows_ApprovedCountPlural => AppResources.Workflows_ApprovedCountPlural;
            public override string Workflows_OneApproved => AppResources.Workflows_OneApproved;
            public override string Workflows_RejectedBy => AppResources.Workflows_RejectedBy;
            public override string Workflows_Rejected => AppResources.Workflows_Rejected;
            public override string Workflows_Cancelled => AppResources.Workflows_Cancelled;
            public override string Workflows_ParticipantSummary => AppResources.Workflows_ParticipantSummary;
            public override string Workflows_InProgress => AppResources.Workflows_InProgress;
            public override string Workflows_FeedbackSubmitted => AppResources.Workflows_FeedbackSubmitted;
            public override string Workflows_FeedbackEnded => AppResources.Workflows_FeedbackEnded;
            public override string Workflows_FeedbackCountSingular => AppResources.Workflows_FeedbackCountSingular;
            public override string Workflows_FeedbackCountPlural => AppResources.Workflows_FeedbackCountPlural;
            public override string Workflows_RequestedChanges => AppResources.Workflows_RequestedChanges;
        }

        private void InstallSparsePackageIfNecessary()
        {
            IPackageManagerService packageManagerService = ServiceLocator.Current.GetInstance<IPackageManagerService>();
            if (!packageManagerService.IsPackageInstalled())
            {
                packageManagerService.InstallPackage().GetAwaiter().GetResult();
            }
        }
        
        /// <summary>
        /// UseShellExecute is false so the exact executable path of this process is launched, with
        /// the current working directory passed on.
        /// </summary>
        private void StartNewProcess()
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                var processStartInfo = new ProcessStartInfo()
                {
                    FileName = currentProcess.MainModule.FileName,
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false,
                    Arguments = "/forked"
                };

                Process.Start(processStartInfo);
            }
        }

        private void InitApp()
        {
            // Attempt to migrate from the old app data folders to the new one.
            // This needs to be run before the container build so that if this
            // function fails, the app can shut down before wiring up the rest of
            // the dependencies.
            var appDataMigration = new AppDataMigrationService(new FileSystem(), new LoggerStub());
            // LoggerStub is needed because no real logger exists before Ioc.Setup. Its messages
            // are queued and replayed after the container is built.
            appDataMigration.MigrateFoldersIfNecessary(new string[]{"Citrix", "MeldaRix", "Citrix Files", "MeldaRix for Windows"});

            Ioc.Setup(this);

            // Capture any log messages that were queued before the logger was registered
            appDataMigration.LogQueuedMessages(Ioc.ServiceLocator.GetInstance<ILogger>());

            // Evaluate the initial connection state
            Ioc.ServiceLocator.GetInstance<IConnectionService>().EvaluateConnectionState();

            // Kept for OnStartup and StartAuth, which run after the constructor.
            currentApp = ServiceLocator.Current.GetInstance<ISfWindowsApp>();
            
            Ioc.ServiceLocator.GetInstance<GlobalMessageListener>().RegisterMessageListeners();
            Ioc.ServiceLocator.GetInstance<UserNotificationListener>().RegisterListeners();
            Ioc.ServiceLocator.GetInstance<IUserConnectionService>().Initialize();

            Ioc.ServiceLocator.GetInstance<IAppStateMaintainer>().Start();

            Ioc.ServiceLocator.GetInstance<ILoginReminder>().Start();

            Logger.Info($"{LogTag} RELEASE Version - {Globals.InformationalVersionNumber}");

            Logger.Info($"{LogTag} OS Name: {EnvHelper.GetOSName()}, Version: {VersionHelper.GetOSVersion()}");

            Logger.Info($"{LogTag} Language: {System.Globalization.CultureInfo.CurrentUICulture}");

            // This blocks the UI thread until the migration finishes. The migration's own await
            // uses ConfigureAwait(false), so its continuation does not need this blocked thread.
            if (!MigrateContentCacheIfNeeded().GetAwaiter().GetResult())
            {
                // There's no advantage to staying open if the migration fails.
                // Shutting down the app is safer than continuing with a possibly-corrupt file name cache.
                // Shutdown runs here, on the UI thread, so OnStartup is skipped.
                Current.Shutdown();
            }

            Logger.Info($"{LogTag} Starting to clear cached data for WebView2");
            // The WebView2 cache is cleared on every start of the first instance.
            Ioc.ServiceLocator.GetInstance<IWebView2Service>().ClearData();
            Logger.Info($"{LogTag} Cleared the cached data for WebView2");
        }

        private void ReportStartupEvents()
        {
            Task.Run(() =>
            {
                SetEnvironmentMetadata();
                SetDotNetVersionMetadata();
            }).Forget();
        }

        private void SetEnvironmentMetadata()
        {
            EnvironmentType environmentType;
            string environmentVersion;

            // On a XenApp session the VDA version is reported. Otherwise the OS version is
            // reported.
            if (RuntimeEnvironment.IsXenApp)
            {
                environmentType = EnvironmentType.Vda;
                environmentVersion = EnvHelper.GetVdaVersion();
            }
            else
            {
                environmentType = EnvironmentType.Desktop;
                environmentVersion = VersionHelper.GetOSVersion().ToString();
            }

            ReportingService.SetMetadataForSession(
                EventPropertyName.Environment,
                environmentType.ReadName()
            );
            ReportingService.SetMetadataForSession(
                EventPropertyName.EnvironmentVersion,
                environmentVersion
            );
            ReportingService.SetMetadataForSession(
                EventPropertyName.PlatformArchitecture,
                Globals.PlatformArchitecture
            );
        }

        private void SetDotNetVersionMetadata()
        {
            ReportingService.SetMetadataForSession(
                EventPropertyName.DotNetVersion,
                VersionHelper.DotNetVersion.ToString()
            );
        }

        /// <summary>
        /// Failures are logged and false is returned instead of rethrowing, so the exception does
        /// not escape InitApp. The catch may run on a pool thread, where Shutdown would throw.
        /// </summary>
        private async Task<bool> MigrateContentCacheIfNeeded()
        {
            try
            {
                await Ioc.ServiceLocator.GetInstance<IContentCacheMigrationHelper>().RunMigrationIfNeeded().ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{LogTag} Error during content-cache migration.");
                return false;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set when the .NET compatibility check failed in the constructor. Nothing here runs
            // in that case.
            if (preventStartup) { return; }

            // Events reported during startup carry the "AppStartup" request id until this scope is
            // disposed.
            using (ReportingService.PushRequestId("AppStartup"))
            {
                // Only the process that created the single-instance semaphore sets up the tray and
                // login. Other instances are already shutting down.
                if (isFirstInstance)
                {
                    ApplicationLaunching?.Invoke(this, e);

                    InitializeTrayIcon();

                    // InitializeTrayIcon must have assigned the icon, since everything below
                    // depends on it.
                    Constraint.NotNull(notifyIcon, nameof(notifyIcon));
                    var ioc = Ioc.ServiceLocator;
                    var taskbarIconHelper = new TaskbarIconHelper(notifyIcon);
                    var notificationManager = new NotificationManagerWrapper(
                        Ioc.DispatcherService,
                        ioc.GetInstance<IReadOnlyFlagRegistry<string>>(),
                        taskbarIconHelper,
                        ioc.GetInstance<ILogger>()
                    );
                    // The notification manager depends on the tray icon, which only exists after
                    // InitializeTrayIcon. That is why it is registered here and not during
                    // Ioc.Setup.
                    ioc.Register<INotificationManagerWrapper>(() => notificationManager, true);
                    notificationManager.ClearNotifications();

                    // A process launched by a toast activation shuts down here even though it
                    // holds the single-instance semaphore.
                    if (notificationManager.WasCurrentProcessToastActivated())
                    {
                        Logger?.Info("Application activated by toast notification, shutting down");
                        Current.Shutdown();
                        return;
                    }
                    notificationManager.ListenForActivation();

                    // Inject dependencies
                    notifyIcon.DataContext = new NotifyIconViewModel(
                        ioc.GetInstance<IAppService>(),
                        Ioc.Messenger,
                        currentApp,
                        Ioc.DispatcherService,
                        taskbarIconHelper,
                        ioc.GetInstance<ILoginService>(),
                        ioc.GetInstance<IConflictDetectionService>(),
                        ioc.GetInstance<IFailedActionService>(),
                        ioc.GetInstance<IIdentityService>(),
                        ioc.GetInstance<IFeaturePermissionService>(),
                        ioc.GetInstance<IConnectionChangeHandler>(),
                        notificationManager,
                        ioc.GetInstance<IEndOfLifeClientService>(),
                        ioc.GetInstance<SettingsViewModel>() as SfWindowsSettingsViewModel
                    );

                    // When we receive a remote action, we need to open this window so initialize it now.
                    // It is created here, hidden, as the application's main window (no StartupUri).
                    var mainWindow = new MainWindow();
                    MainWindow = mainWindow;
                    mainWindow.Init(
                        ioc.GetInstance<IRemoteActionQueue>(),
                        ioc.GetInstance<ILogger>(),
                        ioc.GetInstance<IKnownFolderService>(), 
                        ioc.GetInstance<IUIDispatcherService>()
                    );
                    // The dashboard's view models (the sync status one comes with the dashboard) follow
                    // the app's sign-in from their constructors, so they are made before it starts.
                    ioc.GetInstance<DashboardViewModel>();
                    ioc.GetInstance<TransfersViewModel>();

                    // When a proxy login is needed, login starts only from ProxyAuthCompleted. If
                    // that event never fires, StartAuth is never called.
                    if (ConnectionService.RequireProxyAuth)
                    {
                        // Proxy login is handled in a separate window
                        Logger.Info($"{LogTag} Proxy authentication required");
                        var proxyAuthWindow = new ProxyAuthWindow(ConnectionService.ProxyServerHost);
                        proxyAuthWindow.ProxyAuthCompleted += ProxyAuthCompleted;
                        proxyAuthWindow.Show();
                    }
                    else
                    {
                        StartAuth();
                    }
                }
            }
        }

        private void ProxyAuthCompleted(object sender, EventArgs eventArgs)
        {
            StartAuth();
        }

        /// <summary>
        /// The login task is not awaited. OnStartup returns while login continues, and exceptions
        /// from it are not observed here.
        /// </summary>
        private void StartAuth()
        {
            // Login through the web browser is asynchronous
            currentApp.LoginAtAppStartup(RuntimeEnvironment.IsXenApp).ConfigureAwait(false);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            ApplicationActivated?.Invoke(this, e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            ApplicationDeactivated?.Invoke(this, e);
        }

        /// <summary>
        /// A subscriber that sets Cancel on the shared args has that value passed back to Windows
        /// to hold the session end.
        /// </summary>
        private void App_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            var sessionCancelEventArgs = new AppLifecycle.SessionCancelEventArgs();
            SessionIsEnding?.Invoke(sender, sessionCancelEventArgs);
            e.Cancel = sessionCancelEventArgs.Cancel;
        }

        /// <summary>
        /// Listeners are notified before services stop. The log is closed last so the earlier stop
        /// steps can still write to it.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            ApplicationClosing?.Invoke(this, e);

            try
            {
                if (isFirstInstance)
                {
                    ServiceLocator.Current?.GetInstance<IContextMenuService>().Stop();
                    if (ServiceLocator.Current?.IsRegistered<INotificationManagerWrapper>() == true)
                    {
                        ServiceLocator.Current?.GetInstance<INotificationManagerWrapper>().Uninstall();
                    }
                }
                // COMServer resolves lazily and is null if the container was never built, so this
                // is skipped in that case.
                COMServer?.Stop();
                if (Logger is LoggingService logger)
                {
                    logger.CloseLog();
                }
            }
            catch (Exception)
            {
                // In production, if this fails we don't want the app to keep running, but for development we might want to know about it
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ApplicationUnhandledException?.Invoke(ApplicationUnhandledException, new AppLifecycle.ExceptionEventArgs(e.Exception));

            // Reporting is disposed before the cleanup below, so it does not depend on that
            // cleanup succeeding.
            ReportingService?.Dispose();

            // e.Handled is left unset, so the exception still ends the process after this handler.
            // This block only stops the context menu service and closes the log first.
            try
            {
                if (isFirstInstance)
                {
                    ServiceLocator.Current?.GetInstance<IContextMenuService>().Stop();
                }
                if (Logger is LoggingService logger)
                {
                    logger.CloseLog();
                }
            }
            finally
            {
                // In production, we don't want the app to keep running if it's in a bad state, but for development we might want to know about it
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        /// <summary>
        /// These events implement IAppEventNotifier. They are raised from the lifecycle overrides
        /// and handlers above.
        /// </summary>
        public event EventHandler ApplicationActivated;

        public event EventHandler ApplicationClosing;

        public event EventHandler ApplicationDeactivated;

        public event EventHandler ApplicationLaunching;

        public event EventHandler<AppLifecycle.ExceptionEventArgs> ApplicationUnhandledException;

        public event EventHandler<AppLifecycle.SessionCancelEventArgs> SessionIsEnding;

        /// <summary>
        /// If migration mode is enabled, load the tray icon with the migration mode template
        /// that contains the sync migration system tray context menu
        /// </summary>
        private void InitializeTrayIcon()
        {
            if (Ioc.ServiceLocator.GetInstance<ISyncMigrationService>().IsAppRunningInMigrationMode())
            {
                notifyIcon = (TaskbarIcon)FindResource("NotifyIconSyncMigrationMode");
            }
            else
            {
                notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            }
        }
    }
}
