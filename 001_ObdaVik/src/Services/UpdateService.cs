/*
 * Checks for a newer application build through a NetSparkle wrapper, downloads its installer and
 * starts it, reporting progress and outcome through two events. The constructor reads registry
 * overrides for DSA checking, the app-cast URL and the canary ceiling. It then subscribes to
 * NetSparkle's static log event and starts a daily background loop that prunes installer packages
 * and installer logs. StartUpdate rebuilds the NetSparkle instance and asks whether an update is
 * required; if so it stores the session id and begins the download. The download-completed handler
 * builds an installer command line with a log path and creates the process in that session. The
 * updateInProgress flag, shared by all these steps, keeps a second update from starting until the
 * current one ends.
 */
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.NetSparkle;
using MeldaRix.Client.Windows.NetSparkle.StaticCode;
using ObdaVik.Enums;
using ObdaVik.Helpers;
using Serilog;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ObdaVik.Services
{
    public class UpdateService : IUpdateService, IDisposable
    {
        private const string LogPrefix = "[UpdateService]";
        private readonly ILogger logger;
        private readonly Logger.ILoggerSettings loggerSettings;
        private readonly IUpdateServiceRegistryWrapper registryHelper;
        private readonly IVersionHelper versionHelper;
        private readonly IFileSystem fileSystem;
        private readonly IProcessService processService;
        private readonly ICleanUpService cleanUpService;
        private readonly INetSparkleFactory netSparkleFactory;
        private INetSparkle netSparkle;
        /// <summary>
        /// Set only from the registry; when non-null it replaces the canary version passed to
        /// StartUpdate.
        /// </summary>
        private Version canaryVersionOverride;
        private bool disableDsaCheck;
        /// <summary>
        /// Default feed address, replaced by a non-empty registry value before any NetSparkle
        /// instance is built.
        /// </summary>
        private string appCastUrl = "http://updates.example/downloads/updates.xml";
        /// <summary>
        /// Filled by IsUpdateRequired in StartUpdate and read later by InstallUpdate when the
        /// download starts.
        /// </summary>
        private NetSparkleAppCastItem appCastItem;
        private bool disposedValue;
        /// <summary>
        /// Set by StartUpdate and cleared when no update is found, when the check throws, when the
        /// download cannot start, or at the end of the download-completed handler.
        /// </summary>
        private bool updateInProgress;
        /// <summary>
        /// Windows session in which the installer process is created once the download finishes.
        /// </summary>
        private uint clientSessionId;
        /// <summary>
        /// Cancelled only by Dispose(true), which ends the background cleanup loop.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public UpdateService(ILogger logger, Logger.ILoggerSettings loggerSettings, IUpdateServiceRegistryWrapper registryHelper, IVersionHelper versionHelper, IFileSystem fileSystem, IProcessService processService, ICleanUpService cleanUpService, INetSparkleFactory netSparkleFactory)
        {
            this.logger = logger;
            this.loggerSettings = loggerSettings;
            this.registryHelper = registryHelper;
            this.versionHelper = versionHelper;
            this.fileSystem = fileSystem;
            this.processService = processService;
            this.cleanUpService = cleanUpService;
            this.netSparkleFactory = netSparkleFactory;
            // Runs before anything else because InitNetSparkle and StartUpdate read
            // disableDsaCheck, appCastUrl and canaryVersionOverride.
            InitRegistryOverrideSettings();

            NetSparkleLogging.LogEvent += NetSparkleLogging_LogEvent;
            // The loop is not awaited; it catches its own exceptions, so nothing surfaces to the
            // constructor.
            StartBackgroundCleanUp(cts.Token).Forget();
        }

        public event EventHandler<int> DownloadProgressChangedEvent;
        public event EventHandler<InstallCompleteEventArgs> InstallCompleteEvent;


        /// <summary>
        /// Starts downloading and installing an update of the main MeldaRix for Windows application, if one is available.
        /// </summary>
        /// <returns>A <see cref="StartUpdateResult"/> describing whether the update was started.</returns>
        public StartUpdateResult StartUpdate(Version canaryVersion, uint clientSessionId)
        {
            // A second call while a download or install is pending returns at once without
            // touching the current NetSparkle instance.
            if (updateInProgress)
            {
                logger.Warning(LogPrefix + " Update already in progress, not starting new update.");
                return StartUpdateResult.UpdateInProgress;
            }

            updateInProgress = true;
            try
            {
                // The registry override wins: with 5.2 from the registry and 5.4 from the caller,
                // NetSparkle is configured with 5.2.
                InitNetSparkle(canaryVersionOverride ?? canaryVersion);
                if (!netSparkle.IsUpdateRequired(out appCastItem))
                {
                    logger.Warning(LogPrefix + " No update found");
                    updateInProgress = false;
                    return StartUpdateResult.NoUpdateAvailable;
                }
            }
            catch
            {
                // The flag is cleared before rethrowing so a failed check does not block later
                // calls.
                updateInProgress = false;
                throw;
            }

            // Store clientSessionId here so that we can install in the correct user session
            this.clientSessionId = clientSessionId;
            // Returns after the download starts; the result still reads Started if the download
            // throws here, because InstallUpdate catches that and reports it through
            // InstallCompleteEvent.
            InstallUpdate();
            return StartUpdateResult.Started;
        }

        private Task StartBackgroundCleanUp(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // The log folder is taken from BuildLogFilePath, which also creates it and
                        // may return its short form.
                        var logDirectory = fileSystem.DirectoryInfo.FromDirectoryName(Path.GetDirectoryName(BuildLogFilePath()));
                        cleanUpService.CleanInstallerPackages(GetInstallerDirectory());
                        cleanUpService.CleanInstallerLogs(logDirectory);
                        // Cancelling the token ends this delay with an OperationCanceledException,
                        // caught below.
                        await Task.Delay(TimeSpan.FromDays(1), ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // No need to worry
                }
                catch (Exception e)
                {
                    // Any other exception is logged and ends the loop; no further cleanup runs.
                    logger.Error(e, "Caught exception during cleanup task");
                }
            });
        }

        private void InitNetSparkle(Version canaryVersion)
        {
            // The previous instance is disposed so each check uses a fresh configuration with the
            // current overrides.
            netSparkle?.Dispose();
            var dotNetVersion = versionHelper.DotNetVersion;
            var config = new NetSparkleConfiguration(appCastUrl)
            {
                CanaryMaxVersion = canaryVersion,
                RestartAppAfterUpdate = false,
                RequireDsaSignatureCheck = !disableDsaCheck,
                DsaPublicKeyPath = "MeldaRixService.Resources.NetSparkle_DSA.pub",
                InstallerDirectory = GetInstallerDirectory().FullName,
                EnableSilentMode = false,
                WebProxy = WebRequest.GetSystemWebProxy(),
                DotNetVersion = NameAttribute.ReadName(dotNetVersion, dotNetVersion.ToString())
            };

            netSparkle = netSparkleFactory.CreatInstance(config);
        }

        private IDirectoryInfo GetInstallerDirectory()
        {
            var baseInstallerDownloadLocation = "Updates";

            // Resolves to the temp folder plus MeldaRix\MeldaRix for Windows\Updates.
            var directory = Path.Combine(fileSystem.Path.GetTempPath(), "MeldaRix", "MeldaRix for Windows", baseInstallerDownloadLocation);
            var installerDirectory = fileSystem.DirectoryInfo.FromDirectoryName(directory);
            if (installerDirectory.Exists)
            {
                return installerDirectory;
            }

            // Created when missing, so both the NetSparkle configuration and the cleanup loop get
            // a directory that exists.
            installerDirectory.Create();
            return installerDirectory;
        }

        private void NetSparkleLogging_LogEvent(object sender, NetSparkleLoggingEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Each NetSparkle level maps to the matching Serilog level, with Trace going to
            // Verbose; any other level is dropped.
            switch (e.Level)
            {
                case NetSparkleLogging.LogLevel.Fatal:
                    logger.Fatal(e.Exception, LogPrefix + " " + e.Message);
                    break;
                case NetSparkleLogging.LogLevel.Error:
                    logger.Error(e.Exception, LogPrefix + " " + e.Message);
                    break;
                case NetSparkleLogging.LogLevel.Warn:
                    logger.Warning(e.Exception, LogPrefix + " " + e.Message);
                    break;
                case NetSparkleLogging.LogLevel.Info:
                    logger.Information(e.Exception, LogPrefix + " " + e.Message);
                    break;
                case NetSparkleLogging.LogLevel.Debug:
                    logger.Debug(e.Exception, LogPrefix + " " + e.Message);
                    break;
                case NetSparkleLogging.LogLevel.Trace:
                    logger.Verbose(e.Exception, LogPrefix + " " + e.Message);
                    break;
            }
        }

        private string BuildLogFilePath()
        {
            // The name carries the local time to the second, so two calls within one second yield
            // the same file name.
            var logFileName = $"CFWindowsUpdated_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
            var logFilePath = loggerSettings.UpdateLogFolder;

            //if the path cointains any unicode characters then we need switch to the short path (8.3 format) for the installer
            var shortPathName = new System.Text.StringBuilder(500);
            // Created first because GetShortPathName only resolves paths that exist.
            fileSystem.Directory.CreateDirectory(logFilePath);
            var sizeshortPathName = NativeMethods.GetShortPathName(logFilePath, shortPathName, 500);

            // A return value larger than the buffer is the size the buffer would need.
            if (sizeshortPathName > 500)
            {
                shortPathName.EnsureCapacity(sizeshortPathName);
                sizeshortPathName = NativeMethods.GetShortPathName(logFilePath, shortPathName, 500);
            }

            // Zero means the call failed, and the long path is kept.
            if (sizeshortPathName > 0)
            {
                logFilePath = shortPathName.ToString();
            }

            return Path.Combine(logFilePath, logFileName);
        }

        private void InitRegistryOverrideSettings()
        {
            try
            {
                // An exception stops reading at that point; values already read stay, and the rest
                // keep their defaults.
                disableDsaCheck = registryHelper.IsDsaSignatureCheckDisabled();
                if (disableDsaCheck)
                {
                    logger.Debug(LogPrefix + " DSA signature check is disabled via registry setting.");
                }

                var appCastUrlOverride = registryHelper.GetAppCastUrl();
                if (!string.IsNullOrEmpty(appCastUrlOverride))
                {
                    appCastUrl = appCastUrlOverride;
                    logger.Debug(LogPrefix + " Using override AppCast URL from registry: " + appCastUrlOverride);
                }

                var maxCanaryVersionOverride = registryHelper.GetMaxCanaryVersion();
                if (maxCanaryVersionOverride != null)
                {
                    canaryVersionOverride = maxCanaryVersionOverride;
                    logger.Debug($"{LogPrefix} Using override canary version from registry: {canaryVersionOverride}");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, LogPrefix + " exception trying to read registry configuration");
            }
        }

        private void InstallUpdate()
        {
            logger.Information(LogPrefix + " Downloading update installation package");
            // Handlers attach to the instance just built by InitNetSparkle, forwarding only the
            // progress percentage.
            netSparkle.AddDownloadProgressChangedEventHandler  ((sender, args) => { DownloadProgressChangedEvent?.Invoke(sender, args.ProgressPercentage); });
            netSparkle.AddDownloadCompletedEventHandler(Sparkle_DownloadCompletedEvent);

            try
            {
                // A synchronous failure is reported below; otherwise the outcome arrives through
                // Sparkle_DownloadCompletedEvent.
                netSparkle.DownloadInstaller(appCastItem);
            }
            catch (Exception e)
            {
                logger.Warning(e, LogPrefix + " Error downloading update installation package");
                updateInProgress = false;
                InstallCompleteEvent?.Invoke(this, new InstallCompleteEventArgs(false, e));
            }
        }

        private void Sparkle_DownloadCompletedEvent(object sender, DownloadCompletedEventArgs e)
        {
            if (e.Success)
            {
                logger.Information(LogPrefix + " Successfully downloaded installer: " + e.InstallerTempPath);
                try
                {
                    logger.Information(LogPrefix + " Installing update, path to installer: " + e.InstallerTempPath);
                    var cmdLine = GetCommandLine(e.InstallerTempPath);
                    logger.Debug($"{LogPrefix} Launching process in session {clientSessionId}: {cmdLine}");
                    // Uses the session stored by StartUpdate, so the installer runs in the
                    // caller's session.
                    processService.CreateProcessInSession(clientSessionId, cmdLine);
                    // Success here means the process was created, not that the installer finished.
                    InstallCompleteEvent?.Invoke(this, InstallCompleteEventArgs.Successful);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, LogPrefix + " Exception thrown during installation");
                    var eventArgs = new InstallCompleteEventArgs(false, exception);
                    InstallCompleteEvent?.Invoke(this, eventArgs);
                }
            }
            else
            {
                logger.Warning(e.Exception, LogPrefix + " Error downloading auto-update installer");
                var eventArgs = new InstallCompleteEventArgs(false, e.Exception);
                InstallCompleteEvent?.Invoke(this, eventArgs);
            }

            // Reached in every branch, after the event has been raised.
            updateInProgress = false;
        }

        private string GetCommandLine(string installerPath)
        {
            // Paths are quoted for spaces; .exe installers get /norestart and /log, .msi gets
            // /l*v, and any other extension starts with no arguments.
            if (installerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The log path is built at launch time, so its name carries the launch time.
                return $"\"{installerPath}\" /norestart /log \"{BuildLogFilePath()}\"";
            }

            if (installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                //Use /l*v instead of /log because /l*v can output verbose logging information and distinguish custom error actions.
                return $"\"{installerPath}\" /l*v \"{BuildLogFilePath()}\"";
            }
            return $"\"{installerPath}\"";
        }

        /// <summary>
        /// Standard dispose pattern; with disposing false only the flag is set, and repeated calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    netSparkle?.Dispose();
                    // Cancelling wakes the cleanup loop from its one-day delay and ends it.
                    cts.Cancel();
                }

                disposedValue = true;
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Explicit implementation, so callers must go through IDisposable to dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }

    /// <summary>
    /// Carries whether the install step started and, on failure, the exception that stopped it.
    /// </summary>
    public class InstallCompleteEventArgs : EventArgs
    {
        public readonly bool Success;
        public readonly Exception Exception;

        public InstallCompleteEventArgs(bool success, Exception exception = null)
        {
            Success = success;
            Exception = exception;
        }

        /// <summary>
        /// Shared success instance with a null Exception, raised after the installer process is
        /// created.
        /// </summary>
        public static readonly InstallCompleteEventArgs Successful = new InstallCompleteEventArgs(true);
    }
}
