/*
 * Fills a SimpleIoc container with the application's services. RegisterServices maps each
 * interface to its class or to a factory lambda, wraps chosen services as Lazy<T> through
 * RegisterLazy, and points twelve analytics event interfaces at one AnalyticsEventSources through
 * RegisterEvents. It then hands the container to each view-model provider in turn. Nothing is
 * built while this runs: a class registration or factory runs on the first GetInstance for its
 * type and key, and the container keeps that instance, so one object serves every consumer of a
 * key. For the same reason a factory may ask for a service that is registered further down, as
 * long as that registration exists before the first resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Abstractions;
using System.Threading.Tasks;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Ui.FeatureFlags;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// Registers the application's services with the container, then lets each view-model provider
    /// register its view models, in the order given.
    /// </summary>
    public class ServiceRegister
    {
        /// <summary>
        /// This string is both the key of the second IContentCachePathProvider registration and the
        /// subfolder that provider is built with.
        /// GetInstance&lt;IContentCachePathProvider&gt;("rwDiskCache") therefore yields a provider
        /// over a subfolder of that same name, while the unkeyed provider uses "ContentCache".
        /// Editing the constant changes the key and the folder together.
        /// </summary>
        private const string DiskCacheKey = "rwDiskCache";

        /// <summary>
        /// Expects a fresh container. SimpleIoc refuses a second, different factory for a type and
        /// key it already holds, so calling this twice on one container throws partway through.
        /// viewModelProviders must not be null, because the closing foreach walks it; an empty
        /// sequence simply registers no view models.
        /// </summary>
        public void RegisterServices(SimpleIoc ioc, IAppEventNotifier appEventNotifier, IEnumerable<IViewModelProvider> viewModelProviders)
        {
            // The container registers itself, so any class whose constructor takes IServiceLocator
            // receives this same SimpleIoc and can resolve further services from it.
            ioc.Register<IServiceLocator>(() => ioc);
            // ServiceLocator.Current now returns this container, for code that reaches services
            // through the static locator rather than through its constructor. It is set before
            // anything in this method is resolved.
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);
            // Every consumer of IMessenger gets the process-wide default messenger. Messages sent
            // through the injected messenger and through Messenger.Default therefore reach the
            // same recipients.
            ioc.Register<IMessenger>(() => Messenger.Default);
            // FileSystem puts the real disk behind IFileSystem. The container keeps the one
            // instance it builds, and both ContentCachePathProvider and OfflineErrorLogStore
            // receive that instance.
            ioc.Register<IFileSystem>(() => new FileSystem());
            // The type argument is inferred from the lambda, so the notifier is registered as
            // IAppEventNotifier, the parameter's declared type, and not as its runtime class.
            ioc.Register(() => appEventNotifier);
            // Registers Sentry's static hub adapter, which forwards calls to the static SDK. An
            // IHub consumer therefore reports through whatever the SDK itself was set up with.
            ioc.Register<Sentry.IHub>(() => Sentry.Extensibility.HubAdapter.Instance);
            // Registered under TaskScheduler itself, so a consumer that takes a TaskScheduler gets
            // the thread-pool scheduler rather than one bound to the UI thread.
            ioc.Register(() => TaskScheduler.Default);

            // One API client serves both of its interfaces.
            ioc.Register<MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient, MeldaRix.Client.Windows.Ui.Auth.SFWindowsMeldaRixClient>();
            // IMeldaRixClient is resolved through ISfWindowsMeldaRixClient rather than through a
            // class mapping of its own, so both interfaces return the one cached
            // SFWindowsMeldaRixClient. A credential that ConnectorAuthService adds through
            // IMeldaRixClient is therefore held by the same client that consumers of the other
            // interface use.
            ioc.Register<MeldaRix.Api.Client.IMeldaRixClient>(() => ioc.GetInstance<MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient>());
            // The registered type is whatever IOAuthServiceFactory.GetInstance returns, inferred
            // at compile time. The factory itself is registered further down; this works because
            // the lambda runs only on the first resolution, and the object it returns then serves
            // every later request.
            ioc.Register(() => ioc.GetInstance<MeldaRix.Client.Windows.Ui.Auth.IOAuthServiceFactory>().GetInstance());
            // LoggingService serves the API client's ILogger, which ConnectorAuthService and
            // OfflineErrorLogStore both take. A Lazy<ILogger> wrapper for it is registered below.
            ioc.Register<MeldaRix.Api.Client.Logging.ILogger, MeldaRix.Client.Windows.Ui.Services.LoggingService>();
            ioc.Register<MeldaRix.Client.Core.Services.Connection.IUserConnectionService, MeldaRix.Client.Windows.Ui.Services.UserConnectionService>();

            // The drive is at the mount points that group policy names, else the folder MeldaRix in the user's profile; its caches live under the cache root, the content cache in its PartCache folder.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Mount.IMountPointService>(() => new MeldaRix.Client.Windows.Cbfs.Mount.MountPointService(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService>().MountPoints
                .Select(m => m.MountPointPath).DefaultIfEmpty(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MeldaRix"))));
            // Built on first resolution with two PartCache paths, the first under the settings
            // provider's local storage root and the second under the content cache root.
            // ICacheRootPathProvider is registered further down, which is fine because the lambda
            // runs later. If both roots are the same directory, the two paths are equal.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IContentCacheMigrationHelper>(() => new MeldaRix.Client.Windows.Cbfs.Helpers.ContentCacheMigrationHelper(
                System.IO.Path.Combine(ioc.GetInstance<MeldaRix.Client.Services.ISettingsProvider>().LocalStorageRootDirectoryPath, "PartCache"),
                System.IO.Path.Combine(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.ICacheRootPathProvider>().ContentCacheRootPath, "PartCache")));
            // SyncItemsMigrator gets the local directory of the first mount point that the
            // mount-point service returns. First throws InvalidOperationException if that list is
            // empty, and any mount points after the first are ignored here.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncItemsMigrator>(() => new MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncItemsMigrator(
                ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncRootFolderFetcher>(),
                ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Mount.IMountPointService>().GetMountPoints().First().LocalDirectory));
            // The unkeyed provider, built over the "ContentCache" subfolder. Plain
            // GetInstance<IContentCachePathProvider> and constructor injection both receive this
            // one.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(() => NewContentCachePathProvider(ioc, "ContentCache"));
            // A second provider of the same interface, registered under the key "rwDiskCache" and
            // built over a subfolder of that name. The key keeps it from colliding with the
            // unkeyed registration above, and each key gets its own instance.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(() => NewContentCachePathProvider(ioc, DiskCacheKey), DiskCacheKey);

            // The API client.
            ioc.Register<MeldaRix.Api.Client.Requests.Executors.IRequestExecutor, MeldaRix.Client.Windows.Ui.Auth.RequestExecutor>();

            // The shared client core.
            ioc.Register<MeldaRix.Client.Core.Actions.IActionService, MeldaRix.Client.Core.Actions.ActionService>();
            // A concrete class registered as itself. The container builds it through its
            // constructor, resolving each parameter from the registrations made here.
            ioc.Register<MeldaRix.Client.Core.AppConfig>();
            // IAnalyticsService comes from this project's analytics service. The
            // Lazy<IAnalyticsService> registered below resolves to the same cached instance.
            ioc.Register<MeldaRix.Client.Core.Services.Analytics.IAnalyticsService, MeldaRix.Client.Windows.Ui.Services.Analytics.PendoAnalyticsService>();
            ioc.Register<MeldaRix.Client.Core.Services.Connection.IConnectionService, MeldaRix.Client.Windows.Ui.Services.ConnectionService>();
            ioc.Register<MeldaRix.Client.Core.Services.Connection.IDefaultConnectionCapabilities, MeldaRix.Client.Core.Services.Connection.DefaultConnectionCapabilities>();
            ioc.Register<MeldaRix.Client.Core.Services.ErrorReporting.ErrorReportingOptions>();
            ioc.Register<MeldaRix.Client.Core.Services.ErrorReporting.IErrorReportingService, MeldaRix.Client.Windows.Ui.Services.ErrorReportingService>();
            ioc.Register<MeldaRix.Client.Core.Services.IClipboardService, MeldaRix.Client.Windows.Ui.Services.ClipboardService>();
            ioc.Register<MeldaRix.Client.Core.Services.IReportingService, MeldaRix.Client.Windows.Ui.Services.ReportingService>();
            // UIDispatcherService is what ConnectorAuthService uses, through CheckBeginInvokeOnUI,
            // to create its sign-in and error windows on the UI thread.
            ioc.Register<MeldaRix.Client.Core.Services.IUIDispatcherService, MeldaRix.Client.Windows.Ui.Services.UIDispatcherService>();

            // The shared client libraries.
            ioc.Register<MeldaRix.Client.Identity.IEncryptionProvider, MeldaRix.Client.Identity.EncryptionProvider>();
            ioc.Register<MeldaRix.Client.Pendo.IPendoClient, MeldaRix.Client.Pendo.PendoClient>();
            ioc.Register<MeldaRix.Client.SQLite.Helpers.IHashHelper, MeldaRix.Client.SQLite.Helpers.HashHelper>();
            // The database manager is SFWindowsDatabaseManager. ISFWindowsDatabaseManager below is
            // served by casting this very instance, so the two interfaces share one object.
            ioc.Register<MeldaRix.Client.SQLite.Services.IDatabaseManager, MeldaRix.Client.Windows.Ui.Services.SFWindowsDatabaseManager>();
            ioc.Register<MeldaRix.Client.Services.Analytics.IAnalyticsEvents, MeldaRix.Client.Windows.Ui.Services.Analytics.AnalyticsEvents>();
            ioc.Register<MeldaRix.Client.Services.Capabilities.DefaultClientCapabilities>();
            ioc.Register<MeldaRix.Client.Services.Capabilities.ICapabilityService, MeldaRix.Client.Services.Capabilities.CapabilityService>();
            ioc.Register<MeldaRix.Client.Services.IAccountStorageEnforcementService, MeldaRix.Client.Windows.Ui.Services.AccountStorageEnforcement.AccountStorageEnforcementService>();
            ioc.Register<MeldaRix.Client.Services.IAppService, MeldaRix.Client.Services.AppService>();
            ioc.Register<MeldaRix.Client.Services.IAppStateService, MeldaRix.Client.Windows.Ui.Services.AppStateService>();
            ioc.Register<MeldaRix.Client.Services.IDeviceIdProvider, MeldaRix.Client.Windows.Ui.Services.DeviceIdProvider>();
            ioc.Register<MeldaRix.Client.Services.IIdentityService, MeldaRix.Client.Services.IdentityService>();
            ioc.Register<MeldaRix.Client.Services.IPopupLogoutMarker, MeldaRix.Client.Windows.Ui.Services.PopupLogoutMarker>();
            ioc.Register<MeldaRix.Client.Services.IRemoteWipeService, MeldaRix.Client.Services.RemoteWipeService>();
            // SettingsProvider supplies LocalStorageRootDirectoryPath. The factories here derive
            // three paths from it: the first PartCache path, the Recovery folder and the local
            // storage service's root. It is resolved when the first of those is built.
            ioc.Register<MeldaRix.Client.Services.ISettingsProvider, MeldaRix.Client.Windows.Ui.Services.SettingsProvider>();
            ioc.Register<MeldaRix.Client.Services.IViewModelService, MeldaRix.Client.Services.ViewModelService>();
            ioc.Register<MeldaRix.Client.Sync.Services.ICredentialStorageProvider, MeldaRix.Client.Sync.Services.CredentialStorageProvider>();
            ioc.Register<MeldaRix.Client.Sync.Services.ICryptoService, MeldaRix.Client.Windows.Ui.Services.CryptoService>();
            ioc.Register<MeldaRix.Client.Sync.Services.ILocalUserService, MeldaRix.Client.Windows.Ui.Users.RoamingLocalUserService>();
            ioc.Register<MeldaRix.Client.ViewModels.Services.IContactService, MeldaRix.Client.ViewModels.Services.ContactService>();

            // The sync engine and drive.
            ioc.Register<MeldaRix.Client.Windows.COM.ICOMServer, MeldaRix.Client.Windows.COM.COMServer>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.IAuthRegistryWrapper, MeldaRix.Client.Windows.Cbfs.Auth.AuthRegistryWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ILoginService, MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.LoginService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.OIDCAnonymousToken.IOIDCAnonymousTokenClient, MeldaRix.Client.Windows.Ui.Auth.OIDCAuth.OIDCAnonymousTokenClient>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.IOIDCAuthClient, MeldaRix.Client.Windows.Ui.Auth.OIDCAuth.OIDCAuthClient>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.CNS.Cache.IDeltaTokenDatabase, MeldaRix.Client.Windows.Cbfs.CNS.Cache.DeltaTokenDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.CNS.ICnsEventReceiver, MeldaRix.Client.Windows.Cbfs.CNS.CnsEventReceiver>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Capabilities.ICapabilityDatabase, MeldaRix.Client.Windows.Cbfs.Capabilities.CapabilityDatabase>();
            // Files that could not be uploaded are kept in the Recovery folder of the local storage root.
            ioc.Register(() => new MeldaRix.Client.Windows.Cbfs.Configuration.FileRecoveryOptions { RecoveryPath = System.IO.Path.Combine(ioc.GetInstance<MeldaRix.Client.Services.ISettingsProvider>().LocalStorageRootDirectoryPath, "Recovery") });
            // CacheRootPathProvider supplies ContentCacheRootPath to the PartCache helper. It is
            // also handed whole to both ContentCachePathProvider instances.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.ICacheRootPathProvider, MeldaRix.Client.Windows.Ui.Services.CacheRootPathProvider>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.SentryErrorReportingOptions>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Conflict.IConflictDetectionService, MeldaRix.Client.Windows.Cbfs.Conflict.ConflictDetectionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Conflict.IConflictResolutionService, MeldaRix.Client.Windows.Cbfs.Conflict.ConflictResolutionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Conflict.IConflictedFilesDatabase, MeldaRix.Client.Windows.Cbfs.Conflict.ConflictedFilesDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Content.Cache.INonDisposableContentDatabase, MeldaRix.Client.Windows.Cbfs.Content.Cache.NonDisposableContentDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Content.IFileContentService, MeldaRix.Client.Windows.Cbfs.Content.FileContentService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Database.IDbPathProvider, MeldaRix.Client.Windows.Ui.Services.DbPathProvider>();
            // The explicit cast relies on IDatabaseManager being registered to
            // SFWindowsDatabaseManager, as it is above. If that mapping named another class,
            // resolving ISFWindowsDatabaseManager would throw InvalidCastException.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Database.ISFWindowsDatabaseManager>(() => (MeldaRix.Client.Windows.Ui.Services.SFWindowsDatabaseManager)ioc.GetInstance<MeldaRix.Client.SQLite.Services.IDatabaseManager>());
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Database.Vacuum.IDbVacuumService, MeldaRix.Client.Windows.Cbfs.Database.Vacuum.DbVacuumService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IDesktopNativeBffClient, MeldaRix.Client.Windows.Ui.DesktopNativeBff.DesktopNativeBffClient>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IEndOfLifeClient, MeldaRix.Client.Windows.Ui.DesktopNativeBff.EndOfLifeClient>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Diff.ILastKnownRemoteItemService, MeldaRix.Client.Windows.Cbfs.Diff.LastKnownRemoteItemService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems.IRemoteItemDatabase, MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems.RemoteItemDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.ENS.EnsEventReceiver>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.ENS.IEnsSubscriber, MeldaRix.Client.Windows.Cbfs.ENS.EnsSubscriber>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Explorer.IExplorerNotifier, MeldaRix.Client.Windows.Cbfs.Explorer.ExplorerNotifier>();
            // GpoService is resolved when IMountPointService is first built, because that factory
            // reads its MountPoints to choose the drive's paths.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService, MeldaRix.Client.Windows.Cbfs.GPO.GpoService>();
            // Built with new and a parameterless constructor, so the container injects nothing
            // into EnvironmentHelper; it still caches the single instance the lambda returns.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IEnvironmentHelper>(() => new MeldaRix.Client.Windows.Cbfs.Helpers.EnvironmentHelper());
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IFileSystemHelper, MeldaRix.Client.Windows.Cbfs.Helpers.FileSystemHelper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IMeldaRixRegistryWrapper, MeldaRix.Client.Windows.Cbfs.Helpers.MeldaRixRegistryWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IPathHelper, MeldaRix.Client.Windows.Cbfs.Helpers.PathHelper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IProcessHelper, MeldaRix.Client.Windows.Cbfs.Helpers.ProcessHelper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IUpdateServiceRegistryWrapper>(() => new MeldaRix.Client.Windows.Cbfs.Helpers.UpdateServiceRegistryWrapper());
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IVersionHelper, MeldaRix.Client.Windows.Cbfs.Helpers.VersionHelper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.IDownloader, MeldaRix.Client.Windows.Cbfs.Downloader>();
            // The drive's filesystem provider sees only the first mount point's local directory,
            // the same directory SyncItemsMigrator receives. An empty mount-point list makes First
            // throw when either of them is resolved.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.IFilesystemProvider>(() => new MeldaRix.Client.Windows.Cbfs.LocalFolderFilesystemProvider(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Mount.IMountPointService>().GetMountPoints().First().LocalDirectory));
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries.IDirectoryEntryDatabase, MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries.DirectoryEntryDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Local.ILocalItemService, MeldaRix.Client.Windows.Cbfs.Local.LocalItemService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Local.ILocalPathFinder, MeldaRix.Client.Windows.Cbfs.Local.LocalPathFinder>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Local.Items.ILocalItemDatabase, MeldaRix.Client.Windows.Cbfs.Local.Items.LocalItemDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IHardQuotaService, MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.HardQuotaService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IStorageExceededExceptionDecider, MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.StorageExceededExceptionDecider>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Permissions.IFeaturePermissionService, MeldaRix.Client.Windows.Cbfs.Permissions.FeaturePermissionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Permissions.IPermissionService, MeldaRix.Client.Windows.Cbfs.Permissions.PermissionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Refresh.IRefreshService, MeldaRix.Client.Windows.Cbfs.Refresh.RefreshService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.RemoteAction.IFailedActionService, MeldaRix.Client.Windows.Cbfs.RemoteAction.FailedActionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.RemoteAction.IPendingActionDatabase, MeldaRix.Client.Windows.Cbfs.RemoteAction.PendingActionDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue, MeldaRix.Client.Windows.Cbfs.RemoteAction.RemoteActionQueue>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SFHttpClient.ISFHttpClientFactory, MeldaRix.Client.Windows.Ui.BFF.SFHttpClientFactory>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IAppStateMaintainer, MeldaRix.Client.Windows.Cbfs.Services.AppStateMaintainer>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IAppUpdateRequestService, MeldaRix.Client.Windows.Cbfs.Services.AppUpdateRequestService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IConnectionChangeHandler, MeldaRix.Client.Windows.Cbfs.Services.ConnectionChangeHandler>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IEndOfLifeClientService, MeldaRix.Client.Windows.Ui.Services.EndOfLife.EndOfLifeClientService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IExceptionDatabase, MeldaRix.Client.Windows.Cbfs.Services.ExceptionDatabase>();
            // Like EnvironmentHelper and UpdateServiceRegistryWrapper, FilesServiceCommunicator is
            // constructed directly, with nothing from the container.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IFilesServiceCommunicator>(() => new MeldaRix.Client.Windows.Cbfs.Services.FilesServiceCommunicator());
            // InternalActionService is the service that ConnectorAuthService calls to load a
            // connector's root folder, and that it passes to each sign-in window it opens.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IInternalActionService, MeldaRix.Client.Windows.Cbfs.Services.InternalActionService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IItemSearcher, MeldaRix.Client.Windows.Cbfs.Services.ItemSearcher>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IItemService, MeldaRix.Client.Windows.Cbfs.Services.ItemService>();
            // LocalStorageService is built with the settings provider's local storage root, the
            // same root that the Recovery folder and the first PartCache path lie under.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.ILocalStorageService>(() => new MeldaRix.Client.Windows.Cbfs.Services.LocalStorageService(ioc.GetInstance<MeldaRix.Client.Services.ISettingsProvider>().LocalStorageRootDirectoryPath));
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IOakwoodResourceService, MeldaRix.Client.Windows.Cbfs.Services.OakwoodResourceService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IRemoteItemService, MeldaRix.Client.Windows.Cbfs.Services.RemoteItemService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.IRunningFiles, MeldaRix.Client.Windows.Cbfs.Services.RunningFiles>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.IKnownFolderService, MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.KnownFolderService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Sync.IForcedOfflineSyncDecider, MeldaRix.Client.Windows.Cbfs.Sync.ForcedOfflineSyncDecider>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Sync.ISyncService, MeldaRix.Client.Windows.Cbfs.Sync.SyncService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.Database.ISyncMigrationDatabase, MeldaRix.Client.Windows.Cbfs.SyncMigration.Database.SyncMigrationDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.IAncestorBuilder, MeldaRix.Client.Windows.Cbfs.SyncMigration.AncestorBuilder>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.IEligibilityValidatorService, MeldaRix.Client.Windows.Cbfs.SyncMigration.EligibilityValidatorService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncItemInfoProvider, MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncItemInfoProvider>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncMigrationItemService, MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncMigrationItemService>();
            // ISyncRootFolderFetcher is registered after the SyncItemsMigrator factory that asks
            // for it. This order is fine because that factory runs only on first resolution.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncRootFolderFetcher, MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncRootFolderFetcher>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncRootManager, MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncRootManager>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.SyncMigration.ISyncUninstaller, MeldaRix.Client.Windows.Cbfs.SyncMigration.SyncUninstaller>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Transfer.Database.IPendingUploadStateDatabase, MeldaRix.Client.Windows.Cbfs.Transfer.Database.PendingUploadStateDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Transfer.Messages.TransferMessageAggregatorOptions>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Transfer.Services.ISyncTransferQueue, MeldaRix.Client.Windows.Cbfs.Transfer.Services.SyncTransferQueue>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Transfer.Services.ITransferQueue, MeldaRix.Client.Windows.Cbfs.Transfer.Services.TransferQueue>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Transfer.TransferConfig>();
            ioc.Register<MeldaRix.Client.Windows.Models.Converters.IModelConverter, MeldaRix.Client.Windows.Models.Converters.ModelConverter>();
            ioc.Register<MeldaRix.Client.Windows.Util.Clock.IClock, MeldaRix.Client.Windows.Util.Clock.SystemClock>();

            // The application's own services, actions and view models.
            ioc.Register<MeldaRix.Client.Windows.Ui.Auth.IApiCallHeaders, MeldaRix.Client.Windows.Ui.Auth.ApiCallHeaders>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Auth.ICurrentTokenWrapper, MeldaRix.Client.Windows.Ui.Auth.CurrentTokenWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Auth.IMeldaRixClientConfigurationFactory, MeldaRix.Client.Windows.Ui.Auth.MeldaRixClientConfigurationFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Auth.IOAuthServiceFactory, MeldaRix.Client.Windows.Ui.Auth.OAuthServiceFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Auth.ITokenRefresher, MeldaRix.Client.Windows.Ui.Auth.TokenRefresher>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.ICheckinCheckoutActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.CheckinCheckoutActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.IContextMenuActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.ContextMenuActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.IRequestActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.RequestActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.IShareActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.ShareActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.ISyncActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.SyncActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.Factory.ITransferActionFactory, MeldaRix.Client.Windows.Ui.ContextMenu.Factory.TransferActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuActionBlacklist, MeldaRix.Client.Windows.Ui.ContextMenu.HardQuotaActionBlacklist>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuActionHandler, MeldaRix.Client.Windows.Ui.ContextMenu.ContextMenuActionHandler>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuActionService, MeldaRix.Client.Windows.Ui.ContextMenu.ContextMenuActionService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuPermissionService, MeldaRix.Client.Windows.Ui.ContextMenu.ContextMenuPermissionService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuService, MeldaRix.Client.Windows.Ui.ContextMenu.ContextMenuService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.IDashboardItemActionsProvider, MeldaRix.Client.Windows.Ui.ContextMenu.DashboardItemActionsProvider>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ContextMenu.ISyncActions, MeldaRix.Client.Windows.Ui.ContextMenu.SyncActions>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IEnvironmentWrapper, MeldaRix.Client.Windows.Ui.Helpers.EnvironmentWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IFilesSelectHelper, MeldaRix.Client.Windows.Ui.Helpers.FilesSelectHelper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IFolderSelectHelper, MeldaRix.Client.Windows.Ui.Helpers.FolderSelectHelper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IPathLengthUtils, MeldaRix.Client.Windows.Ui.Helpers.PathLengthUtils>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IPathResolver, MeldaRix.Client.Windows.Ui.Helpers.PathResolver>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.ISecureEventWaitHandleManager, MeldaRix.Client.Windows.Ui.Helpers.SecureEventWaitHandleManager>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.ITaskbarIconHelper, MeldaRix.Client.Windows.Ui.Helpers.TaskbarIconHelper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.ITransferMessageAggregator, MeldaRix.Client.Windows.Ui.Helpers.TransferMessageAggregator>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Helpers.IZipFileWrapper, MeldaRix.Client.Windows.Ui.Helpers.ZipFileWrapper>();
            // SfWindowsApp serves ISfWindowsApp. The Lazy<ISfWindowsApp> below defers building it
            // until a holder first reads Value.
            ioc.Register<MeldaRix.Client.Windows.Ui.ISfWindowsApp, MeldaRix.Client.Windows.Ui.SfWindowsApp>();
            // INotificationManagerWrapper is not registered here: it needs the tray icon, so App.OnStartup registers it.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.Conflicts.IConflictMessageDecider, MeldaRix.Client.Windows.Ui.Services.Conflicts.ConflictMessageDecider>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.Conflicts.IConflictResolutionListener, MeldaRix.Client.Windows.Ui.Services.Conflicts.ConflictResolutionListener>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.Conflicts.IConflictResolutionWindowManager, MeldaRix.Client.Windows.Ui.Services.Conflicts.ConflictResolutionWindowManager>();
            // Registered as its own class with no interface. It is built only when something
            // resolves it, not by this registration.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.GlobalMessageListener>();
            // Nothing in the program turns auto checkout on, so it is the no-op service.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IAutoCheckOutService, MeldaRix.Client.Windows.Ui.Services.AutoCheckOutServiceDisabled>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IBetaFeaturesService, MeldaRix.Client.Windows.Ui.Services.BetaFeaturesService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.ICompressionService, MeldaRix.Client.Windows.Ui.Services.CompressionService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IFilesServiceLogFilesRequestService, MeldaRix.Client.Windows.Ui.Services.FilesServiceLogFilesRequestService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.ILoginReminder, MeldaRix.Client.Windows.Ui.Services.LoginReminder>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.ILoginReminderSettings, MeldaRix.Client.Windows.Ui.Services.LoginReminderSettings>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IMeldaRixDriveService, MeldaRix.Client.Windows.Ui.Services.MeldaRixDriveService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IMessageAggregatorService, MeldaRix.Client.Windows.Ui.Services.MessageAggregatorService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IProxyAuthHandler, MeldaRix.Client.Windows.Ui.Services.ProxyAuthHandler>();
            // IReportingService and IRemoteReportingService map to two different classes,
            // ReportingService and SentryReportingService. Each one is also wrapped as Lazy below.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IRemoteReportingService, MeldaRix.Client.Windows.Ui.Services.SentryReportingService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.IUpdateService, MeldaRix.Client.Windows.Ui.Services.UpdateService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction.IPackageManager, MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction.PackageManagerWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.OSIntegration.IPackageManagerService, MeldaRix.Client.Windows.Ui.Services.OSIntegration.PackageManagerService>();
            // The offline store is built with the logger, file system and settings provider from
            // the container, plus the subfolder name in Globals.SentrySubFolder. Its generic
            // argument fixes it to SentryEvent, so an IOfflineErrorLogStore of any other type has
            // no registration here.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.Reporting.IOfflineErrorLogStore<Sentry.SentryEvent>>(() => new MeldaRix.Client.Windows.Ui.Services.Reporting.OfflineErrorLogStore<Sentry.SentryEvent>(ioc.GetInstance<MeldaRix.Api.Client.Logging.ILogger>(), ioc.GetInstance<IFileSystem>(), ioc.GetInstance<MeldaRix.Client.Services.ISettingsProvider>(), Globals.SentrySubFolder));
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.Share.IItemShareService, MeldaRix.Client.Windows.Ui.Services.Share.ItemShareService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.IPreMigrationAnalyzer, MeldaRix.Client.Windows.Ui.Services.SyncMigration.PreMigrationAnalyzer>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncAppExitHelper, MeldaRix.Client.Windows.Ui.Services.SyncMigration.SyncAppExitHelper>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncMigrationAnalyticsService, MeldaRix.Client.Windows.Ui.Services.SyncMigration.SyncMigrationAnalyticsService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncMigrationModeServiceManager, MeldaRix.Client.Windows.Ui.Services.SyncMigration.SyncMigrationModeServiceManager>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncMigrationService, MeldaRix.Client.Windows.Ui.Services.SyncMigration.SyncMigrationService>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncMigrationSettings, MeldaRix.Client.Windows.Ui.Services.SyncMigration.SyncMigrationSettings>();
            // Like GlobalMessageListener, a concrete class with no interface. Whatever resolves it
            // gets the one cached instance.
            ioc.Register<MeldaRix.Client.Windows.Ui.Services.UserNotificationListener>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Settings.IAppConfigSettingsProvider, MeldaRix.Client.Windows.Ui.Settings.AppConfigSettingsProvider>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Settings.IBetaFeaturesSettings, MeldaRix.Client.Windows.Ui.Settings.BetaFeaturesSettings>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Settings.IDmSettingsMigrator, MeldaRix.Client.Windows.Ui.Settings.DmSettingsMigrator>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Settings.IFeatureSettings, MeldaRix.Client.Windows.Ui.Settings.FeatureSettings>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Settings.ILogSettingsProvider, MeldaRix.Client.Windows.Ui.Settings.LogSettingsProvider>();
            ioc.Register<MeldaRix.Client.Windows.Ui.Users.IGlobalDatabase, MeldaRix.Client.Windows.Ui.Users.GlobalDatabase>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.IBoxActions, MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.BoxActions>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.IOpenFileDialogActions, MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.OpenFileDialogActions>();
            ioc.Register<MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration.IResultViewModelFactory, MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration.ResultViewModelFactory>();
            ioc.Register<MeldaRix.Client.Windows.Ui.WebView2.IWebView2Service, MeldaRix.Client.Windows.Ui.WebView2.WebView2Service>();

            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.IConnectorAuthInitiator, MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.ConnectorAuthInitiator>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO.IConnectorSsoAuthService, MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO.ConnectorSsoAuthService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.Logout.ILogoutActionFactory, MeldaRix.Client.Windows.Cbfs.Auth.Logout.LogoutActionFactory>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ICredentialsForSFClients, MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.CredentialsForSFClients>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Badge.IBadgeService, MeldaRix.Client.Windows.Cbfs.Badge.BadgeService>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Conflict.IAutoConflictResolutionService, MeldaRix.Client.Windows.Cbfs.Conflict.AutoConflictResolutionService>();
            // ConnectorAuthCache serves IConnectorAuthCache and also gets a Lazy wrapper below, so
            // a consumer built before the cache can defer the lookup until it first reads Value.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.ConnectorAuth.IConnectorAuthCache, MeldaRix.Client.Windows.Cbfs.ConnectorAuth.ConnectorAuthCache>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Content.Cache.IContentCacheCapacity, MeldaRix.Client.Windows.Cbfs.Content.Cache.ContentCacheCapacity>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Explorer.IFileSystemNotifier, MeldaRix.Client.Windows.Cbfs.Explorer.FileSystemNotifier>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IExplorerRegistryWrapper, MeldaRix.Client.Windows.Cbfs.Helpers.ExplorerRegistryWrapper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Helpers.IFileRecoveryHelper, MeldaRix.Client.Windows.Cbfs.Helpers.FileRecoveryHelper>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IUserOverQuotaDecider, MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.UserOverQuotaDecider>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.IFolderBackupService, MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.FolderBackupService>();
            // ConnectorAuthService subscribes to ConnectorAuthCompleteMessage in its constructor.
            // It hears that message only after something has resolved it, directly or through its
            // Lazy wrapper below. Because the container caches it, it subscribes once and the
            // one-open-sign-in rule holds across the whole program.
            ioc.Register<MeldaRix.Client.Windows.Ui.ConnectorAuth.IConnectorAuthService, MeldaRix.Client.Windows.Ui.ConnectorAuth.ConnectorAuthService>();

            // Services taken as Lazy<T>, so that they are built on first use.
            RegisterLazy<GalaSoft.MvvmLight.Messaging.IMessenger>(ioc);
            // A consumer that takes Lazy<IMeldaRixClient> gets the client only when it reads
            // Value, so it can be constructed before the client itself can be. Each type may be
            // wrapped only once, because a second Lazy<T> factory for the same T would be refused.
            RegisterLazy<MeldaRix.Api.Client.IMeldaRixClient>(ioc);
            RegisterLazy<MeldaRix.Api.Client.Logging.ILogger>(ioc);
            RegisterLazy<MeldaRix.Api.Client.Security.Authentication.OAuth2.IOAuthService>(ioc);
            RegisterLazy<MeldaRix.Client.Core.Services.Analytics.IAnalyticsService>(ioc);
            RegisterLazy<MeldaRix.Client.Core.Services.IReportingService>(ioc);
            RegisterLazy<MeldaRix.Client.Core.Services.IUIDispatcherService>(ioc);
            RegisterLazy<MeldaRix.Client.SQLite.Services.IDatabaseManager>(ioc);
            RegisterLazy<MeldaRix.Client.Services.IAppService>(ioc);
            RegisterLazy<MeldaRix.Client.Services.IAppStateService>(ioc);
            RegisterLazy<MeldaRix.Client.Services.IRemoteWipeService>(ioc);
            RegisterLazy<MeldaRix.Client.Services.ISettingsProvider>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.COM.ICOMServer>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO.IConnectorSsoAuthService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Auth.Logout.ILogoutActionFactory>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ICredentialsForSFClients>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ILoginService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.IOIDCAuthClient>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Badge.IBadgeService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.CNS.ICnsEventReceiver>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Conflict.IAutoConflictResolutionService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.ConnectorAuth.IConnectorAuthCache>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Content.Cache.IContentCacheCapacity>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Database.ISFWindowsDatabaseManager>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IDesktopNativeBffClient>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.ENS.IEnsSubscriber>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.GPO.IGpoService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Helpers.IFileRecoveryHelper>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.IFilesystemProvider>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Mount.IMountPointService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IHardQuotaService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IUserOverQuotaDecider>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.RemoteAction.IRemoteActionQueue>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Services.IRunningFiles>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.IFolderBackupService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.IKnownFolderService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Sync.IForcedOfflineSyncDecider>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Cbfs.Transfer.Services.ITransferQueue>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.ISfWindowsApp>(ioc);
            // The Lazy wrapper of IConnectorAuthService hands out the same cached instance as
            // direct injection. Reading its Value for the first time also starts the service's
            // message subscription.
            RegisterLazy<MeldaRix.Client.Windows.Ui.ConnectorAuth.IConnectorAuthService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuActionService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Helpers.ITransferMessageAggregator>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.Conflicts.IConflictResolutionListener>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.IAutoCheckOutService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.IBetaFeaturesService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.IMessageAggregatorService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.IRemoteReportingService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Services.IUpdateService>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.ViewModels.VacuumDatabasesViewModel>(ioc);
            RegisterLazy<MeldaRix.Client.Windows.Ui.Views.ILoginViewFactory>(ioc);
            RegisterLazy<Obrotro.ContentCollaboration.Libraries.FluentFlags.IReadOnlyFlagRegistry<string>>(ioc);


            // The analytics event sources, taken as Lazy<T> by AnalyticsEvents.
            ioc.Register<MeldaRix.Client.Services.Analytics.Events.AnalyticsEventSources>();
            // Each event interface gets a Lazy whose Value is the single AnalyticsEventSources
            // cast to that interface, so AnalyticsEvents reaches all twelve interfaces through one
            // object.
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.ILoginEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IDashboardEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IGpoEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IContextMenuEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IWorkflowEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IViewDetailsEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IRequestEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IShareEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IX86Events>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.ICoEditingEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IVersionUpgradeEvents>(ioc);
            RegisterEvents<MeldaRix.Client.Services.Analytics.Events.IOakwoodEvents>(ioc);
            ioc.RegisterFeatureFlags();

            // Providers run in the order the sequence yields them, after every service above is
            // registered, so a view model a provider registers may depend on any of those
            // services. The sequence is enumerated once.
            foreach (IViewModelProvider viewModelProvider in viewModelProviders)
            {
                // Each provider adds to this same container. If two providers register different
                // classes for the same view-model type, SimpleIoc throws and the remaining
                // providers do not run.
                viewModelProvider.RegisterViewModels(ioc);
            }
        }

        /// <summary>
        /// The class constraint matches SimpleIoc's Register, which accepts only reference types. T
        /// is the service type that consumers declare, not its implementation.
        /// </summary>
        private static void RegisterLazy<T>(SimpleIoc ioc)
            where T : class
        {
            // Registers a factory for Lazy<T>. The container keeps the Lazy it builds first, and
            // that Lazy keeps the T it resolves first, so every holder of Lazy<T> shares one T:
            // the same instance that direct injection of T receives. Lazy's default thread-safety
            // mode also builds T only once when several threads read Value at the same time.
            ioc.Register(() => new Lazy<T>(() => ioc.GetInstance<T>()));
        }

        /// <summary>
        /// Same shape as RegisterLazy, except that Value is always the AnalyticsEventSources
        /// instance, cast to T.
        /// </summary>
        private static void RegisterEvents<T>(SimpleIoc ioc)
            where T : class
        {
            // The as-cast yields null instead of throwing when AnalyticsEventSources does not
            // implement T. An event interface registered here without being implemented therefore
            // shows up only as a null Value when it is first used.
            ioc.Register(() => new Lazy<T>(() => ioc.GetInstance<MeldaRix.Client.Services.Analytics.Events.AnalyticsEventSources>() as T));
        }

        /// <summary>
        /// Called from the two IContentCachePathProvider factories, so it runs once per key, on
        /// first resolution. Each call builds a separate provider, and the two differ only in
        /// subFolder.
        /// </summary>
        private static MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider NewContentCachePathProvider(SimpleIoc ioc, string subFolder)
        {
            // Apart from subFolder, every argument is the container's cached instance, so both
            // providers share one file system, one cache root provider and one identity service.
            return new MeldaRix.Client.Windows.Ui.Services.ContentCachePathProvider(
                ioc.GetInstance<IFileSystem>(),
                ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.ICacheRootPathProvider>(),
                ioc.GetInstance<MeldaRix.Client.Services.IIdentityService>(),
                subFolder);
        }
    }
}
