/*
 * Drives the app's self-update cycle around a NetSparkle instance. The constructor sets the
 * maximum canary version from the assembly, the saved settings and then registry overrides, and
 * checks whether an earlier install attempt left the app at the same version. InitAsync then
 * builds the NetSparkle instance and may raise the canary cap from the account's tool information.
 * While connected, NetSparkle polls the appcast; when it reports an update, polling stops and a
 * dialog is shown, and the app later calls RemindMeLater or InstallUpdate. Installation goes
 * either through the app update request service or through a NetSparkle download, followed by
 * running the installer and shutting the app down, and the running version is saved under the
 * previous-version key just before either path hands over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.NetSparkle;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using NameAttribute = MeldaRix.Client.Windows.Cbfs.Helpers.NameAttribute;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UpdateService : IUpdateService
    {
        private const string LogPrefix = "[UpdateService]";

        /// <summary>
        /// Settings key for the highest version the updater may offer, stored as a Version; this
        /// class only ever writes a value equal to or higher than the one already stored.
        /// </summary>
        private const string SettingsKeyCanaryVersion = "AutoUpdateCanaryVersion";

        /// <summary>
        /// Holds the running version, written just before an install starts; finding it at the next
        /// construction means an install was attempted since then.
        /// </summary>
        private const string PreviousVersionSettingKey = "PreviousVersion";

        private const string ToolName = "MeldaRixForWindows";

        /// <summary>
        /// Defaults to production AppCast. Performing a locally signed update can be performed via the registry setting.
        /// </summary>
        private string appCastUrl = "http://www.updates-cdn.example/downloads/cfwin/updates.xml";

        private readonly IMeldaRixClient meldaRixClient;

        private readonly ISettingsProvider settingsProvider;

        private readonly IConnectionService connectionService;

        private readonly ILogger logger;

        private readonly IReportingService reportingService;

        private readonly IMessenger messenger;

        private readonly IAppService appService;

        private readonly IUIDispatcherService dispatcherService;

        private readonly IUpdateServiceRegistryWrapper registryHelper;

        private readonly IIdentityService identityService;

        private readonly IVersionHelper versionHelper;

        private readonly IAppUpdateRequestService appUpdateRequestService;

        private readonly OpenFilesViewModel openFilesViewModel;

        private readonly IAnalyticsService analyticsService;

        /// <summary>
        /// Created by InitNetSparkle and null until InitAsync runs, so ReInit does nothing before
        /// then; RemindMeLater, InstallUpdate and the download handler use it without a null check
        /// and need it to exist.
        /// </summary>
        private MeldaRix.Client.Windows.NetSparkle.NetSparkle? netSparkle;

        /// <summary>
        /// Upper bound passed to NetSparkle as CanaryMaxVersion; it is set from the assembly
        /// version, the saved setting, the registry and the account, applied in that order.
        /// </summary>
        private Version? canaryVersion;

        /// <summary>
        /// Set only from the registry; true turns off RequireDsaSignatureCheck in the NetSparkle
        /// configuration.
        /// </summary>
        private bool disableDsaCheck;

        /// <summary>
        /// The update item from the last UpdateAvailableEvent; InstallUpdate downloads this item,
        /// so the event must have fired before that call.
        /// </summary>
        private NetSparkleAppCastItem? appCastItem;

        public UpdateService(IMeldaRixClient meldaRixClient, ISettingsProvider settingsProvider, IConnectionService connectionService, ILogger logger, IReportingService reportingService, IMessenger messenger, IAppService appService, IUIDispatcherService dispatcherService, IUpdateServiceRegistryWrapper registryHelper, IIdentityService identityService, IVersionHelper versionHelper, IAppUpdateRequestService appUpdateRequestService, OpenFilesViewModel openFilesViewModel, IAnalyticsService analyticsService)
        {
            this.meldaRixClient = meldaRixClient;
            this.settingsProvider = settingsProvider;
            this.connectionService = connectionService;
            this.logger = logger;
            this.reportingService = reportingService;
            this.messenger = messenger;
            this.appService = appService;
            this.dispatcherService = dispatcherService;
            this.registryHelper = registryHelper;
            this.identityService = identityService;
            this.versionHelper = versionHelper;
            this.openFilesViewModel = openFilesViewModel;
            this.appUpdateRequestService = appUpdateRequestService;
            // Check if there's a version indicating a failed update
            if (this.settingsProvider.TryGetValue(PreviousVersionSettingKey, out string? previousVersionStr))
            {
                // Clear the failed update version since we've detected and reported the failure
                this.settingsProvider.Remove(PreviousVersionSettingKey);
                this.SaveSettings();

                Version previousVersion = new Version(previousVersionStr);
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (currentVersion <= previousVersion)
                {
                    logger.Warn($"{LogPrefix} Detected a failed update from {previousVersion}.");
                }
            }

            // Order matters: the settings step sets the canary version from the assembly and the
            // saved value, then the registry may replace it outright, even with a lower version,
            // and that override is not saved.
            this.InitSettingsProviderSettings();
            this.InitRegistryOverrideSettings();

            // NetSparkleLogging.LogEvent is reached through the type rather than an instance, so
            // log messages from NetSparkle instances, including ones rebuilt by ReInit, reach this
            // service's logger.
            NetSparkleLogging.LogEvent += this.NetSparkleLogging_LogEvent;

            this.connectionService.ConnectionChanged += this.ConnectionService_ConnectionChanged;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// Must run before the members that use the NetSparkle instance. The account check happens
        /// after the instance is built, so a higher account version is pushed into the running
        /// instance through SetCanaryMaxVersion rather than by rebuilding it.
        /// </summary>
        public async Task InitAsync()
        {
            this.logger.Info($"{LogPrefix} Initializing.");
            this.InitNetSparkle();

            // If we are connected to MeldaRix and get back the Account ToolInformation, check if we need to upgrade the canary max version
            if (this.connectionService.IsConnected())
            {
                Version? returnedVersion = await this.GetAccountCanaryVersion();

                // Re-initialize the auto update if a new version is found.
                if (returnedVersion != null && returnedVersion > this.canaryVersion)
                {
                    this.canaryVersion = returnedVersion;

                    this.netSparkle.SetCanaryMaxVersion(this.canaryVersion);

                    // Save off the setting after the save upon init is complete
                    this.settingsProvider[SettingsKeyCanaryVersion] = this.canaryVersion;
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Rebuilds the NetSparkle instance from the current fields, but only once InitAsync has
        /// created the first one.
        /// </summary>
        public void ReInit()
        {
            if (this.netSparkle != null)
            {
                this.InitNetSparkle();
            }
        }

        private void InitNetSparkle()
        {
            // The old instance's loop is stopped and the instance disposed before it is replaced,
            // so it does not keep polling alongside the new one.
            this.netSparkle?.StopLoop();
            this.netSparkle?.Dispose();

            string logFilePath = this.BuildLogFilePath();
            VersionHelper.DotNetVersionNumber dotNetVersion = this.versionHelper.DotNetVersion;
            // The DSA check is required unless the registry disabled it. Both installer argument
            // strings send the installer's log to the path from BuildLogFilePath, and the .NET
            // version is read through NameAttribute, given the enum's ToString text as well.
            NetSparkleConfiguration configuration = new NetSparkleConfiguration(this.appCastUrl, null, null)
            {
                CanaryMaxVersion = this.canaryVersion,
                RestartAppAfterUpdate = false,
                RequireDsaSignatureCheck = !this.disableDsaCheck,
                DsaPublicKeyPath = "MeldaRix.Client.Windows.Ui.Resources.NetSparkle_DSA.pub",
                InstallerMsiCommandLineArgs = string.Format("/l*v \"{0}\"", logFilePath),
                InstallerDirectory = this.settingsProvider.LocalStorageRootDirectoryPath,
                InstallerExeCommandLineArgs = string.Format("/norestart /log \"{0}\"", logFilePath),
                EnableSilentMode = false,
                WebProxy = this.meldaRixClient.Configuration.ProxyConfiguration,
                DotNetVersion = NameAttribute.ReadName(dotNetVersion, dotNetVersion.ToString()),
            };

            this.netSparkle = new MeldaRix.Client.Windows.NetSparkle.NetSparkle(configuration);
            this.netSparkle.UpdateAvailableEvent += this.Sparkle_UpdateAvailableEvent;

            // When offline, the instance is built but left idle;
            // ConnectionService_ConnectionChanged starts its loop on reconnect, without an initial
            // check.
            if (this.connectionService.IsConnected())
            {
                this.logger.Debug($"{LogPrefix} Starting auto-update loop");
                this.netSparkle.StartLoop(doInitialCheck: true, frequency: Globals.UpdateLoopFrequency);
            }
        }

        /// <summary>
        /// A second call returns early because the instance already reports being disposed; when no
        /// instance exists yet, only the connection handler is detached.
        /// </summary>
        public void Stop()
        {
            if (this.netSparkle?.AlreadyDisposed == true)
            {
                return;
            }
            
            this.logger.Info($"{LogPrefix} Stopping.");
            if (this.netSparkle != null)
            {
                this.netSparkle.StopLoop();
                this.netSparkle.UpdateAvailableEvent -= this.Sparkle_UpdateAvailableEvent;
                this.netSparkle.Dispose();
            }

            this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;
        }

        /// <summary>
        /// Returns null when the call fails, the account or its tool list is missing, no entry
        /// matches ToolName, or the version string does not parse; failures are logged and
        /// reported, not thrown.
        /// </summary>
        private async Task<Version?> GetAccountCanaryVersion()
        {
            try
            {
                Account account = await this.meldaRixClient.Accounts.Get().Expand("ToolInformation").ExecuteAsync();
                string? versionStr = account?.ToolInformation?.FirstOrDefault(t => t.ToolName == ToolName)?.Version;
                if (Version.TryParse(versionStr, out Version version))
                {
                    return version;
                }
            }
            catch (Exception ex)
            {
                const string message = "[UpdateService.GetAccountCanaryVersion] Error getting Account.ToolInformation";
                this.logger.Warn(ex, message);
                this.reportingService.HandledException(new AppUpdateException(message, ex));
            }

            return null;
        }

        /// <summary>
        /// Forwards each NetSparkle log event to the app logger at the matching level, with the
        /// class prefix; events with any other level are dropped.
        /// </summary>
        private void NetSparkleLogging_LogEvent(object? sender, NetSparkleLoggingEventArgs? e)
        {
            if (e is null)
            {
                return;
            }

            // This is a bit of a hack. We need to use printf-style message templates, but don't want to introduce 
            // MeldaRix.Client.Windows.Util to Ui just for string.Format.This means some duplication in calls to string.Format
            // when we're using Overloads that only take ITelemetry, e.g., logger.Debug(e.Exception as ITelemetry, $"{LogPrefix} {e.Message}"), 
            // instead of logger.Debug(e.Exception as ITelemetry, string.Format("{0} {1}", LogPrefix, e.Message));

            if (e.Level == NetSparkleLogging.LogLevel.Fatal)
            {
                this.logger.Fatal(e.Exception, $"{LogPrefix} {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Error)
            {
                this.logger.Error(e.Exception, $"{LogPrefix} {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Warn)
            {
                this.logger.Warn(e.Exception, $"{LogPrefix} {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Info)
            {
                this.logger.Info(e.Exception, $"{LogPrefix} {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Debug)
            {
                this.logger.Debug(e.Exception, $"{LogPrefix} {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Trace)
            {
                this.logger.Trace(e.Exception, $"{LogPrefix} {e.Message}");
            }
        }

        private string BuildLogFilePath()
        {
            // We need a known, non-writeable directory, so that when we're installing as an admin, we don't just leave behind the log file.
            // The resulting path needs to be a shortened path name to avoid weird problems when passed to msiexec.exe
            string directoryPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MeldaRix");
            // The directory must exist before GetShortPathName, which only resolves existing
            // paths.
            System.IO.Directory.CreateDirectory(directoryPath);
            StringBuilder shortPathNameBuilder = new StringBuilder(500);
            // A zero return means the call failed, and the long path is then kept.
            if (NativeWindowMethods.GetShortPathName(directoryPath, shortPathNameBuilder, 500) != 0)
            {
                directoryPath = shortPathNameBuilder.ToString();
            }

            const string filenameTemplate = "SFWindowsUpdate_{0:yyyy-MM-dd}_{0:HH-mm-ss}.log";
            return System.IO.Path.Combine(directoryPath, filenameTemplate);
        }

        private void InitSettingsProviderSettings()
        {
            // Set initial canary version as current version (we need a value to pass to netSparkle)
            this.canaryVersion = Assembly.GetExecutingAssembly().GetName().Version;

            if (this.settingsProvider.TryGetValue(SettingsKeyCanaryVersion, out Version? settingCanaryVersion) && settingCanaryVersion > this.canaryVersion)
            {
                this.canaryVersion = settingCanaryVersion;
            }

            // Written back even when unchanged, so the key exists from the first run onward.
            this.settingsProvider[SettingsKeyCanaryVersion] = this.canaryVersion;
            this.SaveSettings();
        }

        /// <summary>
        /// If any registry read throws, the failure is reported; overrides read after the failing
        /// one are skipped, while ones already applied stay in place.
        /// </summary>
        private void InitRegistryOverrideSettings()
        {
            try
            {
                this.disableDsaCheck = this.registryHelper.IsDsaSignatureCheckDisabled();
                if (this.disableDsaCheck)
                {
                    this.logger.Debug($"{LogPrefix} DSA signature check is disabled via registry setting.");
                }

                string? registryAppCastUrl = this.registryHelper.GetAppCastUrl();
                if (!string.IsNullOrEmpty(registryAppCastUrl))
                {
                    this.appCastUrl = registryAppCastUrl;
                    this.logger.Debug($"{LogPrefix} Using override AppCast URL from registry: {this.appCastUrl}");
                }

                // Unlike the settings value, this replaces the cap even when it is lower than the
                // running version.
                Version? registryCanaryVersion = this.registryHelper.GetMaxCanaryVersion();
                if (registryCanaryVersion != null)
                {
                    this.canaryVersion = registryCanaryVersion;
                    this.logger.Debug($"{LogPrefix} Using override canary version from registry: {this.canaryVersion}");
                }
            }
            catch (Exception ex)
            {
                this.reportingService.HandledException(new AppUpdateException($"{nameof(UpdateService)}.{nameof(this.InitRegistryOverrideSettings)}", ex));
            }
        }

        /// <summary>
        /// Reconnecting resumes polling without an immediate check, and disconnecting stops it. The
        /// handler is detached once an update is offered, so connection changes then leave the loop
        /// alone. Exceptions are logged and reported so they do not escape into the connection
        /// service's event.
        /// </summary>
        private void ConnectionService_ConnectionChanged(object? sender, ConnectionChangedEventArgs e)
        {
            try
            {
                if (e.IsConnected)
                {
                    this.logger.Debug($"{LogPrefix} Starting auto-update loop");
                    this.netSparkle?.StartLoop(doInitialCheck: false, frequency: Globals.UpdateLoopFrequency);
                }
                else
                {
                    this.logger.Debug($"{LogPrefix} Stopping auto-update loop");
                    this.netSparkle?.StopLoop();
                }
            }
            catch (Exception ex)
            {
                const string message = "[UpdateService.ConnectionService_ConnectionChanged]";
                this.logger.Warn(ex, message);
                this.reportingService.HandledException(new AppUpdateException(message, ex));
            }
        }

        /// <summary>
        /// Runs when NetSparkle finds a newer version within the canary cap; the dialog is created
        /// through the dispatcher, so window creation happens on the UI thread whichever thread
        /// raised the event.
        /// </summary>
        private void Sparkle_UpdateAvailableEvent(object? sender, UpdateAvailableEventArgs e)
        {
            // Store the appcast item for the install event to use, potentially after restart
            this.appCastItem = e.UpdateItem;

            this.logger.Info($"{LogPrefix} Update available: {this.appCastItem.AppVersionInstalled} to {this.appCastItem.Version}");

            // Stop the loop and wait for the user response
            this.netSparkle.StopLoop();

            // Don't check for updates on connection
            this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;

            // Show the update available dialog
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                UpdateAvailableViewModel vm = new UpdateAvailableViewModel(this.appCastItem.AppVersionInstalled, this.appCastItem.Version, this.appCastItem.ReleaseNotesLink, this.appService, this.messenger, this.dispatcherService, this.identityService, this.openFilesViewModel);
                WindowManager.Show<UpdateAvailableWindow>(() => new UpdateAvailableWindow(vm));
                this.logger.Info($"{LogPrefix} Showing update available dialog.");
            });
        }

        /// <summary>
        /// Resumes polling after the dialog is dismissed, using the NetSparkle instance from
        /// InitAsync.
        /// </summary>
        public void RemindMeLater()
        {
            // Start a new update loop with 'doInitialCheck' = false, so we don't check again on startup.
            this.logger.Info($"{LogPrefix} User chose to be reminded later.");
            this.netSparkle.StartLoop(doInitialCheck: false, frequency: Globals.UpdateLoopFrequency);
        }

        public void InstallUpdate()
        {
            // Analytics records canaryVersion, the cap, rather than the offered item's version;
            // canaryVersion is set in the constructor, so it is not null here.
            this.analyticsService.SendTrackEvent(analyticsService.Events.VersionUpgrade.Upgrade(canaryVersion!.ToString()));
            
            // If user has auto-update enabled...
            if (this.appUpdateRequestService.ShouldRequestServiceForUpdate)
            {
                // Tell the service to download and install the update
                this.InstallUpdateViaService().Forget();
            }
            else
            {
                // Otherwise download the msi update installer
                this.logger.Info($"{LogPrefix} Downloading update installation package");
                // Download progress percentages are relayed to the UI as messenger messages.
                this.netSparkle.DownloadProgressChangedEvent += (sender, args) =>
                {
                    this.messenger.Send(new UpdateDownloadProgressMessage { PercentComplete = args.ProgressPercentage });
                };
                this.netSparkle.DownloadCompletedEvent += this.Sparkle_DownloadCompletedEvent;

                // Only exceptions thrown while starting the download land here; a download that
                // fails later is handled by the failure branch of Sparkle_DownloadCompletedEvent.
                try
                {
                    this.netSparkle.DownloadInstaller(this.appCastItem);
                }
                catch (Exception ex)
                {
                    const string message = "[UpdateService.Sparkle_UpdateAvailableEvent] Error downloading update installation package";
                    this.logger.Warn(ex, message);
                    this.reportingService.HandledException(new AppUpdateException(message, ex));
                }
            }
        }

        /// <summary>
        /// Saves the running version first, so the next start can spot an install that did not take
        /// effect. It then awaits the service while relaying percent progress, and shuts the app
        /// down on the UI thread once the request returns.
        /// </summary>
        private async Task InstallUpdateViaService()
        {
            this.logger.Info($"{LogPrefix} Requesting service to install update");
            try
            {
                this.settingsProvider[PreviousVersionSettingKey] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                this.SaveSettings();

                await this.appUpdateRequestService.RequestUpdate(this.canaryVersion, (int percent) =>
                {
                    this.messenger.Send(new UpdateDownloadProgressMessage() { PercentComplete = percent });
                });

                this.dispatcherService.CheckBeginInvokeOnUI(() =>
                {
                    this.logger.Info($"{LogPrefix} Service installed update. Shutting down app.");
                    Application.Current.Shutdown();
                });
            }
            catch (AppUpdateInstallException ex)
            {
                // Install exceptions are reported as they are, while any other exception is
                // wrapped in AppUpdateException; both paths close the update dialog and leave the
                // app running.
                this.logger.Error(ex, $"{LogPrefix} Service update failed; inner exception = {ex.InnerException}");
                this.reportingService.HandledException(ex);
                this.messenger.Send(new CloseUpdateAvailableWindowMessage());
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"{LogPrefix} Service update threw exception");
                this.reportingService.HandledException(new AppUpdateException($"{nameof(UpdateService)}.{nameof(this.Sparkle_DownloadCompletedEvent)}", ex));
                this.messenger.Send(new CloseUpdateAvailableWindowMessage());
            }
        }

        /// <summary>
        /// On success, records the running version, then on the UI thread starts the installer and
        /// shuts the app down; the configuration sets RestartAppAfterUpdate to false. A failed
        /// download, or an exception while storing the setting or dispatching, is reported and
        /// closes the update dialog.
        /// </summary>
        private void Sparkle_DownloadCompletedEvent(object? sender, DownloadCompletedEventArgs e)
        {
            if (e.Success)
            {
                this.logger.Info($"{LogPrefix} Successfully downloaded installer: " + e.InstallerTempPath);
                try
                {
                    this.settingsProvider[PreviousVersionSettingKey] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    this.SaveSettings();
                    this.dispatcherService.CheckBeginInvokeOnUI(() =>
                    {
                        this.logger.Info(LogPrefix + " Installing update, path to installer: " + e.InstallerTempPath);
                        this.netSparkle.InstallNewVersion(e.InstallerTempPath);

                        Application.Current.Shutdown();
                    });
                }
                catch (Exception ex)
                {
                    this.reportingService.HandledException(new AppUpdateException($"{nameof(UpdateService)}.{nameof(this.Sparkle_DownloadCompletedEvent)}", ex));
                    this.messenger.Send(new CloseUpdateAvailableWindowMessage());
                }
            }
            else
            {
                const string message = "[UpdateService.Sparkle_DownloadCompletedEvent] Error downloading auto-update installer";
                this.logger.Warn(e.Exception, message);
                this.reportingService.HandledException(new AppUpdateException(message, e.Exception));
                this.messenger.Send(new CloseUpdateAvailableWindowMessage());
            }
        }

        /// <summary>
        /// Failures are logged, not thrown, so callers continue even when nothing was persisted; an
        /// unsaved PreviousVersion entry then means the next start cannot detect a failed install.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                this.settingsProvider.Save();
            }
            catch (RoamingFileLockException ex)
            {
                this.logger.Warn($"{LogPrefix} {ex.Message}: {ex.InnerException?.GetType()}");
            }
            catch (Exception ex)
            {
                this.logger.Error($"{LogPrefix} Unable to save Settings file: " + ex.Message);
            }
        }
    }
}
