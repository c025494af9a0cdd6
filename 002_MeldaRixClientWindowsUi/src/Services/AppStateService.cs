/*
 * Starts and stops the client's background services from one place, using dependencies that are
 * mostly wrapped in Lazy so each is created only when a step first reads it. StartServices runs a
 * fixed startup sequence and then sets isRunning, which turns any later call into a no-op.
 * StopServices shuts things down in a set order for exit, awaiting drive unmount and the database
 * flush along the way. ClearServices is a lighter reset: it cancels transfers, stops both
 * aggregators, closes windows, and clears connector auth and the recovery folder. isRunning is the
 * only state the class keeps; either shutdown path clears it so startup can run again.
 */
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Services;
using MeldaRix.Client.Windows.Cbfs.CNS;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.ENS;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.Threading.Tasks;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;
using IAppStateService = MeldaRix.Client.Services.IAppStateService;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Every dependency is injected by the container; apart from isRunning, the class holds no data
    /// of its own.
    /// </summary>
    public class AppStateService : IAppStateService
    {
        /// <summary>
        /// Each property reads its Lazy on first access, so the service behind it is resolved by
        /// the first start or stop step that needs it, not at construction;
        /// remoteReportingServiceLazy has no property and is read directly in StopServices.
        /// </summary>
        private IMessageAggregatorService MessageAggregatorService => messageAggregatorServiceLazy.Value;
        private IUpdateService UpdateService => updateServiceLazy.Value;
        private ITransferMessageAggregator TransferMessageAggregator => transferMessageAggregatorLazy.Value;
        private IUIDispatcherService DispatcherService => dispatcherServiceLazy.Value;
        private IContextMenuService ContextMenuService => contextMenuServiceLazy.Value;
        private IGpoService GpoService => gpoServiceLazy.Value;
        private ISettingsProvider SettingsProvider => settingsProviderLazy.Value;
        private IReportingService ReportingService => reportingServiceLazy.Value;
        private IConnectorAuthCache ConnectorAuthCache => connectorAuthCacheLazy.Value;
        private IFileRecoveryHelper FileRecoveryHelper => fileRecoveryHelperLazy.Value;
        private ITransferQueue TransferQueue => transferQueueLazy.Value;
        private IDatabaseManager DatabaseManager => databaseManagerLazy.Value;
        private IMountPointService MountPointService => mountPointServiceLazy.Value;
        private IConflictResolutionListener ConflictResolutionListener => conflictResolutionListenerLazy.Value;
        private ILogger Logger => loggerLazy.Value;
        private IAutoCheckOutService AutoCheckOutService => autoCheckOutServiceLazy.Value;
        private ICnsEventReceiver CnsEventReceiver => cnsEventReceiverLazy.Value;
        private IFolderBackupService FolderBackupService => folderBackupServiceLazy.Value;

        /// <summary>
        /// Shared prefix for every trace line written during startup and shutdown, so the whole
        /// sequence can be found in the log by one tag.
        /// </summary>
        private const string LogTag = "[LoginLogoutHandler]";

        private readonly Lazy<IMessageAggregatorService> messageAggregatorServiceLazy;
        private readonly Lazy<IUpdateService> updateServiceLazy;
        private readonly Lazy<ITransferMessageAggregator> transferMessageAggregatorLazy;
        private readonly Lazy<IUIDispatcherService> dispatcherServiceLazy;
        private readonly Lazy<IContextMenuService> contextMenuServiceLazy;
        private readonly Lazy<IGpoService> gpoServiceLazy;
        private readonly Lazy<ISettingsProvider> settingsProviderLazy;
        private readonly Lazy<IReportingService> reportingServiceLazy;
        private readonly Lazy<IRemoteReportingService> remoteReportingServiceLazy;
        private readonly Lazy<IConnectorAuthCache> connectorAuthCacheLazy;
        private readonly Lazy<IFileRecoveryHelper> fileRecoveryHelperLazy;
        private readonly Lazy<ITransferQueue> transferQueueLazy;
        private readonly Lazy<IDatabaseManager> databaseManagerLazy;
        private readonly Lazy<IMountPointService> mountPointServiceLazy;
        private readonly Lazy<IConflictResolutionListener> conflictResolutionListenerLazy;
        private readonly Lazy<ILogger> loggerLazy;
        /// <summary>
        /// These three are taken as plain instances rather than Lazy, so they already exist when
        /// the constructor runs.
        /// </summary>
        private readonly IProcessHelper processHelper;
        private readonly IExplorerRegistryWrapper registryHelper;
        private readonly IFuseSettingsViewModel fuseSettingViewModel;
        private readonly Lazy<IAutoCheckOutService> autoCheckOutServiceLazy;
        private readonly Lazy<ICnsEventReceiver> cnsEventReceiverLazy;
        private readonly Lazy<IFolderBackupService> folderBackupServiceLazy;

        /// <summary>
        /// Set only at the very end of StartServices and cleared by ClearServices and StopServices.
        /// </summary>
        private bool isRunning;

        public AppStateService(
            Lazy<IMessageAggregatorService> messageAggregatorServiceLazy,
            Lazy<IUpdateService> updateServiceLazy,
            Lazy<ITransferMessageAggregator> transferMessageAggregatorLazy,
            Lazy<IUIDispatcherService> dispatcherServiceLazy,
            Lazy<IContextMenuService> contextMenuServiceLazy,
            Lazy<IGpoService> gpoServiceLazy,
            Lazy<ISettingsProvider> settingsProviderLazy,
            Lazy<IReportingService> reportingServiceLazy,
            Lazy<IRemoteReportingService> remoteReportingServiceLazy,
            Lazy<IConnectorAuthCache> connectorAuthCacheLazy,
            Lazy<IFileRecoveryHelper> fileRecoveryHelperLazy,
            Lazy<ITransferQueue> transferQueueLazy,
            Lazy<IDatabaseManager> databaseManagerLazy,
            Lazy<IMountPointService> mountPointServiceLazy,
            Lazy<IConflictResolutionListener> conflictResolutionListenerLazy,
            Lazy<ILogger> loggerLazy,
            IFuseSettingsViewModel fuseSettingViewModel,
            IProcessHelper processHelper,
            IExplorerRegistryWrapper registryHelper,
            Lazy<IAutoCheckOutService> autoCheckOutServiceLazy,
            Lazy<ICnsEventReceiver> cnsEventReceiverLazy,
            Lazy<IFolderBackupService> folderBackupServiceLazy)
        {
            this.messageAggregatorServiceLazy = messageAggregatorServiceLazy;
            this.updateServiceLazy = updateServiceLazy;
            this.transferMessageAggregatorLazy = transferMessageAggregatorLazy;
            this.dispatcherServiceLazy = dispatcherServiceLazy;
            this.contextMenuServiceLazy = contextMenuServiceLazy;
            this.gpoServiceLazy = gpoServiceLazy;
            this.settingsProviderLazy = settingsProviderLazy;
            this.reportingServiceLazy = reportingServiceLazy;
            this.remoteReportingServiceLazy = remoteReportingServiceLazy;
            this.connectorAuthCacheLazy = connectorAuthCacheLazy;
            this.fileRecoveryHelperLazy = fileRecoveryHelperLazy;
            this.transferQueueLazy = transferQueueLazy;
            this.databaseManagerLazy = databaseManagerLazy;
            this.mountPointServiceLazy = mountPointServiceLazy;
            this.conflictResolutionListenerLazy = conflictResolutionListenerLazy;
            this.loggerLazy = loggerLazy;
            this.fuseSettingViewModel = fuseSettingViewModel;
            this.processHelper = processHelper;
            this.registryHelper = registryHelper;
            this.autoCheckOutServiceLazy = autoCheckOutServiceLazy;
            this.cnsEventReceiverLazy = cnsEventReceiverLazy;
            this.folderBackupServiceLazy = folderBackupServiceLazy;
        }

        /// <summary>
        /// Only the context menu, message aggregator, explorer restart and update steps catch and
        /// report their own exceptions. A throw from any other step leaves StartServices early with
        /// isRunning still false, so the next call reruns the whole sequence, including steps that
        /// already succeeded.
        /// </summary>
        public void StartServices()
        {
            if (isRunning)
            {
                return;
            }

            StartChangeNotificationServices();

            Logger.Trace($"{LogTag} Initializing Context Menu");
            InitContextMenu();

            Logger.Trace($"{LogTag} Initializing message aggregator");
            StartMessageAggregator();

            Logger.Trace($"{LogTag} Starting transfer message aggregator");
            StartTransferMessageAggregator();

            Logger.Trace($"{LogTag} Starting conflict resolution listener");
            StartConflictResolutionListener();

            Logger.Trace($"{LogTag} Starting AutoCheckOut service");
            StartAutoCheckOutService();

            // Explorer restart, onboarding and the update service are skipped entirely under
            // XenApp; all other steps run in both environments.
            if (!RuntimeEnvironment.IsXenApp)
            {
                Logger.Trace($"{LogTag} Restarting explorer if necessary");
                RestartExplorerIfNecessary();

                Logger.Trace($"{LogTag} Environment is not XenApp, Showing onboarding");
                ShowOnboarding();

                Logger.Trace($"{LogTag} Environment is not XenApp, initializing update service");
                InitUpdateService();
            }

            // Folder backup cleanup is the last step and runs whether or not the XenApp branch
            // ran.
            StartFolderBackupCleanUp();

            isRunning = true;
        }

        /// <summary>
        /// Unlike StopServices, this awaits nothing and leaves change notifications, the conflict
        /// listener, auto check-out and the mounted drives as they are. Only the transfer queue,
        /// the two aggregators, open windows, connector auth and the recovery folder are touched.
        /// </summary>
        public void ClearServices()
        {
            TransferQueue.CancelAll();
            StopMessageAggregator();
            StopTransferMessageAggregator();
            CloseAllOpenWindows();

            ConnectorAuthCache.ClearAll();

            FileRecoveryHelper.DeleteRecoveryFolder();

            isRunning = false;
        }

        /// <summary>
        /// The steps run in sequence, and an exception from any of them, awaited or not, skips
        /// everything after it and leaves isRunning unchanged. Change notifications stop first;
        /// databases are flushed only after drives are unmounted and both aggregators are stopped.
        /// </summary>
        public async Task StopServices()
        {
            StopChangeNotificationServices();

            Logger.Trace($"{LogTag} Unmounting drives");
            // PrepareForExit must complete before the aggregators stop and the flush starts,
            // because the next lines only run once this await returns.
            await MountPointService.PrepareForExit();
            Logger.Trace($"{LogTag} Drive unmount done");

            Logger.Trace($"{LogTag} Requesting message aggregator cancellation");
            StopMessageAggregator();
            Logger.Trace($"{LogTag} Message aggregator cancelled");

            StopTransferMessageAggregator();

            Logger.Trace($"{LogTag} Flushing databases");
            await DatabaseManager.FlushDatabases();
            Logger.Trace($"{LogTag} Flush done");

            Logger.Trace($"{LogTag} Clearing disposable cache");
            fuseSettingViewModel.DeleteCacheOnExit();
            Logger.Trace($"{LogTag} Disposable cache cleared");

            Logger.Trace($"{LogTag} Stopping conflict resolution listener");
            ConflictResolutionListener.Stop();

            Logger.Trace($"{LogTag} Stopping AutoCheckOut service");
            StopAutoCheckOutService();

            // Read straight from its Lazy, so if nothing resolved it earlier, the instance is
            // created here and then disposed.
            remoteReportingServiceLazy.Value.Dispose();

            FolderBackupService.Dispose();

            isRunning = false;
        }

        /// <summary>
        /// ClearServices calls this as well, so it must not depend on other services having been
        /// stopped first.
        /// </summary>
        public void CloseAllOpenWindows()
        {
            // Copies the windows into a list first, so the loop walks a fixed set even if closing
            // a window changes what the window manager holds.
            var windows = new System.Collections.Generic.List<BaseWindow>(WindowManager.GetAllWindows());

            foreach (var window in windows)
            {
                CloseWindow(window);
            }
        }

        /// <summary>
        /// The ENS receiver is only resolved, never started or stopped here; the CNS receiver gets
        /// an explicit Start, paired with the Stop in StopChangeNotificationServices.
        /// </summary>
        private void StartChangeNotificationServices()
        {
            Logger.Trace($"{LogTag} Instantiating EnsEventReceiver");
            // The returned instance is discarded; the only effect is that the container constructs
            // or returns it.
            Ioc.ServiceLocator.GetInstance<EnsEventReceiver>();

            Logger.Trace($"{LogTag} Starting CnsEventReceiver");
            CnsEventReceiver.Start();
        }

        private void StopChangeNotificationServices()
        {
            Logger.Trace($"{LogTag} Stopping CnsEventReceiver");
            CnsEventReceiver.Stop();
        }

        /// <summary>
        /// A failure is wrapped with context and reported, then startup carries on without the
        /// context menu.
        /// </summary>
        private void InitContextMenu()
        {
            try
            {
                ContextMenuService.Start();
            }
            catch (Exception ex)
            {
                var exception = new Exception("Failed to initialize context menu", ex);
                ReportingService.HandledException(exception);
            }
        }

        /// <summary>
        /// Same pattern as the context menu: a start failure is reported and does not stop the
        /// sequence.
        /// </summary>
        private void StartMessageAggregator()
        {
            try
            {
                MessageAggregatorService.Start();
            }
            catch (Exception ex)
            {
                var exception = new Exception("Failed to start message aggregator", ex);
                ReportingService.HandledException(exception);
            }
        }

        /// <summary>
        /// Not guarded, so an exception here leaves StartServices early and isRunning stays false.
        /// </summary>
        private void StartTransferMessageAggregator()
        {
            TransferMessageAggregator.Start();
        }

        /// <summary>
        /// Explorer is restarted only when the registry check asks for it, and the per-user restart
        /// count is written only after the restart call returns. A throw from either call is
        /// reported, and neither one is retried.
        /// </summary>
        private void RestartExplorerIfNecessary()
        {
            try
            {
                if (registryHelper.IsExplorerRestartRequired())
                {
                    processHelper.RestartExplorer();
                    registryHelper.SetRestartCountForUser();
                }
            }
            catch (Exception ex)
            {
                // The inner message is put into the outer text as well as kept as the inner
                // exception, so the report shows the cause at a glance.
                var exception = new Exception("Failed to restart explorer: " + ex.Message, ex);
                ReportingService.HandledException(exception);
            }
        }

        /// <summary>
        /// A GPO that disables the tutorial wins over the stored settings: the settings check is
        /// not even reached.
        /// </summary>
        private void ShowOnboarding()
        {
            if (GpoService.DisableTutorial)
            {
                return;
            }

            // Both the settings check and the window creation run through the UI dispatcher, and
            // the new window becomes WindowManager.CurrentWindow.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (OnboardingViewModel.ShouldShowOnboarding(SettingsProvider))
                {
                    WindowManager.CurrentWindow = WindowManager.Show<OnboardingWindow>();
                }
            });
        }

        /// <summary>
        /// The try only covers reading the GPO mode and starting InitAsync; errors raised later
        /// inside the running task are not caught here.
        /// </summary>
        private void InitUpdateService()
        {
            try
            {
                var gpoUpdateMode = GpoService.AutoUpdateMode;

                // Any mode other than Disabled starts the update service.
                if (gpoUpdateMode != UpdateMode.Disabled)
                {
                    // No need to await this, We want it to run in the background.
                    UpdateService.InitAsync().Forget();
                }
            }
            catch (Exception ex)
            {
                var exception = new Exception("Failed to start Update Service.", ex);
                ReportingService.HandledException(exception);
            }
        }

        private void StartConflictResolutionListener()
        {
            ConflictResolutionListener.Start();
        }

        private void StopMessageAggregator()
        {
            MessageAggregatorService.Stop();
        }

        private void StopTransferMessageAggregator()
        {
            TransferMessageAggregator.Stop();
        }

        /// <summary>
        /// Catches and logs what the dispatch call throws, so one bad window does not stop the loop
        /// in CloseAllOpenWindows. An exception raised by Close after the dispatch call has
        /// returned is outside this handler.
        /// </summary>
        private void CloseWindow(BaseWindow window)
        {
            try
            {
                DispatcherService.CheckBeginInvokeOnUI(() => window.Close());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to close window: " + ex.Message);
            }
        }

        private void StartAutoCheckOutService()
            => AutoCheckOutService.Start();

        private void StopAutoCheckOutService()
            => AutoCheckOutService.Stop();

        private void StartFolderBackupCleanUp()
            => FolderBackupService.StartBackgroundCleanup();
    }
}
