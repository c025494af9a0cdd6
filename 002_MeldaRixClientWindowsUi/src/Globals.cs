using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// A static global class for static constants, headings, etc.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Share identifier used when uploading logs; the client treats it as an opaque value.
        /// </summary>
        public const string SfLogsShareId = "ra545f5c6e054dfa8";

        // The default window width and heights
        public const double MinScreenWidth = 500;

        /// <summary>
        /// Same as the default height, so a default-sized window is already at its minimum height.
        /// </summary>
        public const double MinScreenHeight = 670;

        public const double DefaultScreenWidth = 800;
        public const double DefaultScreenHeight = 670;

        /// <summary>
        /// Window widths below this are treated as compact layout.
        /// </summary>
        public const double CompactModeWidth = 580;

        public const double DefaultSmallScreenHeight = 600;
        public const double DefaultSmallScreenWidth = 420;

        public const double DefaultShareRequestWindowWidth = 800;
        public const double DefaultShareRequestWindowHeight = 620;

        /// <summary>
        /// Placeholder model IDs used in place of a real send or request model.
        /// </summary>
        public const string DummySendModelID = "DummySendModel";
        public const string DummyRequestModelID = "DummyRequestModel";

        // Client identifier for hardcoded app authentication with the API v3
        public const string MeldaRixOAuthClientId = "YOUR_OAUTH_CLIENT_ID";
        public const string MeldaRixOAuthClientSecret = "YOUR_OAUTH_CLIENT_SECRET";

        // App settings folder under %LocalAppData%\ and %AppData%\
        public const string SettingsSubFolder = "MeldaRix for Windows";
        /// <summary>
        /// Folder names used before the rename; kept so settings from the older install location
        /// can still be found.
        /// </summary>
        public const string SettingsDirectory = "MeldaRix";
        public const string LegacySettingsSubFolder = "Obrotro Files";
        public const string LegacySettingsDirectory = "Obrotro";

        // Limits on how many logs to keep around
        public const int MaxLogFiles = 8;        // Current desktop + mobile logs + 2 per past session (cfwin, cf*, cache-cf*)
        /// <summary>
        /// Higher than MaxLogFiles so a zipped bundle of logs is not cut short when extra files
        /// exist.
        /// </summary>
        public const int MaxZippedLogFiles = 15; // MaxLogFiles with a little padding
        public const int MaxFileLogSizeMB = 10;
        /// <summary>
        /// Numeric default log level; the LogLevel masks below are the flag-based equivalents.
        /// </summary>
        public const int DefaultLogLevel = 4;

        public static string AppName
        {
            get => AppResources.ObrotroFilesAppName;
        }
        public static string AppTitle
        {
            get => AppResources.Title_ObrotroFiles;
        }

        public const string AssemblyName = "MeldaRix.exe";
        public const string CompanyName = "MeldaRix";

        // Subfolder names
        public const string PreviousVersionFolder = "Versions";

        // Application wide signals to other instances
        public const string SfWinReadyEventName     = @"Local\SfWindowsReadyEvent";      // Signaled when app is ready to receive CloseRequest events
        /// <summary>
        /// Both names use the Local\ prefix, so only instances in the same user session see these
        /// events.
        /// </summary>
        public const string SfWinCloseRequestEventName = @"Local\SfWinCloseRequest";     // Signal to close main window (to quit app)

        // Parameters to the application
        public const string LaunchOnStartupCommandLineArg   = "--autostart";             // Sent to a newly launched process to note it's associated with app launch on startup
        public const string ForkProcessCommandLineArg      = "/fork";                   // Sent to new child process to trigger the fork
        public const string ForkedProcessCommandLineArg    = "/forked";                 // Sent to new child process to indicate it's the forked instance
        /// <summary>
        /// Restart and vacuum switches are still passed through after a fork, so the forked child
        /// must accept them as well.
        /// </summary>
        public const string RestartAppCommandLineArg       = "/restart";                // Leftover arg from fork to indicate already forked.
        public const string VacuumDatabaseCommandLineArg   = "/vacuumdb";               // Leftover arg from the fork.
        public const string SyncMigrationCommandLineArg    = "/migrate-sync";               // Argument for sync migration.

        // Extra Logs file keys. Eg: "Fuse_Download_abc123.cfLogs.json"
        // Makes logs list detailed to be broken down by SubDomain/account
        public const string ExtraLogDomainKey = "SubDomain";

        // Makes logs list detailed to be broken down by metered download token
        public const string ExtraLogDownloadTokenKey = "DownloadToken";

        // Correlation ID key. Can be ustilised to map product logs and Ops logs. 
        public const string ExtraLogCorrelationIdKey = "CorrelationId";

        // Telemetry subfolders
        public const string SentrySubFolder = @"SentryIO";         // At: %localappdata%\Meldarix\SentryIO

        public const string SupportUrl = @"http://www.vendor.example/support/";
        public const string FeedbackEmailAddress = @"feedback@vendor.example";
        public const string FeedbackEmailSubject = @"MeldaRix for Windows Feedback";

        public const string EusaUrl = "https://www.vendor.example/legal#end-user-agreement";
        public const string PrivacyPolicyUrl = "https://www.vendor.example/legal/privacy-policy/";

        public const string ObrotroFilesHelpUrl = "https://docs.vendor.example/en-us/desktop-app/windows/help";
        public const string BetaFeaturesLearnMoreUrl = "https://support.vendor.example/article/CTX237762";
        public const string CacheSupportArticle = "https://docs.vendor.example/en-us/desktop-app/windows/settings.html";
        public const string ConnectionUnavailableCausesUrl = "https://support.vendor.example/article/CTX239275";
        public const string SyncMigrationLearnMoreUrl = "https://support.vendor.example/article/CTX282584";

        public const string EndOfLifeUpgradeUrl  = "https://docs.vendor.example/en-us/desktop-app/windows";
        public const string FrameworkCompatibilityKBLink = "https://github.com/Microsoft/dotnet/blob/master/releases/net471/KnownIssues/510901-BCL%20Apps%20targeting%20.NET-4.6.1%20that%20use%20.NET%20Standard%20libraries%20might%20be%20broken%20when%20running%20on%20.NET%204.7.1.md";

        public const string MeldaRixStatusUrl = @"https://status.vendor.example/server/status";
        public const string MeldaRixEuStatusUrl = @"https://status-eu.vendor.example/server/status";

        public const string EnsDeviceIdHeaderName = @"X-SFAPI-DeviceId";
        public const string RequestIdHeaderName = @"X-CFWIN-RequestId";
        public const string CorrelationIdHeaderName = @"CorrelationId";

        // Sentry breadcrumb tag names
        public const string AccountId = "AccountId";
        public const string UserId = "UserId";
        public const string Domain = "Domain";
        public const string ContextMenuRequestIdName = "ContextMenu";

        // Hostnames
        public const string SfLogsHostName = "sflogs";

        public const int MaxPendingTransfersToShow = 20;
        public const int MaxCompletedTransferToShow = 20;

        /// <summary>
        /// The update check runs every five hours.
        /// </summary>
        public static readonly TimeSpan UpdateLoopFrequency = TimeSpan.FromHours(5);

        private static string informationalVersionNumber;

        public static string InformationalVersionNumber
        {
            get
            {
                // Computed on first access and cached. If the attribute is missing the field stays
                // null, so the lookup runs again on every call and null is returned.
                if (informationalVersionNumber == null)
                {
                    // Reads the assembly that contains this class, which is not necessarily the
                    // entry executable.
                    if (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault() is
                        AssemblyInformationalVersionAttribute infoVersionAttr)
                    {
                        informationalVersionNumber = infoVersionAttr.InformationalVersion;
                    }
                }
                return informationalVersionNumber;
            }
        }
        // The theme to use when presenting OAuth login page. Values are defined as "theme" query param of login page. 
        public const string OAuthTheme = "workspace";

        // The starting subdomain, from which api subdomain and oauth subdomain will be retrieved, after a redirection to current domain.
        public const string OAuthStartingSubdomain = "secure";

        /// <summary>
        /// Each level is a flag mask that includes every more severe level. For example,
        /// WarningLevel lets Warn, Error and Fatal through, and TraceLevel lets everything through.
        /// </summary>
        public const LogLevel OffLevel = LogLevel.None;
        public const LogLevel FatalLevel = LogLevel.Fatal;
        public const LogLevel ErrorLevel = LogLevel.Error | LogLevel.Fatal;
        public const LogLevel WarningLevel = LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        public const LogLevel InfoLevel = LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        public const LogLevel DebugLevel = LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        public const LogLevel TraceLevel = LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

        public static readonly string PlatformArchitecture = GetPlatformArchitecture();

        /// <summary>
        /// Reports the architecture of the operating system, not of the current process, so a
        /// 32-bit build running on 64-bit Windows reports "x64".
        /// </summary>
        static string GetPlatformArchitecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64:
                    return "x64";
                case Architecture.X86:
                    return "x86";
                case Architecture.Arm64:
                    return "arm64";
                case Architecture.Arm:
                    return "arm";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// These are set once when the type is initialized and are not kept up to date afterwards.
        /// </summary>
        public static string ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string OSversion = Environment.OSVersion.VersionString;

        public static bool ShowEnvironmentSwitcher { get; set; } = false;

        /// <summary>
        /// Whether Office files open for co-editing in the browser; read from settings at start-up.
        /// </summary>
        public static bool IsWopiCoEditingEnabled { get; set; }

        /// <summary>
        /// Are we saving the Proxy Credentials
        /// Disabled until it can be finished out
        /// Keep this code path so we know how to do this in the future!
        /// </summary>
        public static bool SaveProxyCredentials { get => false; }
        /// <summary>
        /// Local port used during the sign-in flow.
        /// </summary>
        public const int AuthenticationPort = 5909;
    }
}
